using Player;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Start
{
    /// <summary>The gameplay scene as the editor holds it, built in code and hosted.</summary>
    public static class Gameplay
    {
        public const string SceneName = "PirateersGameplay";
        public static GameObject LocalPlayer { get; private set; }

        public static void Start()
        {
            Host.Start(SceneName);
            Fixtures();
            LocalPlayer = Host.Spawn(Prefabs.Body(), Vector3.zero, Quaternion.identity, true);
        }

        static void Fixtures() => new GameObject("Ground").AddComponent<BoxCollider>().size = new Vector3(60, 1, 60);

        /// <summary>An input action of the local player by name, or one the game made under that name.</summary>
        public static InputAction Action(string name) =>
            (LocalPlayer ? LocalPlayer.GetComponent<PlayerMotor>().GetAction(name) : null) ?? InputAction.Find(name);
    }
}
