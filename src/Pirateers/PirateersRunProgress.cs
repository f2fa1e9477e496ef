using PurrNet;

namespace Pirateers
{
    public sealed class PirateersRunProgress : NetworkBehaviour
    {
        public SyncVar<int> day = new(), period = new();
        public SyncVar<bool> failed = new();
        public void CompleteVoyage(string voyageId, int payment) { }
    }
}
