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

        public bool isOnNavMesh => false;
        public bool isStopped { get; set; }
        public float stoppingDistance { get; set; }
        public Vector3 velocity { get; set; }
        public bool SetDestination(Vector3 target) => false;
    }
}
