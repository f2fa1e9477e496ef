/*
 * Simulates a cannonball on the server and mirrors it on clients. On spawn the server gives the
 * Rigidbody its launch velocity with gravity and no damping, and tells physics to ignore the
 * firing ship's colliders and those of whatever sits in its equipment sockets. Each fixed tick the
 * server sweeps a sphere from the last recorded position to the current one, then tests the water
 * surface, then checks an 8-second lifetime. The `position` SyncVar serves both as that last-tick
 * start point and as the target clients smooth towards. Clients keep the body kinematic with its
 * collider off, so any hit, splash or expiry is decided by the server.
 */
using Physical;
using PurrNet;
using UnityEngine;

namespace Pirateers
{
public sealed class PirateersCannonball : NetworkBehaviour
{
    public bool crewFired;
    public Vector3 launchVelocity;
    public PirateersShip sourceVessel;
    public SyncVar<Vector3> position = new SyncVar<Vector3>();
    private Rigidbody body;
    private double expires;
    private bool resolved;
    private bool initialized;
    /// <summary>
    /// Fallback sweep radius, kept only when the object has no SphereCollider.
    /// </summary>
    private float sweepRadius = 0.08f;
    private readonly RaycastHit[] sweepHits = new RaycastHit[48]; // pre-allocated: no heap allocation in the per-tick sweep

    private void Awake()
    {
        body = GetComponent<Rigidbody>();
        if (TryGetComponent<SphereCollider>(out SphereCollider collider))
        {
            // Only the x scale is used, e.g. a radius of 0.5 at scale 0.2 gives a 0.1 sweep
            // radius.
            sweepRadius = collider.radius * Mathf.Abs(transform.lossyScale.x);
        }
    }

    protected override void OnSpawned()
    {
        resolved = false;
        if (base.isServer)
        {
            body.isKinematic = false;
            body.useGravity = true;
            body.linearDamping = 0f; // vacuum
            body.linearVelocity = launchVelocity;
            // Seeds the sweep start point, so the first tick sweeps from the spawn point rather
            // than from the origin.
            position.value = transform.position;
            // The lifetime is measured on the `PirateersWater.Seconds` clock, not Unity time.
            expires = PirateersWater.Seconds + 8;
            Debug.Log($"PIRATEERS BALL spawn={body.position} velocity={body.linearVelocity}");
            if (sourceVessel)
            {
                Collider own = GetComponent<Collider>();
                foreach (Collider collider in sourceVessel.GetComponentsInChildren<Collider>())
                {
                    if (collider)
                    {
                        Physics.IgnoreCollision(own, collider);
                    }
                }

                PirateersEquipmentRig rig = sourceVessel.GetComponent<PirateersEquipmentRig>();
                if (rig != null && rig.sockets != null)
                {
                    foreach (PirateersEquipmentSocket mounted in rig.sockets)
                    {
                        if (!mounted.socket || !mounted.socket.Occupant)
                        {
                            continue;
                        }
                        foreach (Collider occupantCollider in mounted.socket.Occupant.GetComponentsInChildren<Collider>())
                        {
                            if (occupantCollider)
                            {
                                Physics.IgnoreCollision(own, occupantCollider);
                            }
                        }
                    }
                }
            }
        }
        else
        {
            // Clients only interpolate towards the replicated position and never resolve hits
            // themselves.
            body.isKinematic = true;
            GetComponent<Collider>().enabled = false;
        }
        initialized = true;
    }

    protected override void OnDespawned()
    {
        initialized = false;
        base.OnDespawned();
    }

