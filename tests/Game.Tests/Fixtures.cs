using System.Linq;
using Interaction;
using Physical;
using Pirateers;
using Player;
using PurrNet;
using Start;
using UnityEngine.InputSystem;
using UnityEngine;
using Xunit;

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

    /// <summary>The start's scene, played by the host's input to its local player.</summary>
    public static class FromTheStart
    {
        public static InteractionController Crew => Start.Gameplay.LocalPlayer.GetComponent<InteractionController>();

        /// <summary>The start's scene, run until the session has opened Nassau.</summary>
        public static PirateersSessionState Harbour()
        {
            Start.Gameplay.Start();
            PlayerLoop.Run(3);
            return PirateersSessionState.Current;
        }

        /// <summary>
        /// The first contract taken at its board, its loads set on deck, the anchor wound home as
        /// the capstan stows it, and the voyage begun.
        /// </summary>
        public static void Depart(PirateersSessionState session)
        {
            Transform ship = session.ship.transform;
            session.AcceptJob(0);
            for (int i = 0; i < session.Cargo.Count; i++)
                session.Cargo[i].GetComponent<PhysicalItem>().ServerTeleport(ship.TransformPoint(new Vector3(i - 1, 1.5f, 1)), ship.rotation);
            ship.GetComponentInChildren<PirateersAnchorRope>().RestoreToBerth();
            PlayerLoop.Run(.5f);
            session.Depart();
            PlayerLoop.Run(2);
        }

        /// <summary>Goods of these kinds taken from the quay into the buy area and paid at the checkout.</summary>
        public static PirateersItem[] Buy(PirateersSessionState session, params PirateersItemKind[] kinds)
        {
            PirateersItem[] goods = kinds.Select(kind => PirateersItem.Live.First(i => i.definition.kind == kind && i.Unpaid)).ToArray();
            for (int i = 0; i < goods.Length; i++) goods[i].Physical.ServerTeleport(new Vector3(5.5f + i * .6f, 1.3f, 4.5f), Quaternion.identity);
            session.wallet.value = 100;
            PlayerLoop.Run(.5f);
            Assert.True(session.Shop.Checkout(session, out string reason), reason);
            return goods;
        }

        public static void Set(string action, float x, float y, float seconds)
        {
            Start.Gameplay.Action(action).Set(new Vector2(x, y));
            PlayerLoop.Run(seconds);
            Start.Gameplay.Action(action).Set(Vector2.zero);
        }

        /// <summary>Holds an action, or every action bound to a control path, for that long; then plays on for a frame, or for the seconds after.</summary>
        public static void Hold(string input, float seconds, float after = 0)
        {
            InputAction[] held = input.StartsWith("<") ? InputAction.Bound(input) : new[] { Start.Gameplay.Action(input) };
            foreach (InputAction action in held) action.Press();
            PlayerLoop.Run(seconds);
            foreach (InputAction action in held) action.Release();
            if (after > 0) PlayerLoop.Run(after);
            else PlayerLoop.Step(Time.fixedDeltaTime);
        }

        /// <summary>Turns the view onto a point by look deltas, as the host's mouse would; a second one takes up the deck's roll.</summary>
        public static void Aim(Vector3 point)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                Vector3 d = point - Crew.InteractionOrigin;
                float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
                Set("Look", Mathf.DeltaAngle(Crew.transform.eulerAngles.y, yaw) * 10, (Crew.GetComponent<PlayerMotor>().pitch.value - pitch) * 10, Time.fixedDeltaTime);
            }
            PlayerLoop.Run(.1f);
        }

        /// <summary>Turns the view onto a point by one frame's look delta, as a flick of the host's mouse would.</summary>
        public static void Flick(Vector3 point)
        {
            Ray aim = Crew.AimRay;
            Vector3 from = Quaternion.LookRotation(aim.direction).eulerAngles, to = Quaternion.LookRotation(point - aim.origin).eulerAngles;
            float sensitivity = Crew.GetComponent<PlayerMotor>().lookSensitivity;
            Set("Look", Mathf.DeltaAngle(from.y, to.y) / sensitivity, -Mathf.DeltaAngle(from.x, to.x) / sensitivity, Time.fixedDeltaTime);
        }

        /// <summary>Aims at a point and clicks the left hand on it.</summary>
        public static void Click(Vector3 point)
        {
            Aim(point);
            Hold("PirateersLeftHand", .1f, .6f);
        }
    }
}
