/*
 * Base class for deck interactions. It stores a raycast hit as id 1 plus a point in this object's
 * local space. Later it turns that pair back into a world point, but only if the point lies inside
 * the BoxCollider grown by 0.03 on each face.
 */
using PurrNet;
using Interaction;
using UnityEngine;
using UnityEngine.Scripting;

namespace Pirateers
{
    [Preserve]
    public abstract class PirateersDeckInteraction : NetworkInteraction
    {
        public override bool TryCreateInteractionHit(RaycastHit hit,
            out ushort id, out Vector3 point)
        {
            id=1;
            point=transform.InverseTransformPoint(hit.point);
            // The out values are always assigned. The hit counts only when the collider belongs to
            // this object or one of its children.
            return hit.collider && hit.collider.transform.IsChildOf(transform);
        }

        public override bool TryResolveInteractionHit(ushort id,
            Vector3 point, Vector3 requested, out Vector3 world,
            out Rigidbody body)
        {
            world=default;
            body=null;
            var collider=GetComponent<BoxCollider>();
            // This rejects any id other than 1, NaN or infinite coordinates, and local points
            // outside the padded box. The bounds use collider.center and size, which share the
            // point's local frame.
            if (id!=1 || !collider || !float.IsFinite(point.x) ||
                !float.IsFinite(point.y) || !float.IsFinite(point.z) ||
                !new Bounds(collider.center,collider.size+
                    Vector3.one*.06f).Contains(point))
                return false;
            world=transform.TransformPoint(point);
            body=collider.attachedRigidbody;
            return true;
        }
    }
}
