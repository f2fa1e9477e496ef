/*
 * Carries one hit's damage amount, world point, direction and dismemberment region to the health
 * code.
 */
using UnityEngine;

namespace Physical
{
    public struct DamageHit
    {
        public float amount;
        public Vector3 point, direction;
        public DismembermentRegion region;
        public DamageHit(float amount, Vector3 point, Vector3 direction, DismembermentRegion region)
        {
            this.amount = amount; this.point = point; this.direction = direction; this.region = region;
        }
    }
}
