using PurrNet;

namespace Physical
{
    public class NetworkDismemberment : NetworkBehaviour
    {
        public int AvailableHands => 2;
    }
}
