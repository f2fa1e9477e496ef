// Stand-in for the Unity engine: navigation (UnityEngine.AI). Nothing is baked: the walkable surface
// is the top of every solid collider that stands still (no trigger, no body's, character's or
// agent's own), and an agent walks toward its destination over it, stepping aside from the others.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The nearest point on the top of a standing collider within maxDistance.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            bool found = false;
            foreach (Collider c in Collider.All)
            {
                if (!c.Live || c.isTrigger || c is CharacterController) continue;
                Bounds box = c.bounds;
                if (!box.Intersects(new Bounds(sourcePosition, Vector3.one * 2 * maxDistance)) || c.attachedRigidbody || c.GetComponentInParent<NavMeshAgent>()) continue;
                // Over the nearest point of the collider, a hair inside its edge, the ray down meets its top.
                Vector3 near = c.ClosestPoint(sourcePosition);
                Vector3 over = Vector3.MoveTowards(new Vector3(near.x, 0, near.z), new Vector3(box.center.x, 0, box.center.z), .001f);
                over.y = box.max.y + .01f;
                if (!c.Raycast(new Ray(over, Vector3.down), out RaycastHit top, box.size.y + .02f)) continue;
                float distance = Vector3.Distance(top.point, sourcePosition);
                if (distance > maxDistance) continue;
                maxDistance = distance;
                hit = new NavMeshHit { position = top.point };
                found = true;
            }
            return found;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        internal static readonly List<NavMeshAgent> All = new();
        /// <summary>How far over or under the surface the agent's feet may be, and the height it steps.</summary>
        const float Reach = .5f;
        /// <summary>The room an agent keeps around it from the others.</summary>
        const float Radius = .5f;
        Vector3 destination, sampledAt;
        bool hasPath, sampled, onMesh;

        public float speed { get; set; } = 3.5f;
        public float stoppingDistance { get; set; }
        public bool isStopped { get; set; }
        public Vector3 velocity { get; set; }
        /// <summary>Its position samples; sampled again only once it has moved.</summary>
        public bool isOnNavMesh
        {
            get
            {
                if (!isActiveAndEnabled) return false;
                if (!sampled || sampledAt != transform.position) onMesh = NavMesh.SamplePosition(sampledAt = transform.position, out _, Reach, NavMesh.AllAreas);
                sampled = true;
                return onMesh;
            }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            destination = target;
            hasPath = true;
            return true;
        }

        internal override void Attached() => All.Add(this);
        internal override void Detached() => All.Remove(this);

        /// <summary>After the Update messages, each enabled agent takes its step.</summary>
        internal static void Advance(float deltaTime)
        {
            foreach (NavMeshAgent agent in All.ToArray())
                if (agent.isActiveAndEnabled) agent.Step(deltaTime);
        }

        /// <summary>
        /// Toward the destination at its speed until the stopping distance, onto the surface under
        /// the step; where another agent stands in the way it steps aside by 60°, and where no way
        /// is clear or no surface is under it, it stays.
        /// </summary>
        void Step(float deltaTime)
        {
            Vector3 position = transform.position, way = destination - position;
            way.y = 0;
            float remaining = way.magnitude - stoppingDistance;
            velocity = Vector3.zero;
            if (!hasPath || isStopped || remaining <= 0 || deltaTime <= 0) return;
            foreach (float turn in new[] { 0f, 60f, -60f })
            {
                Vector3 next = position + Quaternion.Euler(0, turn, 0) * way.normalized * Mathf.Min(speed * deltaTime, remaining);
                if (Crowded(position, next) || !NavMesh.SamplePosition(next, out NavMeshHit ground, Reach, NavMesh.AllAreas)) continue;
                velocity = (ground.position - position) / deltaTime;
                transform.position = sampledAt = ground.position;
                sampled = onMesh = true;
                return;
            }
        }

        /// <summary>The step comes closer to another enabled agent that stands within two radii of where it leads.</summary>
        bool Crowded(Vector3 from, Vector3 to)
        {
            foreach (NavMeshAgent other in All)
            {
                if (other == this || !other.isActiveAndEnabled) continue;
                Vector3 at = other.transform.position;
                if ((to - at).sqrMagnitude < 4 * Radius * Radius && (to - at).sqrMagnitude < (from - at).sqrMagnitude) return true;
            }
            return false;
        }
    }
}
