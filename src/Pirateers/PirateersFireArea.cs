/*
 * Plain data for one fire area: its id, centre, whether it is aboard, radius, whether it burns,
 * and when it expires.
 */
using UnityEngine;

namespace Pirateers
{
    public struct PirateersFireArea
    {
        public int id;
        public Vector3 point;
        public bool aboard;
        public float radius;
        public bool burning;
        public double expires;
    }
}
