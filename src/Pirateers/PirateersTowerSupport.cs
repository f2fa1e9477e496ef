/*
 * Marks a destructible support of an island encounter and keeps its visual and collider in step
 * with its health. On spawn the server sets maximum health from the encounter's config. Each
 * frame, the server reports the support's index to the encounter for as long as it stays dead.
 */
using Physical;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Pirateers
{
    [RequireComponent(typeof(NetworkHealth))]
    [Preserve]
    public sealed class PirateersTowerSupport : NetworkBehaviour
    {
        public PirateersIslandEncounter encounter;
        public int index;
        public GameObject visual;

        NetworkHealth health;
        Collider shape;

        void Awake()
        {
            health = GetComponent<NetworkHealth>();
            shape = GetComponent<Collider>();
        }

        protected override void OnSpawned()
        {
            // Runs on the server only. Without an encounter or config, health keeps whatever
            // maximum it already had.
            if (isServer && encounter && encounter.config)
                health.ServerConfigureMaximumHealth(encounter.config.supportHealth);
        }

        void Update()
        {
            if (!isSpawned || !health)
                return;

            if (visual)
                visual.SetActive(!health.IsDead);
            if (shape)
                shape.enabled = !health.IsDead && (!encounter || !encounter.collapsing.value);
            // This fires on every frame while dead, so BreakSupport receives the same index again
            // and again.
            if (isServer && health.IsDead && encounter)
                encounter.BreakSupport(index);
        }
    }
}
