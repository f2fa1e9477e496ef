/*
 * Networked holder of combat settings. The last instance to wake becomes Current, and Directional
 * is true while it is spawned. On spawn, the server copies the menu's solo enemy test choice, or
 * the config default if none was made, into a synced variable for every peer.
 */
using Physical;
using Player;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Pirateers
{
    [Preserve] public sealed class PirateersCombatMode : NetworkBehaviour
    {
        public SyncVar<bool> soloEnemyTest = new(true);
        public PirateersDirectionalCombatConfig config;
        public static PirateersCombatMode Current { get; private set; }
        public static bool Directional => Current && Current.isSpawned;
        void Awake() => Current = this;
        protected override void OnSpawned()
        {
            if (isServer) soloEnemyTest.value = PirateersCombatMenu.HasSoloSelection ? PirateersCombatMenu.SoloEnemyTest
                : (config && config.soloEnemyTest);
        }
        protected override void OnDestroy()
        {
            if (Current==this) Current = null;
            base.OnDestroy();
        }
    }
}