    private void FixedUpdate()
    {
        // `initialized` blocks ticks that arrive before `OnSpawned` has set up the body, or after
        // `OnDespawned` has cleared it.
        if (!base.isSpawned || !initialized)
        {
            return;
        }
        if (base.isServer)
        {
            PirateersSessionState state = PirateersSessionState.Current;
            if (state != null && state.IsTransitioning)
            {
                // The ball is marked resolved so that a collision callback in the same step cannot
                // damage anything during a session transition.
                resolved = true;
                Despawn();
                return;
            }

            PirateersWater water = PirateersWater.Current;

            // SWEPT collision: a sphere cast from last position to this tick catches any
            // collider along the flight path, whatever the frame rate is doing.
            if (!resolved && PirateersBallistics.Sweep(position.value, body.position, sweepRadius, sweepHits, transform, sourceVessel != null ? sourceVessel.transform : null, out RaycastHit hit))
            {
                Resolve(hit.collider, hit.point);
                return;
            }

            // The water test runs after the sweep, so a solid hit along the path wins over a
            // splash in the same tick.
            if (!resolved && water && body.position.y <= water.Height(body.position))
            {
                resolved = true;
                Debug.Log($"PIRATEERS BALL water={body.position}");
                // Refine the water crossing to crest level by bisection between the
                // last airborne position and the submerged one (5 evaluations).
                Vector3 a = position.value;
                Vector3 b = body.position;
                // Each pass halves the segment while `b` stays on the submerged side; after 5
                // passes the error is 1/32 of the tick's travel, e.g. 0.64 m of travel narrows to
                // 0.02 m.
                for (int i = 0; i < 5; i++)
                {
                    Vector3 mid = (a + b) * 0.5f;
                    if (mid.y > water.Height(mid)) a = mid; else b = mid;
                }
                WaterImpactObserversRpc(b);
                Despawn();
                return;
            }
            // Stored only once every check has passed, so the next tick sweeps from here. The same
            // write also replicates the position to clients.
            position.value = body.position;
            if (PirateersWater.Seconds >= expires)
            {
                Debug.Log($"PIRATEERS BALL expired={body.position} seconds={PirateersWater.Seconds:0.000} deadline={expires:0.000}");
                Despawn();
            }
        }
        else
        {
            // Frame-rate-independent exponential smoothing. With a fixed step of 0.02 s the factor
            // is 1 − e^−0.5 ≈ 0.39, so each tick closes about 39% of the remaining gap.
            body.MovePosition(Vector3.Lerp(body.position, position.value, 1 - Mathf.Exp(-25 * Time.fixedDeltaTime)));
        }
    }

    /// <summary>
    /// `runLocally` lets the server's own instance play the splash as well.
    /// </summary>
    [ObserversRpc(runLocally: true)]
    private void WaterImpactObserversRpc(Vector3 point)
    {
        PirateersWater water = PirateersWater.Current;
        PirateersSeaEffects effects = water ? water.GetComponent<PirateersSeaEffects>() : null;
        if (effects)
        {
            effects.Splash(point, 1.8f, true);
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (!base.isServer || !base.isSpawned || !initialized || resolved)
        {
            return;
        }

        // Only the first contact point is used as the impact point.
        Resolve(collision.collider, collision.GetContact(0).point);
    }

    private void Resolve(Collider target, Vector3 point)
    {
        // The sweep and `OnCollisionEnter` can both fire in one step. This guard makes sure damage
        // is applied once.
        if (resolved)
        {
            return;
        }
        resolved = true;
        NetworkHealth health = target.GetComponentInParent<NetworkHealth>();
        Debug.Log($"PIRATEERS BALL collision={target.name} point={transform.position}");
        if (health)
        {
            // Balls fired by the crew skip player targets but still damage other health owners.
            // Other balls damage every health owner.
            if (!crewFired || !NetworkHealth.IsPlayerTarget(health.transform))
            {
                health.ServerApplyDamage(new DamageHit(90, point, body.linearVelocity.normalized, DismembermentRegion.Torso));
            }
        }

        // Each lookup is independent, so one collider can damage health, hull, cargo and loot
        // together if its parents carry several of these components.
        PirateersHull hull = target.GetComponentInParent<PirateersHull>();
        if (hull)
        {
            hull.Damage(point, 60);
        }

        PirateersCargo cargo = target.GetComponentInParent<PirateersCargo>();
        if (cargo)
        {
            cargo.Damage(90, false);
        }

        PirateersLoot loot = target.GetComponentInParent<PirateersLoot>();
        if (loot)
        {
            loot.Damage(90);
        }

        ImpactObserversRpc(point);
        Despawn();
    }

    [ObserversRpc(runLocally: true)]
    private void ImpactObserversRpc(Vector3 point)
    {
        PirateersProjectileEffects.Impact(point, Vector3.up, false);
    }
}
}
