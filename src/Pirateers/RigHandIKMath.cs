using UnityEngine;

namespace Pirateers
{
    public static class RigHandIKMath
    {
        public static void Solve(Transform upper, Transform lower, Transform hand, Vector3 target, Vector3 hint, float weight) { }
    }
}
