/*
 * Menu toggles for combat options whose values live in static properties, so they outlast each
 * menu instance; PirateersCombatMode reads them when it spawns. The solo enemy test starts from
 * the config default until the player changes it. Its toggle is editable only offline, or for a
 * host in a lobby with no operation running.
 */
using Player;
using Session;
using UnityEngine;
using UnityEngine.UI;

namespace Pirateers
{
    public sealed class PirateersCombatMenu : MonoBehaviour
    {
        public Toggle directionHalo, soloEnemyTest; public PirateersDirectionalCombatConfig config;
        public static bool DirectionHalo { get; private set; } = true;
        public static bool SoloEnemyTest { get; private set; } = true;
        public static bool HasSoloSelection { get; private set; }
        Session.GameSession session;
        void Awake()
        {
            session = FindFirstObjectByType<Session.GameSession>();
            if (!HasSoloSelection) SoloEnemyTest = config ? config.soloEnemyTest : true;
            if (directionHalo) { directionHalo.SetIsOnWithoutNotify(DirectionHalo); directionHalo.onValueChanged.AddListener(SetHalo);}
            if (soloEnemyTest) { soloEnemyTest.SetIsOnWithoutNotify(SoloEnemyTest); soloEnemyTest.onValueChanged.AddListener(SetSolo);}
        }
        void SetHalo(bool value) => DirectionHalo = value;
        /// <summary>
        /// Records an explicit choice, so later Awake calls stop resetting the value to the config
        /// default.
        /// </summary>
        void SetSolo(bool value) => (SoloEnemyTest, HasSoloSelection) = (value, true);
        void Update()
        {
            bool unlocked = !session || session.State == SessionState.Offline
                || (session.IsHost && session.State == SessionState.Lobby && !session.IsOperationActive);
            if (soloEnemyTest) soloEnemyTest.interactable = unlocked;
        }
        void OnDestroy()
        {
            if (directionHalo) directionHalo.onValueChanged.RemoveListener(SetHalo);
            if (soloEnemyTest) soloEnemyTest.onValueChanged.RemoveListener(SetSolo);
        }
    }
}
