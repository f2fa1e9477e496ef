/*
 * Provides static helpers for ship weapons. These cover a sphere-cast sweep that keeps the nearest
 * hit outside the shooter, an ignored transform and the source weapon, and a ram stroke that must
 * fully extend before retracting. They also include an 8-degree aim check and rope stock counting
 * for fitting and recovering lines.
 */
using UnityEngine;

namespace Pirateers
{
    public static class PirateersBallistics
    {
        public static bool Sweep(Vector3 from, Vector3 to, float radius, RaycastHit[] buffer, Transform self, Transform ignored, out RaycastHit nearest, Transform sourceWeapon = null)
        {
            // Moves shorter than 0.0001 report no hit.
            nearest = default; Vector3 delta = to - from; float length = delta.magnitude; if (length < .0001f) return false;
            int n = Physics.SphereCastNonAlloc(from, radius, delta / length, buffer, length, ~0, QueryTriggerInteraction.Ignore); float best = float.PositiveInfinity;
            for (int i = 0; i < n; i++)
            {
                var h = buffer[i]; if (!h.collider || (self && h.transform.IsChildOf(self)) || (ignored && h.transform.IsChildOf(ignored)) || (sourceWeapon && h.transform.IsChildOf(sourceWeapon))) continue;
                // Keep the nearest hit outside the shooter, the ignored transform and the weapon.
                if (h.distance < best) { best = h.distance; nearest = h; }
            }
            return nearest.collider;
        }
        public static bool Ram(ref bool retracting, ref float depth, float delta)
        {
            // A corrupt client delta must never become visible ram depth.
            if (!float.IsFinite(delta)) return false;
            // Each call moves depth by at most 0.2, so a full stroke out and back takes at least
            // ten calls.
            depth = Mathf.Clamp01(depth + Mathf.Clamp(delta, -.2f, .2f));
            if (!retracting && depth >= .999f) retracting = true;
            // True whenever retracting is set and depth has returned to about zero.
            return retracting && depth <= .001f;
        }
        public static bool Aligned(Vector3 muzzleForward, Vector3 targetDirection) => Vector3.Angle(muzzleForward, targetDirection) < 8f;

        // Fitting takes a rope from stock onto a loaded weapon; recovering returns it.
        public static bool FitLine(bool loaded, bool fitted, ref int ropes)
        {
            // Fitting fails unloaded, already fitted or with no rope in stock; the caller records
            // the fitted state.
            if (!loaded || fitted || ropes <= 0) return false;
            ropes--; return true;
        }
        public static bool RecoverLine(ref bool fitted, ref int ropes)
        {
            if (!fitted) return false;
            fitted = false; ropes++; return true;
        }
    }
}
