using UnityEngine;

namespace Player
{
    public class PlayerPresentation : MonoBehaviour
    {
        public bool IsRigDriven => false;
        public Vector3 ViewMotionOffset => Vector3.zero;
        public Quaternion ViewMotionRotation => Quaternion.identity;
    }
}
