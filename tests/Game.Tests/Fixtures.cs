using Interaction;
using Physical;
using Player;
using PurrNet;
using Start;
using UnityEngine.InputSystem;
using UnityEngine;

namespace Game.Tests
{
    /// <summary>A hosted scene with a floor and the local player, and the host's input.</summary>
    public class Fixtures
    {
        public readonly GameObject player;
        public readonly InteractionController controller;
        public readonly PlayerMotor motor;

        /// <summary>Hosts a floor and a player body; prepare may add to the body's prefab first.</summary>
        public Fixtures(System.Action<GameObject> prepare = null, Vector3 at = default)
        {
            Host.Start("Gameplay");
            Box("Floor", new Vector3(0, -.5f, 0), new Vector3(60, 1, 60));
            GameObject prefab = Prefabs.Body();
            prepare?.Invoke(prefab);
            player = Host.Spawn(prefab, at, Quaternion.identity, true);
            controller = player.GetComponent<InteractionController>();
            motor = player.GetComponent<PlayerMotor>();
            PlayerLoop.Run(.2f);
        }

        public static GameObject Box(string name, Vector3 position, Vector3 size)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        /// <summary>A crate that can be picked up, spawned at a point.</summary>
        public static PhysicalItem Item(Vector3 position, CarryMode mode = CarryMode.Light, float size = .4f)
        {
            GameObject prefab = PlayerLoop.Prefab("Crate");
            prefab.AddComponent<BoxCollider>().size = Vector3.one * size;
            prefab.AddComponent<Rigidbody>();
            prefab.AddComponent<NetworkRigidbody>();
            PhysicalItem item = prefab.AddComponent<PhysicalItem>();
            item.definition = ScriptableObject.CreateInstance<PhysicalItemDefinition>();
            item.definition.carryMode = mode;
            return Host.Spawn(prefab, position, Quaternion.identity).GetComponent<PhysicalItem>();
        }

        public void Press(string action) => motor.GetAction(action).Press();
        public void Release(string action) => motor.GetAction(action).Release();
        /// <summary>Presses and lets go after the given seconds of play.</summary>
        public void Hold(string action, float seconds)
        {
            Press(action);
            PlayerLoop.Run(seconds);
            Release(action);
            PlayerLoop.Step(Time.fixedDeltaTime);
        }
        public void Tap(string action) => Hold(action, Time.fixedDeltaTime);
        /// <summary>Turns the view by a look delta for one frame.</summary>
        public void Look(float x, float y)
        {
            InputAction look = motor.GetAction("Look");
            look.Set(new Vector2(x, y));
            PlayerLoop.Step(Time.fixedDeltaTime);
            look.Set(Vector2.zero);
        }
    }
}
