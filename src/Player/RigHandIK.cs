using UnityEngine;

namespace Player
{
    /// <summary>A hand bone of the player rig that a station can turn to its grip.</summary>
    public class RigHandIK : MonoBehaviour
    {
        public bool leftHand;

        public bool IsLeftHand => leftHand;

        /// <summary>
        /// Turns the hand so its forward and up follow the grip's, blended from the animated pose
        /// by weight. Call after the arm is posed, late in the frame.
        /// </summary>
        public void PoseExternalGrip(Vector3 forward, Vector3 up, float weight)
        {
            if (weight <= 0 || forward.sqrMagnitude < 1e-8f) return;
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(forward, up), weight);
        }
    }
}
