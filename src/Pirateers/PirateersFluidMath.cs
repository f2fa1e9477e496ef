/*
 * Holds the tunable fluid settings as an editor-creatable asset, plus stateless math for tilting,
 * pouring and splashing a bucket. The helpers read no config and share no state, so callers pass
 * every value in. A tankard is modelled as a circular cross-section cut into strips.
 * FilledFraction measures how full it is under a tilted surface, RetainedFraction applies that at
 * the tipping point, and SurfaceCentre inverts it by bisection. SplashAngle and PourAngle map
 * elapsed time to tilt angles, and SplashVelocity gives a throw's launch velocity.
 */
using System;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using Physics = UnityEngine.Physics;

namespace Pirateers
{
    [CreateAssetMenu(menuName = "Pirateers/Fluid config")]
    public sealed class PirateersFluidConfig : ScriptableObject
    {
        [Header("Volumes (litres)")] [Min(.1f)] public float bucketCapacity = 15;
        /// <summary>
        /// With the defaults, 15 L per bucket times 10 buckets gives 150 L.
        /// </summary>
        public float hullCriticalVolume => bucketCapacity * dangerBuckets;
        [Min(1)] public float dangerBuckets = 10;
        [Min(0)] public float leakLitresPerSecond = 4;

        [Header("Flooding and recovery (metres per second)")]
        [Min(.001f)] public float floodSinkSpeed = .08f;
        [Min(.001f)] public float floodRecoverySpeed = .2f;
        [Min(.1f)] public float terminalSinkSpeed = 1.2f;
        [Min(0)] public float rimIngressLitresPerMetreSecond = 40;
        [Min(.1f)] public float submergedRimSeconds = .75f;

        [Header("Simulation")]
        [Range(.02f, .2f)] public float stepSeconds = .1f;
        [Min(0)] public float flowConductivity = .6f;
        [Range(0, 1)] public float accelerationInfluence = .3f;
        [Range(0, 45)] public float maxSloshDegrees = 22;
        [Min(.01f)] public float sloshRecovery = .2f;

        [Header("Bucket")]
        [Range(0, .4f)] public float freeboardFraction = .12f;
        [Min(.1f)] public float spillLitresPerSecond = 24;
        [Min(.1f)] public float pourDuration = 1.8f;
        [Min(.1f)] public float pourTiltSeconds = .6f;
        [Min(.1f)] public float splashDistance = 3f;
        [Min(.1f)] public float splashFlightSeconds = .6f;
        [Min(.05f)] public float splashWindup = .2f;
        [Range(90, 130)] public float pourAngle = 110;
        [Min(.1f)] public float packetLifetime = 6;
        [Min(0)] public float streamSpeed = .8f;
        [Range(.005f, .1f)] public float streamWidth = .035f;
        [Range(.001f, .02f)] public float minVisibleDepth = .004f;
        [Range(1, 30)] public float hullSurfaceVolumeScale = 12;

        [Header("Materials")] public Material waterMaterial, hullWaterMaterial;
    }

    public static class PirateersFluidMath
    {
        /// <summary>Projectile velocity over a declared horizontal range and gravity-relative drop.</summary>
        public static Vector3 SplashVelocity(Vector3 forward, float range, float drop, float seconds)
        {
            // Seconds is floored at 0.1 to avoid dividing by zero, and forward is flattened so
            // only its heading counts.
            seconds = Mathf.Max(.1f, seconds); forward = Vector3.ProjectOnPlane(forward, Vector3.up).normalized;
            // Vertical speed solves vy*t + ½·g·t² = -drop: with gravity -9.81, t = 0.6 and drop 0,
            // vy ≈ 2.94 m/s.
            return forward * Mathf.Max(0, range) / seconds + Vector3.up * (-drop - .5f * Physics.gravity.y * seconds * seconds) / seconds;
        }

