using PurrNet;

namespace Pirateers
{
    public sealed class PirateersExplosiveCargo : NetworkBehaviour
    {
        public SyncVar<double> fuseEnds = new();
        public void Arm() { }
        public void ServerImpact(float normalSpeed) { }
    }
}
