using PurrNet;
using UnityEngine;

namespace Pirateers
{
    public sealed class PirateersHarpoonBolt : NetworkBehaviour
    {
        public SyncVar<PirateersHarpoon> gun = new();
        public SyncVar<bool> spent = new(), embedded = new(), flying = new();
        public SyncVar<Quaternion> facing = new();
        public SyncVar<Vector3> contact = new();
        public Vector3 LineEnd => transform.position;
        public bool ProtectedLoaded => false;
    }
}
