/*
 * Tests the general interaction layer in a bare Fixtures scene instead of the harbour. It covers
 * picking up, carrying, dropping and throwing, sockets, stations, inventory slots, choosing
 * between targets, server-side aim checks, and policy components that refuse or allow actions.
 * Each test builds a Fixtures, which gives the player, its InteractionController and motor, then
 * places boxes and items, steps PlayerLoop, and drives input through Tap, Press and Release or by
 * setting motor actions. One test reads and calls private controller members by name through
 * reflection, so renaming them breaks it.
 */
using Interaction;
using Physical;
using Player;
using PurrNet;
using System.Reflection;
using Start;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class InteractionTests
    {
        /// <summary>A shelf before the player with its top at 1.3 m, so a crate on it sits in the line of sight.</summary>
        static PhysicalItem CrateOnShelf(float x = 0, float z = 1.2f)
        {
            // The shelf box is centred 1.2 m up and .2 m tall, set .1 m beyond the crate, which
            // starts at 1.5 m and gets .3 s to come to rest on it.
            Fixtures.Box("Shelf", new Vector3(x, 1.2f, z + .1f), new Vector3(1, .2f, .6f));
            PhysicalItem crate = Fixtures.Item(new Vector3(x, 1.5f, z));
            PlayerLoop.Run(.3f);
            return crate;
        }

        [Fact]
        public void AimingAtAnItemOffersItsPickup()
        {
            var scene = new Fixtures();
            PhysicalItem crate = CrateOnShelf();
            // The crate is the best main option, and its mode, the LMB key name and its prompt
            // build the instruction.
            Assert.Same(crate, scene.controller.GetBestOption(InteractionChannel.Main));
            InteractionOption option = scene.controller.MainOptions[0];
            Assert.Equal("[LMB] Pick up", InteractionPromptView.BuildInstruction(option.Mode, "LMB", option.Target.Prompt));
        }

        [Fact]
        public void PickUpCarryDropAndThrow()
        {
            var scene = new Fixtures();
            PhysicalItem crate = CrateOnShelf();
            scene.Tap("MainInteract");
            Assert.Same(crate, scene.controller.HeldItem);
            Assert.Equal(PhysicalItemState.Carried, crate.State);

            scene.motor.GetAction("Move").Set(new Vector2(1, 0));
            PlayerLoop.Run(.5f);
            scene.motor.GetAction("Move").Set(Vector2.zero);
            PlayerLoop.Run(.1f);
            // Half a second of sideways input carries the player past x = 1, and the crate travels
            // with it, under a metre from the hands and in front of them.
            Assert.True(scene.player.transform.position.x > 1);
            Vector3 fromHands = crate.transform.position - scene.controller.InteractionOrigin;
            Assert.True(fromHands.magnitude < 1f && fromHands.z > 0, $"carried at {fromHands}");

            scene.Tap("ReleaseItem");
            Assert.Null(scene.controller.HeldItem);
            Assert.Equal(PhysicalItemState.Free, crate.State);
            PlayerLoop.Run(1f);
            Assert.True(crate.transform.position.y < .5f);

            // Placed at x = 2 so it is in front of the player, who now stands past x = 1.
            PhysicalItem thrown = CrateOnShelf(2);
            scene.Tap("MainInteract");
            Assert.Same(thrown, scene.controller.HeldItem);
            scene.Press("ReleaseItem");
            PlayerLoop.Run(1.5f);
            // After 1.5 s held, the charge is already a full 1; letting go throws at over 8 m/s
            // forward, and the crate lands beyond z = 6.
            Assert.True(scene.controller.IsChargingThrow);
            Assert.Equal(1f, scene.controller.ThrowCharge);
            scene.Release("ReleaseItem");
            PlayerLoop.Run(.1f);
            Assert.Null(scene.controller.HeldItem);
            Assert.True(thrown.GetComponent<Rigidbody>().linearVelocity.z > 8);
            PlayerLoop.Run(2f);
            Assert.True(thrown.transform.position.z > 6, $"landed at {thrown.transform.position}");
        }
    
        [Fact]
        public void AnItemGoesIntoASocketAndComesBackOut()
        {
            var scene = new Fixtures();
            PhysicalItem crate = CrateOnShelf();
            scene.Tap("MainInteract");
            // The socket is built at runtime with a trigger collider and an ItemSocket, and it is
            // spawned through the network manager before the controller is asked about it.
            GameObject mount = new GameObject("Mount");
            mount.transform.position = new Vector3(0, 1.6f, 2f);
            mount.AddComponent<BoxCollider>().isTrigger = true;
            ItemSocket socket = mount.AddComponent<ItemSocket>();
            scene.controller.networkManager.Spawn(mount);
            PlayerLoop.Run(.1f);

            // With an item in hand, aiming at the empty socket offers placement rather than
            // another pickup.
            Assert.True(scene.controller.TryGetPlacementOption(out InteractionOption place));
            Assert.Same(socket, place.Target);
            scene.Tap("MainInteract");
            Assert.Null(scene.controller.HeldItem);
            Assert.Same(crate, socket.Occupant);
            Assert.Equal(PhysicalItemState.Socketed, crate.State);
            PlayerLoop.Run(.5f);
            Assert.True(Vector3.Distance(crate.transform.position, socket.SnapPoint.position) < .01f);

            // The same interact on the occupied socket takes the crate back into hand and empties
            // the socket.
            scene.Tap("MainInteract");
            Assert.Same(crate, scene.controller.HeldItem);
            Assert.Null(socket.Occupant);
        }

        [Fact]
        public void OccupyAStationAndLeaveIt()
        {
            var scene = new Fixtures();
            GameObject prefab = PlayerLoop.Prefab("Bench");
            prefab.AddComponent<BoxCollider>().size = new Vector3(1, .6f, .6f);
            // The seat anchor is a child offset below and behind the bench, and seating moves the
            // player onto it.
            prefab.AddComponent<OccupiedStation>().seatAnchor = Prefabs.Child(prefab, "Seat", new Vector3(0, -1.5f, -.8f)).transform;
            OccupiedStation bench = Host.Spawn(prefab, new Vector3(0, 1.5f, 1.4f), Quaternion.identity).GetComponent<OccupiedStation>();
            PlayerLoop.Run(.1f);

            scene.Tap("MainInteract");
            Assert.Same(bench, scene.controller.CurrentStation);
            Assert.Equal(scene.controller.OwnerId, bench.Occupant);
            // While seated, the player can start no other interaction; Occupant holds the seated
            // player's owner id.
            Assert.False(scene.controller.CanStartInteraction);
            PlayerLoop.Run(.5f);
            Assert.True(Vector3.Distance(scene.player.transform.position, bench.SeatAnchor.position) < .1f);

            scene.Tap("SecondaryInteract");
            Assert.Null(scene.controller.CurrentStation);
            Assert.False(bench.IsOccupied);
        }

        [Fact]
        public void SlotKeysAndHolsterStowAndDrawTheHeldItem()
        {
            var scene = new Fixtures();
            PhysicalItem crate = CrateOnShelf();
            scene.Tap("MainInteract");
            scene.Tap("Holster");
            Assert.Null(scene.controller.HeldItem);
            // Holster puts the item in slot index 0 and disables its collider while it is stowed;
            // Slot1 draws it back from that same index, so keys count from 1 and indices from 0.
            Assert.Same(crate, scene.controller.SlotItem(0));
            Assert.True(scene.controller.HandsFree);
            PlayerLoop.Run(.1f);
            Assert.False(crate.GetComponent<Collider>().enabled);

            scene.Tap("Slot1");
            Assert.Same(crate, scene.controller.HeldItem);
            Assert.Null(scene.controller.SlotItem(0));
            Assert.Equal(0, scene.controller.HeldOriginSlot);
            PlayerLoop.Run(.1f);
            Assert.True(crate.GetComponent<Collider>().enabled);
        }

        [Fact]
        public void HigherPriorityBeatsNearerAndNearerBeatsFarther()
        {
            var scene = new Fixtures();
            PhysicalItem near = CrateOnShelf(0, 1.2f);
            // The lever is a 2 m wide box beyond the crate; both are offered, and at equal
            // priority the nearer crate wins.
            NetworkInteraction lever = Fixtures.Box("Lever", new Vector3(0, 1.6f, 2.4f), new Vector3(2, 1, .2f)).AddComponent<NetworkInteraction>();
            PlayerLoop.Run(.1f);
            Assert.Same(near, scene.controller.GetBestOption(InteractionChannel.Main));
            Assert.Equal(2, scene.controller.MainOptions.Count);

            // Raising the lever's private priority field to 1 makes it win even though it is
            // farther away.
            Prefabs.Set(lever, "priority", 1);
            PlayerLoop.Run(.1f);
            Assert.Same(lever, scene.controller.GetBestOption(InteractionChannel.Main));
        }

        [Fact]
        public void AimIsCheckedAgainstWhereTheViewWasAtTheInputTick()
        {
            var scene = new Fixtures();
            Vector3 before = scene.controller.InteractionOrigin;
            // The synced tick is taken before the walk so the old view can be checked against it
            // later.
            double then = scene.controller.networkManager.tickModule.syncedPreciseTick;
            scene.motor.GetAction("Move").Set(new Vector2(0, 1));
            PlayerLoop.Run(.75f);
            scene.motor.GetAction("Move").Set(Vector2.zero);
            PlayerLoop.Run(.05f);
            Assert.True(Vector3.Distance(before, scene.controller.InteractionOrigin) > 2.5f);

            // The old origin passes when paired with the tick it was recorded at, and the
            // direction comes back normalised, forward × 3 giving forward.
            Assert.True(scene.controller.TryValidateActionAim(before, Vector3.forward * 3, out Vector3 origin, out Vector3 direction, then));
            Assert.Equal(before, origin);
            Assert.Equal(Vector3.forward, direction);
            // Without a tick, the old origin is judged against the current view and refused; the
            // current origin passes, while a zero direction or a NaN origin is refused.
            Assert.False(scene.controller.TryValidateActionAim(before, Vector3.forward, out _, out _));
            Assert.True(scene.controller.TryValidateActionAim(scene.controller.InteractionOrigin, Vector3.forward, out _, out _));
            Assert.False(scene.controller.TryValidateActionAim(scene.controller.InteractionOrigin, Vector3.zero, out _, out _));
            Assert.False(scene.controller.TryValidateActionAim(new Vector3(float.NaN, 0, 0), Vector3.forward, out _, out _));
        }

        [Fact]
        public void AnAimUpdateThatFailsValidationKeepsTheDragsLastValidatedAim()
        {
            var scene = new Fixtures();
            Fixtures.Box("Shelf", new Vector3(0, 1.2f, 1.3f), new Vector3(1, .2f, .6f));
            // The item is drag-only, so pressing interact starts a drag that the server holds, not
            // a pickup.
            Fixtures.Item(new Vector3(0, 1.5f, 1.2f), CarryMode.DragOnly);
            PlayerLoop.Run(.3f);
            scene.Press("MainInteract");
            PlayerLoop.Run(.3f);
            Assert.True(scene.controller.HasAuthoritativeInteraction);

            // The owner's client stops sending; the server reads the drag's aim as another player's client runs.
            scene.controller.enabled = false;
            PlayerLoop.Run(.1f);
            NetworkManager.main.localPlayer = new PlayerID(1);
            Ray validated = scene.controller.AimRay;
            const BindingFlags members = BindingFlags.NonPublic | BindingFlags.Instance;
            // The aim sent is 3 m above the validated origin, which validation refuses.
            object action = typeof(InteractionController).GetField("serverActiveActionId", members).GetValue(scene.controller);
            typeof(InteractionController).GetMethod("UpdateContinuousAimServerRpc", members).Invoke(scene.controller, new[] { action,
                validated.origin + Vector3.up * 3, validated.direction, scene.controller.networkManager.tickModule.syncedPreciseTick, new RPCInfo { sender = default } });
            // The refused update leaves AimRay at the last validated origin and direction.
            Assert.Equal(validated.origin, scene.controller.AimRay.origin);
            Assert.Equal(validated.direction, scene.controller.AimRay.direction);
        }

        [Fact]
        public void ThrowChargeRisesFromTheTapTimeToTheFullCharge()
        {
            var definition = ScriptableObject.CreateInstance<PhysicalItemDefinition>();
            // Charge is 0 up to the .2 s tap time, .5 at .7 s and held at 1 by 5 s; the player's
            // charge gives the same .5 at .7 s.
            Assert.Equal(0f, definition.GetThrowCharge(.2f));
            Assert.Equal(.5f, definition.GetThrowCharge(.7f), 4);
            Assert.Equal(1f, definition.GetThrowCharge(5f));
            Assert.Equal(.5f, InteractionController.PlayerThrowCharge(.7f), 4);
            // NextSlot wraps both ways over 3 slots: back from 0 gives 2, and forward from 2 gives
            // 0.
            Assert.Equal(2, InteractionController.NextSlot(0, -1, 3));
            Assert.Equal(0, InteractionController.NextSlot(2, 1, 3));
        }

        /// <summary>
        /// A policy that refuses every pickup with a fixed reason, asks for no support recovery and
        /// releases items with no velocity.
        /// </summary>
        sealed class Unliftable : MonoBehaviour, IPhysicalItemPolicy
        {
            public bool CanPickup(out string reason) { reason = "Nailed down."; return false; }
            public bool RecoverSupport => false;
            public Vector3 ReleaseVelocity(Vector3 position) => Vector3.zero;
        }

        [Fact]
        public void AnItemPolicyRefusesThePickupWithItsReason()
        {
            var scene = new Fixtures();
            PhysicalItem crate = CrateOnShelf();
            crate.gameObject.AddComponent<Unliftable>();
            PlayerLoop.Run(.1f);
            // A refused pickup is not offered at all: its reason shows as BlockedReason, and
            // interacting leaves the crate free.
            Assert.Empty(scene.controller.MainOptions);
            Assert.Equal("Nailed down.", scene.controller.BlockedReason);
            scene.Tap("MainInteract");
            Assert.Null(scene.controller.HeldItem);
            Assert.Equal(PhysicalItemState.Free, crate.State);
        }

        /// <summary>
        /// A stow policy that refuses every item.
        /// </summary>
        sealed class NoPockets : MonoBehaviour, IInventoryStowPolicy
        {
            public bool CanStow(PhysicalItem item) => false;
        }

        [Fact]
        public void AStowPolicyKeepsTheItemInHand()
        {
            // The callback adds the policy to the player's body before the test begins.
            var scene = new Fixtures(body => body.AddComponent<NoPockets>());
            PhysicalItem crate = CrateOnShelf();
            scene.Tap("MainInteract");
            scene.Tap("Holster");
            // Holster is refused, so the crate stays in hand and slot 0 stays empty.
            Assert.Same(crate, scene.controller.HeldItem);
            Assert.Null(scene.controller.SlotItem(0));
        }
    
        /// <summary>
        /// A lever that counts each completed interaction.
        /// </summary>
        sealed class Lever : NetworkInteraction
        {
            public int pulls;
            protected override void OnInteractionCompleted(InteractionController player) => pulls++;
        }

        /// <summary>
        /// Lets a held item work a target only when that target is a Lever.
        /// </summary>
        sealed class ToolsWork : MonoBehaviour, IPlayerWorldToolPolicy
        {
            public bool AllowsWorldTool(PhysicalItem held, NetworkInteraction target) => target is Lever;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WithAnItemInHandOnlyTheWorldToolPolicyLetsItWorkATarget(bool tools)
        {
            var scene = new Fixtures(body => { if (tools) body.AddComponent<ToolsWork>(); });
            CrateOnShelf();
            scene.Tap("MainInteract");
            GameObject prefab = PlayerLoop.Prefab("Lever");
            prefab.AddComponent<BoxCollider>();
            prefab.AddComponent<Lever>();
            Lever lever = Host.Spawn(prefab, new Vector3(0, 1.6f, 2.4f), Quaternion.identity).GetComponent<Lever>();
            PlayerLoop.Run(.1f);
            // With the crate in hand the lever is the best option either way, but only with the
            // tool policy does interacting pull it.
            Assert.Same(lever, scene.controller.GetBestOption(InteractionChannel.Main));
            scene.Tap("MainInteract");
            Assert.Equal(tools ? 1 : 0, lever.pulls);
        }
    }
}
