/*
 * Melee damage policy that allows hits on anything except player targets.
 */
using Physical;
using UnityEngine;

namespace Pirateers
{
    public sealed class PirateersCrewMeleePolicy : MonoBehaviour, IMeleeDamagePolicy
    {
        public bool AllowsDamage(Transform target) => !NetworkHealth.IsPlayerTarget(target);
    }
}
