/*
 * Stops knockdowns and keeps ragdolled crew afloat. On the server, TryHandleKnockdown turns an
 * impulse into a horizontal shove no longer than 2 units, sends it to observers and returns true.
 * Only the owning client applies the shove to its motor, and only when it is not at a station.
 * FixedUpdate runs only on the server while a session exists and is not transitioning. It gives
 * each non-kinematic ragdoll body lift and horizontal drag once that body is near or below the
 * water surface.
 */
using PurrNet;
using Physical;
using Player;
using UnityEngine;
using UnityEngine.Scripting;

namespace Pirateers
{
    [Preserve]
    public sealed class PirateersCrewSafety :
        NetworkBehaviour, IPlayerKnockdownPolicy
    {
        NetworkRagdoll ragdoll;
        NetworkPlayer crew;
        PlayerMotor motor;

        void Awake()
        {
            ragdoll = GetComponent<NetworkRagdoll>();
            crew = GetComponent<NetworkPlayer>();
            motor = GetComponent<PlayerMotor>();
        }

        public bool TryHandleKnockdown(Vector3 impulse)
        {
            // Returning false hands the knockdown back to the caller. This happens off the server,
            // for a missing or dead player, without a motor, or while the swimmer is
            // incapacitated.
            if (!isServer || !crew || crew.IsDead || !motor ||
                GetComponent<PirateersSwimmer>().Incapacitated)
                return false;
            // Only the horizontal part of the impulse is kept, then its length is capped. Example:
            // (3,5,4) becomes (3,0,4), which has length 5 and is scaled down to (1.2,0,1.6).
            var push=Vector3.ClampMagnitude(Vector3.ProjectOnPlane(
                impulse,Vector3.up),2f);
            ShoveObserversRpc(push);
            return true;
        }

        /// <summary>
        /// With bufferLast, the most recent shove is also delivered to observers that join later.
        /// </summary>
        [ObserversRpc(bufferLast:true)]
        void ShoveObserversRpc(Vector3 velocity)
        {
            if (!isOwner || !motor || GetComponent<
                Interaction.InteractionController>().CurrentStation)
                return;
            motor.AddExternalPush(velocity);
        }

        void FixedUpdate()
        {
            var session=PirateersSessionState.Current;
            var water=PirateersWater.Current;
            if (!isServer || !isSpawned || !ragdoll ||
                !ragdoll.IsRagdolled || !water || !session ||
                session.IsTransitioning)
                return;
            foreach(var body in ragdoll.Bodies)
            {
                if (!body || body.isKinematic)
                    continue;
                // The mode is written only when it differs, so ragdoll bodies are switched to
                // continuous collision once.
                if (body.collisionDetectionMode!=
                    CollisionDetectionMode.ContinuousDynamic)
                    body.collisionDetectionMode=
                        CollisionDetectionMode.ContinuousDynamic;
                // The 0.12 offset starts lift while the centre of mass is still up to 0.12 above
                // the water surface.
                float submergence=water.Height(
                    body.worldCenterOfMass)-
                    body.worldCenterOfMass.y+.12f;
                if (submergence<=0) continue;
                // Rising speed reduces the lift, which damps bobbing. Example: submergence 0.5
                // while rising at 1 gives 14 - 6 = 8. The result is kept between 0 and 80.
                float lift=Mathf.Clamp(submergence*28-
                    body.linearVelocity.y*6,0,80);
                var drag=Vector3.ProjectOnPlane(body.linearVelocity,
                    Vector3.up)*1.6f;
                body.AddForce(Vector3.up*lift-drag,
                    ForceMode.Acceleration);
            }
        }
    }
}
