using Interaction;
using UnityEngine;

namespace Pirateers
{
    public static class CarryCollision
    {
        /// <summary>
        /// Whether the item, moved to this pose, would overlap anything solid besides itself and
        /// the actor carrying it. Each collider's bounds are carried along with the item and
        /// shrunk by a centimetre, so resting contact does not count.
        /// </summary>
        public static bool Clear(Transform item, Collider[] colliders, Vector3 position, Quaternion rotation, InteractionController actor)
        {
            if (!item || colliders == null) return true;
            Quaternion turn = rotation * Quaternion.Inverse(item.rotation);
            foreach (Collider collider in colliders)
            {
                if (!collider || !collider.enabled || collider.isTrigger) continue;
                Bounds bounds = collider.bounds;
                Vector3 extents = Vector3.Max(bounds.extents - Vector3.one * .01f, Vector3.zero);
                foreach (Collider hit in Physics.OverlapBox(position + turn * (bounds.center - item.position), extents, turn, ~0, QueryTriggerInteraction.Ignore))
                    if (!hit.transform.IsChildOf(item) && System.Array.IndexOf(colliders, hit) < 0 &&
                        !(actor && hit.transform.IsChildOf(actor.transform))) return false;
            }
            return true;
        }
    }
}
