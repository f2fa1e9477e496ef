using PurrNet;

namespace Physical
{
    /// <summary>Which regions of a body are severed; a severed arm takes its hand with it.</summary>
    public class NetworkDismemberment : NetworkBehaviour
    {
        public SyncVar<DismembermentRegion> severed = new();

        public int AvailableHands => 2 - ((severed.value & DismembermentRegion.LeftArm) != 0 ? 1 : 0) - ((severed.value & DismembermentRegion.RightArm) != 0 ? 1 : 0);
    }
}
