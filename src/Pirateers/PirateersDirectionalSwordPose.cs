/*
 * Supplies the held-sword pose offset for a holder whose directional combat component is active. A
 * clash produces a recoil that fades as clashUntil approaches. Otherwise Stroke times a swing from
 * VisualStart through windup and recovery. Blend interpolates between poses.
 */
using Physical;
using UnityEngine;

namespace Pirateers
{
    /// <summary>Held-pose policy; implements Physical.IHeldMeleePosePolicy to drive directional sword strokes.</summary>
    public sealed class PirateersDirectionalSwordPose : MonoBehaviour, IHeldMeleePosePolicy
    {
        public bool TryGetStroke(Interaction.InteractionController holder, out Pose stroke)
        {
            stroke = Pose.identity;
            // With no holder or no active combat component, no stroke is reported.
            if (!holder || !(holder.GetComponent<PirateersDirectionalCombat>() is { } combat && combat.Active)) return false;
            if (combat.Clashing)
            {
                // t falls from 1 to 0 as the clash ends: .09 s left of a .18 s flash gives t = .5,
                // or half the recoil.
                float t = Mathf.Clamp01((float)(combat.clashUntil.value - PirateersWater.Seconds) / Mathf.Max(.01f, combat.config.clashFlashDuration));
                stroke = new Pose(new Vector3(-.15f, .1f, -.15f) * t, Quaternion.Euler(-25f * t, 0f, 30f * t));
            }
            else if (combat.ShowingStroke) stroke = Stroke(combat.VisualDirection, (float)(PirateersWater.Seconds - combat.VisualStart), combat.Windup, combat.Recovery);
            // Returns true even when neither branch ran, leaving the identity pose.
            return true;
        }

        public static Pose Stroke(PirateersStrikeDirection direction, float age, float windup, float recovery)
        {
            // Ages outside zero to windup plus recovery give the rest pose.
            if (age < 0f || age >= windup + recovery) return Pose.identity;
            float side = direction == PirateersStrikeDirection.Left ? -1f : direction == PirateersStrikeDirection.Right ? 1f : 0f;
            // A Centre strike uses pitch rotations (80 then 90 degrees) and reaches further
            // forward, .48 against .3.
            Pose cocked = new Pose(new Vector3(side * .32f, .12f, -.12f), direction == PirateersStrikeDirection.Centre ? Quaternion.Euler(80f, 0f, 0f) : PirateersEnemySwordMotion.CuttingRotation(direction, 0f));
            Pose cut = new Pose(new Vector3(0f, .04f, direction == PirateersStrikeDirection.Centre ? .48f : .3f), direction == PirateersStrikeDirection.Centre ? Quaternion.Euler(90f, 0f, 0f) : PirateersEnemySwordMotion.CuttingRotation(direction, 1f));
            // w is the fraction of windup: ease into cocked over the first 30%, hold until 75%,
            // then cut. Windup .16 at age .08 gives w = .5, which holds cocked.
            float w = age / Mathf.Max(.01f, windup);
            if (w < .3f) return Blend(Pose.identity, cocked, Mathf.SmoothStep(0f, 1f, w / .3f));
            if (w < .75f) return cocked;
            if (w < 1f)
            {
                float strike = Mathf.SmoothStep(0f, 1f, (w - .75f) / .25f);
                // Side strokes re-evaluate CuttingRotation along the strike instead of slerping
                // its endpoints.
                return new Pose(Vector3.Lerp(cocked.position, cut.position, strike), side == 0f ? Quaternion.Slerp(cocked.rotation, cut.rotation, strike) : PirateersEnemySwordMotion.CuttingRotation(direction, strike));
            }
            // Recovery eases from the cut back to rest over the recovery time.
            return Blend(cut, Pose.identity, Mathf.SmoothStep(0f, 1f, (age - windup) / Mathf.Max(.01f, recovery)));
        }
        private static Pose Blend(Pose a, Pose b, float t) { return new Pose(Vector3.Lerp(a.position, b.position, t), Quaternion.Slerp(a.rotation, b.rotation, t)); }
    }
}
