/*
 * Designer-editable asset of Pirateers tuning values: ship movement, voyage distances, wave
 * amplitudes, rope physics and breaking limits, impact and water damage, swimming, and economy.
 * The Min attributes keep the marked fields from being set below 200, 20 and 0 in the inspector.
 */
using UnityEngine;

namespace Pirateers
{
    [CreateAssetMenu(menuName = "Project S/Pirateers/Configuration")]
    public sealed class PirateersConfig : ScriptableObject
    {
        public float shipSpeed = 5f, acceleration = 1.2f, turnSpeed = 18f;
        [Min(200)] public float destinationDistance = 800f;
        [Min(20)] public float harbourDepartureDistance = 45f;
        public Vector3 harbourBerth = new(-.8f,0,0);
        [Min(0)] public float passiveDriftSpeed = .15f;
        public float calmAmplitude = .18f, roughAmplitude = .65f, ropeSpring = 450f, ropeDamping = 75f;
        public float ropeBreakForce = 900f, ropeExtension = 1.2f, wineImpactThreshold = 2.8f;
        public float sugarImpactThreshold = 4f, impactDamage = 14f, waterDamagePerSecond = 2f, swimSeconds = 30f, rescueSeconds = 15f;
        public float swimSpeed = 2.4f, fastSwimSpeed = 3.5f;
        public int boxValue = 10, deathPenalty = 5, ropePrice = 2, startingRopes = 6;
    }
}
