using PurrNet;

namespace Pirateers
{
    /// <summary>
    /// The ship's equipment mounts. A paid item of a socket's kind placed in that socket is
    /// installed on the rig; sail and anchor tiers set how the ship sails and stops.
    /// </summary>
    public sealed class PirateersEquipmentRig : NetworkBehaviour
    {
        public PirateersEquipmentSocket[] sockets;
        PirateersShip ship;

        public bool HasSail => Installed(PirateersItemKind.Sail);
        public bool HasAnchor => Installed(PirateersItemKind.Anchor);
        /// <summary>No sail, no way on; each tier above the first adds a quarter of the configured speed.</summary>
        public float SailSpeed { get { var sail = Installed(PirateersItemKind.Sail); return sail ? Config.shipSpeed * Tier(sail) : 0f; } }
        public float SailAcceleration => Config.acceleration * Tier(Installed(PirateersItemKind.Sail));
        /// <summary>4 per second, as a ship without a rig, and a quarter more per anchor tier above the first.</summary>
        public float AnchorDeceleration => 4f * Tier(Installed(PirateersItemKind.Anchor));

        PirateersConfig Config => ship.config;
        void Awake() => ship = GetComponent<PirateersShip>();
        static float Tier(PirateersItem item) => item && item.definition ? 1f + .25f * (item.definition.tier - 1) : 1f;

        /// <summary>
        /// The installed item of that kind on this rig, also while it is out of its socket but
        /// still installed (an anchor on its chain).
        /// </summary>
        public PirateersItem Installed(PirateersItemKind kind)
        {
            if (sockets == null) return null;
            foreach (var entry in sockets)
                if (entry.kind == kind && entry.socket && entry.socket.Occupant && entry.socket.Occupant.GetComponent<PirateersItem>() is { } item && item && item.IsInstalled)
                    return item;
            foreach (var item in PirateersItem.Live)
                if (item && item.installed.value && item.installedRig.value == this && item.definition && item.definition.kind == kind && item.IsInstalled)
                    return item;
            return null;
        }

        /// <summary>
        /// A cleat that no socket serves is always usable; one that a socket serves needs a cargo
        /// expansion installed there.
        /// </summary>
        public bool MountActive(int index)
        {
            var served = false;
            if (sockets != null)
                foreach (var entry in sockets)
                {
                    if (entry.cargoMount != index) continue;
                    served = true;
                    if (entry.kind == PirateersItemKind.CargoExpansion && entry.socket && entry.socket.Occupant &&
                        entry.socket.Occupant.GetComponent<PirateersItem>() is { } item && item && item.IsInstalled) return true;
                }
            return !served;
        }

        /// <summary>
        /// Marks what sits in each socket as installed here (with its socket index), and clears the
        /// mark from items that are no longer installed.
        /// </summary>
        void Update()
        {
            if (!isServer || !isSpawned || sockets == null) return;
            for (var i = 0; i < sockets.Length; i++)
            {
                var entry = sockets[i];
                var item = entry.socket && entry.socket.Occupant ? entry.socket.Occupant.GetComponent<PirateersItem>() : null;
                if (!item || !item.IsInstalled || item.installed.value && item.installedRig.value == this && item.socket.value == i) continue;
                item.installed.value = true; item.installedRig.value = this; item.socket.value = i;
            }
            foreach (var item in PirateersItem.Live)
                if (item && item.installed.value && item.installedRig.value == this && !item.IsInstalled)
                { item.installed.value = false; item.installedRig.value = null; item.socket.value = -1; }
        }
    }
}
