/*
 * Works out where and at what angle a held plank is carried. The plank stands on end so it clears
 * the carrier's head, and it is pushed out along the level look direction. It uses the
 * BoxCollider's scaled size when there is one, and fixed sizes otherwise.
 */
using Physical;
using UnityEngine;
using UnityEngine.Scripting;

namespace Pirateers
{
    public sealed class PirateersBoardingPlank : MonoBehaviour, IPhysicalRootCarryPosePolicy
    {
        [Min(0f)] public float bodyClearance = 0.2f;
        [Min(0.2f)] public float cameraClearance = 1f;

        public Vector3 CarryPosition(Transform actor, Vector3 look)
        {
            var controller = actor.GetComponent<CharacterController>();
            var box = GetComponent<BoxCollider>();
            float halfLength = box ? box.size.z * Mathf.Abs(transform.lossyScale.z) * 0.5f : 2.25f;
            float halfHeight = box ? box.size.y * Mathf.Abs(transform.lossyScale.y) * 0.5f : 0.06f;
            var forward = Vector3.ProjectOnPlane(look, Vector3.up).normalized;
            if (forward.sqrMagnitude < 1e-3f) forward = actor.forward;
            return actor.position
                + Vector3.up * Mathf.Max(halfLength + 0.04f, controller ? controller.height * 0.6f : 1f)
                + forward * Mathf.Max(cameraClearance + halfHeight, (controller ? controller.radius : 0.3f) + bodyClearance + halfHeight);
        }

        /// <summary>
        /// Keeps only the yaw of the requested rotation. The 90° pitch then turns the plank's long
        /// z axis to vertical.
        /// </summary>
        public Quaternion CarryRotation(Quaternion requested)
        {
            var forward = Vector3.ProjectOnPlane(requested * Vector3.forward, Vector3.up);
            return Quaternion.LookRotation(forward.sqrMagnitude > 1e-3f ? forward : Vector3.forward, Vector3.up)
                * Quaternion.Euler(90f, 0f, 0f);
        }
    }
}
