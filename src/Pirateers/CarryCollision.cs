using Interaction;
using UnityEngine;

namespace Pirateers
{
    public static class CarryCollision
    {
        public static bool Clear(Transform item, Collider[] colliders, Vector3 position, Quaternion rotation, InteractionController actor) => true;
    }
}
