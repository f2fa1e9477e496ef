using UnityEngine;

namespace Pirateers
{
    public static class PirateersProjectileEffects
    {
        public static Material SmokeMaterial { get; set; }
        public static void Impact(Vector3 point, Vector3 normal, bool wet, float scale = 1) { }
        public static void Burst(Vector3 origin, Vector3 direction, float scale, Color color) { }
    }
}
