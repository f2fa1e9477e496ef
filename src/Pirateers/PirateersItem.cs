/*
 * Defines a networked item for purchasable ship gear and consumables, with synced purchase and
 * installation state, unit counts reduced by reserved rope, and the pickup, throw and label rules
 * that the physical item system queries. Spawned items join a static Live set that the lifecycle
 * helpers scan. A ScriptableObject holds each item's key, kind, price and units. The lifecycle
 * helpers despawn a player's carried items, or despawn purchased ship items that are neither
 * installed nor carried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Interaction;
using Physical;
using Player;
using PurrNet;
using UnityEngine;

namespace Pirateers
{
    [UnityEngine.Scripting.Preserve]
    public sealed class PirateersItem : NetworkBehaviour, IPhysicalItemPolicy, IPhysicalThrowPolicy, IPhysicalItemLabel
    {
        public PirateersItemDefinition definition;
        public SyncVar<string> itemId = new("");
        public SyncVar<bool> purchased = new(), installed = new(), merchandise = new();
        public SyncVar<int> units = new(), socket = new(-1), reservedRopeMetres = new();
        public SyncVar<NetworkIdentity> installedRig = new();
        /// <summary>
        /// Items join on spawn and leave on despawn or destroy.
        /// </summary>
        public static readonly HashSet<PirateersItem> Live = new();
        /// <summary>
        /// For example, 30 metres with 12 reserved leaves 18, and more reserved than held gives 0.
        /// </summary>
        public int AvailableUnits => Math.Max(0, units.value - reservedRopeMetres.value);
        public string ItemLabel => definition && definition.kind == PirateersItemKind.Rope
            ? $"Rope\n{AvailableUnits} m" : Physical ? Physical.Definition ? Physical.Definition.DisplayName : "" : "";
        public event Action LabelChanged;
        /// <summary>
        /// Both units and reserved metres trigger a label refresh.
        /// </summary>
        void UnitsChanged(int _) => LabelChanged?.Invoke();
        public PhysicalItem Physical => GetComponent<PhysicalItem>();
        /// <summary>
        /// An item counts as unpaid when it is unpurchased and either flagged as merchandise or
        /// priced above zero.
        /// </summary>
        public bool Unpaid => !purchased.value && definition && (merchandise.value || definition.price > 0);
        public bool IsInstalled
        {
            get
            {
                // A bound anchor and a protected loaded bolt count as installed before the socket
                // check.
                var anchor = GetComponent<PirateersAnchorLoad>(); if(anchor is { Bound: true }) return true;
                var bolt = GetComponent<PirateersHarpoonBolt>(); if(bolt is { ProtectedLoaded: true }) return true;
                // Otherwise the item must be paid for and socketed in a rig socket whose kind
                // matches its definition kind.
                return !Unpaid && definition && Physical && Physical.State == PhysicalItemState.Socketed &&
                    Physical.Socket && Physical.Socket.GetComponentInParent<PirateersEquipmentRig>() is { sockets: { } sockets } &&
                    Array.Exists(sockets, s => s.socket == Physical.Socket && s.kind == definition.kind);
            }
        }
        /// <summary>
        /// Cannons can never be thrown.
        /// </summary>
        public bool AllowsThrow => !IsInstalled && !GetComponent<PirateersCannon>();
        public bool RecoverSupport => false;
        public Vector3 ReleaseVelocity(Vector3 point)
        {
            // A released item inherits the velocity of the ship surface under the release point.
            var ship = PirateersShip.SurfaceAt(point);
            return ship ? ship.PointVelocity(point) : Vector3.zero;
        }
        /// <summary>
        /// The first three blockers return at once. The later checks only set the reason, so a
        /// later message overwrites an earlier one, and pickup succeeds only if no reason remains.
        /// </summary>
        public bool CanPickup(out string reason)
        {
            reason = "";
            if(GetComponent<PirateersCannon>())
            {
                reason = "Grip the cannon carriage to roll it; it cannot be carried.";
                return false;
            }
            var anchor = GetComponent<PirateersAnchorLoad>();
            if(anchor is { Bound: true }) { reason = "Use the capstan, or uninstall the locked anchor at its release cleat."; return false; }
            var loadedBolt = GetComponent<PirateersHarpoonBolt>();
            if(loadedBolt && (loadedBolt.flying.value ||
                loadedBolt.gun.value && (loadedBolt.gun.value.loaded.value == loadedBolt || loadedBolt.gun.value.lineFitted.value)))
            {
                reason = "Recover or release the harpoon line first."; return false;
            }
            if(IsInstalled) { var occupied = GetComponent<Interaction.OccupiedStation>(); if(occupied != null && occupied.IsOccupied) reason = "Leave the station before removing equipment."; }
            var harpoon = GetComponent<PirateersHarpoon>();
            if(harpoon && (harpoon.activeBolt.value || harpoon.lineFitted.value ||
                GetComponentInChildren<PirateersHarpoonReel>() is { } reel && reel.IsOccupied))
                reason = "Recover/release the line and leave the reel before removing the gun.";

            var session = PirateersSessionState.Current;
            PirateersEquipmentRig rig = session && session.ship ? session.ship.GetComponent<PirateersEquipmentRig>() : null;
            // Blocks removing a cargo expansion while any cargo is tied to its mount. The socket
            // index is bounds-checked first.
            if(installed.value && definition && definition.kind == PirateersItemKind.CargoExpansion && rig && rig.sockets != null &&
               socket.value >= 0 && socket.value < rig.sockets.Length && session.Cargo.Any(c => c && c.cleat.value == rig.sockets[socket.value].cargoMount))
                reason = "Untie cargo from this mounting position first.";
            return reason.Length == 0;
        }
        protected override void OnSpawned()
        {
            Live.Add(this); units.onChanged += UnitsChanged; reservedRopeMetres.onChanged += UnitsChanged;
            if(!isServer) return;
            // The server gives the item a unique id only if it has none yet.
            if(string.IsNullOrEmpty(itemId.value)) itemId.value = Guid.NewGuid().ToString("N");
            // Units are filled from the definition only while still zero.
            if(definition && units.value == 0) units.value = definition.units;
        }
        public bool Consume(int count)
        {
            // Consuming is refused for unpaid or installed items, for non-positive counts, and
            // beyond the unreserved units.
            if(!isServer || Unpaid || installed.value || count < 1 || AvailableUnits < count) return false;
            units.value -= count; return true;
        }
        public void ServerMoveFree(Vector3 position, Quaternion rotation)
        {
            if(!isServer || !Physical) return;
            var currentSocket = Physical.Socket;
            // The item is released from its socket before the teleport so it moves free.
            if(currentSocket) currentSocket.ServerRelease(Physical);
            Physical.ServerTeleport(position, rotation);
        }
        public void DestroyItem()
        {
            if(!isServer || !isSpawned) return;
            // Releases the socket and prepares the physical item before the network despawn.
            if(Physical && Physical.Socket) Physical.Socket.ServerRelease(Physical);
            if(Physical) Physical.ServerPrepareForDespawn();
            Despawn();
        }
        protected override void OnDespawned() { units.onChanged -= UnitsChanged; reservedRopeMetres.onChanged -= UnitsChanged; Live.Remove(this); base.OnDespawned(); }
        /// <summary>
        /// Also removed here in case the object is destroyed without being despawned.
        /// </summary>
        protected override void OnDestroy() { Live.Remove(this); base.OnDestroy(); }
    }

    [CreateAssetMenu(menuName = "Project S/Pirateers/Item")]
    public sealed class PirateersItemDefinition : ScriptableObject
    {
        public string itemKey, displayName;
        public PirateersItemKind kind;
        [Min(0)] public int price, unlockPeriod;
        public GameObject prefab;
        [Min(1)] public int units = 1, tier = 1;
        public bool stowable = true;
    }

    public static class PirateersItemLifecycle
    {
        /// <summary>
        /// Collects the held item, both hands and every slot into a set so shared entries are
        /// despawned once. Cargo and bound anchors are kept.
        /// </summary>
        public static void DestroyInventory(NetworkPlayer player)
        {
            if(!player || !player.isServer) return;
            var controller = player.GetComponent<InteractionController>();
            var released = new HashSet<PhysicalItem>();
            if(controller.HeldItem) released.Add(controller.HeldItem);
            if(controller.ItemInHand(0)) released.Add(controller.ItemInHand(0));
            if(controller.ItemInHand(1)) released.Add(controller.ItemInHand(1));
            for(int i = 0; i < controller.SlotCount; i++) if(controller.SlotItem(i)) released.Add(controller.SlotItem(i));
            foreach(var item in released)
                if(item && !item.GetComponent<PirateersCargo>())
                {
                    var anchor = item.GetComponent<PirateersAnchorLoad>();
                    if(anchor is not { Bound: true })
                    {
                        item.ServerPrepareForDespawn();
                        item.Despawn();
                    }
                }
        }
        /// <summary>
        /// Without a crew wipe, items in living players' slots are spared. Other purchased,
        /// uninstalled items in this scene are destroyed.
        /// </summary>
        public static void LoseLooseShipItems(PirateersSessionState state, bool crewWipe = true)
        {
            if(!state || !state.isServer) return;
            var carried = new HashSet<PhysicalItem>();
            if(!crewWipe)
                foreach(var player in NetworkPlayer.LivePlayers)
                {
                    if(!player || player.IsDead) continue;
                    var controller = player.GetComponent<InteractionController>();
                    if(controller) for(int i = 0; i < controller.SlotCount; i++) if(controller.SlotItem(i)) carried.Add(controller.SlotItem(i));
                }
            // Iterates a snapshot because DestroyItem removes items from Live during the loop.
            foreach(var item in PirateersItem.Live.ToArray())
                if(item && item.gameObject.scene == state.gameObject.scene && item.purchased.value && !item.IsInstalled && !carried.Contains(item.Physical))
                    item.DestroyItem();
        }
    }

    public sealed class PirateersLand : MonoBehaviour { }
}
