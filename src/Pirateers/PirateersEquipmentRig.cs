using PurrNet;

namespace Pirateers
{
    public sealed class PirateersEquipmentRig : NetworkBehaviour
    {
        public PirateersEquipmentSocket[] sockets;
        public bool HasSail => false;
        public bool HasAnchor => false;
        public float SailSpeed => 0;
        public float SailAcceleration => 0;
        public float AnchorDeceleration => 0;
        public PirateersItem Installed(PirateersItemKind kind) => null;
        public bool MountActive(int index) => false;
    }
}
