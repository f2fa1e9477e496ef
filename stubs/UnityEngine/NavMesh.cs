// Stand-in for the Unity engine: navigation (UnityEngine.AI). No navigation mesh is baked here, so no point lies on one and agents hold their settings only.
namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            return false;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        bool stopped;
        float stopping;
        [System.NonSerialized] Vector3 agentVelocity;

        public bool isOnNavMesh => false;
        public bool isStopped { get => stopped; set => stopped = value; }
        public float stoppingDistance { get => stopping; set => stopping = value; }
        public Vector3 velocity { get => agentVelocity; set => agentVelocity = value; }
        public bool SetDestination(Vector3 target) => false;
    }
}
