using PurrNet;

namespace Session
{
    /// <summary>
    /// The networked session: a hosted session opens in its lobby. operationActive is set while a
    /// session operation (starting, loading) runs.
    /// </summary>
    public class GameSession : NetworkBehaviour
    {
        public SyncVar<SessionState> state = new(SessionState.Offline);
        public SyncVar<bool> operationActive = new();

        public SessionState State => state.value;
        public bool IsHost => isServer;
        public bool IsOperationActive => operationActive.value;

        protected override void OnSpawned()
        {
            base.OnSpawned();
            if (isServer) state.value = SessionState.Lobby;
        }

        protected override void OnDespawned()
        {
            if (isServer) { state.value = SessionState.Offline; operationActive.value = false; }
            base.OnDespawned();
        }
    }
}
