using PurrNet;
using UnityEngine;

namespace Physical
{
    public class NetworkRagdoll : NetworkBehaviour
    {
        public bool IsRagdolled => false;
        public bool IsRecovering => false;
        public Transform Pelvis => null;
        public Rigidbody[] Bodies => null;
        public void SetRagdolled(bool ragdolled) { }
    }
}
