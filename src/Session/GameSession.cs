using PurrNet;

namespace Session
{
    public class GameSession : NetworkBehaviour
    {
        public SessionState State => default;
        public bool IsHost => true;
        public bool IsOperationActive => false;
    }
}