        /// <summary>One continuous back-wind then pour-and-return curve, independent of physics timestep so a slow frame can never
        /// snap from one end of the cycle to the other.</summary>
        public static float SplashAngle(float age, float duration, float windup)
        {
            // Outside the cycle the angle is 0, so both ends meet the rest pose without a jump.
            if (age < 0 || age >= duration) return 0;
            if (age < windup) return -25 * Mathf.SmoothStep(0, 1, age / Mathf.Max(.01f, windup));
            // p runs 0 to 1 after the windup: the first 35% swings from -25 to 110 degrees and the
            // rest returns to 0. With duration 1 and windup 0.2, age 0.48 gives p = 0.35, the
            // peak.
            float p = (age - windup) / Mathf.Max(.05f, duration - windup);
            return p < .35f
                ? Mathf.Lerp(-25, 110, Mathf.SmoothStep(0, 1, p / .35f))
                : Mathf.Lerp(110, 0, Mathf.SmoothStep(0, 1, (p - .35f) / .65f));
        }

        /// <summary>Filled fraction of a round tankard cross-section given tilt direction and magnitude.</summary>
        public static float FilledFraction(float centreHeight, float tangent, float radius, float height)
        {
            if (!float.IsFinite(centreHeight) || !float.IsFinite(tangent) || !float.IsFinite(radius) || !float.IsFinite(height)
                || radius <= 0 || height <= 0) return 0;
            float numerator = 0, denominator = 0;
            // Strip centres run from -0.958r to +0.958r, each weighted by its half-chord so middle
            // strips count more.
            for (int i = 0; i < 24; i++)
            {
                float local = radius * (((i + .5f) / 12f) - 1);
                float width = Mathf.Sqrt(Mathf.Max(0, radius * radius - local * local));
                // Surface height falls linearly with the strip's offset and is clamped between
                // floor and rim; with tangent 0 and centreHeight = height/2 the result is 0.5.
                numerator += width * Mathf.Clamp(centreHeight - tangent * local, 0, height);
                denominator += width * height;
            }
            return denominator > 0 ? numerator / denominator : 0;
        }

        public static float RetainedFraction(float degrees, float radius, float height)
        {
            if (!float.IsFinite(degrees) || radius <= 0 || height <= 0) return 0;
            // Negative angles are later clamped to 0, so an upright cup retains everything.
            if (degrees >= 90) return 0;
            float tangent = Mathf.Tan(Mathf.Clamp(degrees, 0, 89.99f) * Mathf.Deg2Rad);
            // Puts the surface at the rim over the -radius edge: at 45 degrees, radius 0.05 and
            // height 0.2, it runs from 0.2 down to 0.1, retaining 0.75.
            return FilledFraction(height - tangent * radius, tangent, radius, height);
        }

        public static float SurfaceCentre(float fraction, float tangent, float radius, float height)
        {
            // Widening by the tilt's rise lets fractions 0 and 1 both be reached, and
            // FilledFraction never falls as the centre rises. So 16 halvings pin the centre to
            // 1/65536 of the bracket.
            float low = -Mathf.Abs(tangent) * radius, high = height + Mathf.Abs(tangent) * radius;
            for (int i = 0; i < 16; i++)
            {
                float mid = (low + high) * .5f;
                if (FilledFraction(mid, tangent, radius, height) < fraction) low = mid; else high = mid;
            }
            return (low + high) * .5f;
        }

        /// <summary>Upper reference angle for the pure pour/return curve.</summary>
        public static float PourAngle(double now, double start, float duration, float tiltSeconds, float degrees)
        {
            // Subtracting in double before narrowing keeps precision when both times are large.
            float age = (float)(now - start);
            if (age < 0 || age > duration) return 0;
            // The smaller of ramp-in and ramp-out forms a plateau: with duration 1.8, tilt 0.6 and
            // 110 degrees, age 0.3 gives 55 and ages 0.6 to 1.2 hold 110.
            return degrees * Mathf.Min(Mathf.SmoothStep(0, 1, age / Mathf.Max(.1f, tiltSeconds)),
                                      Mathf.SmoothStep(0, 1, (duration - age) / Mathf.Max(.1f, tiltSeconds)));
        }
    }

}
