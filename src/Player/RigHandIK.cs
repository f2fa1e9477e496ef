using UnityEngine;

namespace Player
{
    public class RigHandIK : MonoBehaviour
    {
        public bool IsLeftHand => false;
        public void PoseExternalGrip(Vector3 forward, Vector3 up, float weight) { }
    }
}
