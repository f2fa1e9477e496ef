using System;
using PurrNet;
using UnityEngine;

namespace Pirateers
{
    /// <summary>
    /// The session's explosions. The server raises Explosion (point, radius, damage) for what an
    /// explosion hurts, such as hulls, and every peer shows the powder blast.
    /// </summary>
    public sealed class PirateersHazards : NetworkBehaviour
    {
        public event Action<Vector3, float, float> Explosion;

        internal void ServerExplode(Vector3 point, float radius, float damage)
        {
            if (!isServer) return;
            Explosion?.Invoke(point, radius, damage);
            ExplosionObserversRpc(point, radius);
        }

        [ObserversRpc(runLocally: true)]
        void ExplosionObserversRpc(Vector3 point, float radius) => PirateersPowderBlast.Create(point, radius, gameObject.scene);

        /// <summary>Puts out every burning fuse, so no charge goes off after the crew is home.</summary>
        public void Clear()
        {
            if (!isServer) return;
            foreach (var charge in FindObjectsByType<PirateersExplosiveCargo>(FindObjectsSortMode.None))
                if (charge && charge.isSpawned) charge.fuseEnds.value = 0;
        }
    }
}
