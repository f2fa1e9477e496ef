using System;
using Physical;
using PurrNet;
using UnityEngine;

namespace Pirateers
{
    /// <summary>Directional combat choices, all durations in seconds.</summary>
    [CreateAssetMenu(menuName = "Pirateers/Directional combat")]
    public sealed class PirateersDirectionalCombatConfig : ScriptableObject
    {
        [Header("Input and network (seconds)")]
        [Min(0f)] public float chordWindow = .06f;
        [Min(0f)] public float inputBuffer = .12f;
        [Min(.01f)] public float parryWindow = .40f;
        [Min(0f)] public float maximumLatencyCompensation = .15f;
        [Header("Player sword")]
        [Min(.01f)] public float playerWindup = .16f;
        [Min(.01f)] public float playerRecovery = .34f;
        [Min(0f)] public float playerDamage = 20f;
        [Min(.1f)] public float reach = 2.5f;
        [Min(0f)] public float bladeRadius = .35f;
        [Range(0f, 180f)] public float facingTolerance = 75f;
        [Header("Skeleton combos")]
        [Min(.5f)] public float enemyStoppingDistance = 1.9f;
        [Header("Island population (directional variant only)")]
        [Range(0f, 1f)] public float enemyCountMultiplier = .5f;
        /// <summary>Keeps at most one enemy per island for solo combat checks.</summary>
        public bool soloEnemyTest = true;
        [Header("Skeleton attack timing")]
        [Min(.01f)] public float enemyTelegraph = .5f;
        [Min(.01f)] public float comboHitSpacing = .6f;
        [Min(.01f)] public float enemyRecovery = .25f;
        [Header("Skeleton combat phases")]
        [UnityEngine.Serialization.FormerlySerializedAs("enemyDefenseDuration"), Min(0f)] public float enemyAttackPause = .6f;
        [Header("Combo preview above the head (seconds)")]
        [Min(.01f)] public float comboPreviewFlash = .3f;
        [Min(0f)] public float comboPreviewGap = .12f;
        [Min(0f)] public float comboPreviewLeadOut = .2f;
        [Header("Head indicators")]
        [Range(.01f, .1f)] public float indicatorScreenHeight = .035f;
        [Min(0f)] public float indicatorHeadOffset = .45f;
        [Min(1f)] public float indicatorVisibleDistance = 35f;
        public Color indicatorIdleColor = new Color(.18f, .16f, .12f, .25f);
        public Color indicatorLitColor = new Color(1f, .8f, .05f, 1f);
        /// <summary>Damage dealt to the player when any skeleton attack is not parried.</summary>
        [Min(0f)] public float enemyDamage = 20f;
        /// <summary>How long a stun lasts.</summary>
        [Min(0f)] public float stunDuration = 2f;
        [Header("Skeleton defense")]
        /// <summary>Chance that a hittable skeleton blocks instead of taking the blow.</summary>
        [Range(0f, 1f)] public float enemyDefenseChance = .5f;
        /// <summary>How long a skeleton holds its cross guard after blocking the attack.</summary>
        [Min(.01f)] public float enemyGuardDuration = .3f;
        /// <summary>Loudness of a deliberately parried sword clash (0 to 1).</summary>
        [Range(0f, 1f)] public float swordClashVolume = .12f;
        [Header("Stun stars")]
        [Min(.01f)] public float stunStarOrbitRadius = .32f;
        public float stunStarOrbitSpeed = 150f;
        [Header("Presentation")]
        public bool showDirectionHalo = true;
        [Min(0f)] public float defenseHaloSideOffset = .45f;
        public float defenseHaloHeight = 1.18f;
        [Min(0f)] public float defenseHaloForwardOffset = .65f;
        public Color parryableColor = new Color(1f, .75f, .05f, .8f), unparryableColor = new Color(1f, .12f, .05f, .8f);
        [Min(.01f)] public float clashFlashDuration = .18f;
        /// <summary>Clip for the player colliding two sword edges after both sides parry.</summary>
        [Header("Sword clash audio")]
        public AudioClip swordClashClip;
        /// <summary>
        /// Never below 0.02 s, so a zero windup and recovery cannot remove the cooldown; with
        /// defaults 0.16 + 0.34 gives 0.5 s.
        /// </summary>
        public float PlayerCooldown => Mathf.Max(.02f, playerWindup + playerRecovery);
        /// <summary>
        /// Combo hits are never closer together than the telegraph plus 0.02 s, so each telegraph
        /// ends before the next begins; defaults give max(0.6, 0.52) = 0.6 s.
        /// </summary>
        public float EnemySpacing => Mathf.Max(comboHitSpacing, enemyTelegraph + .02f);
        /// <summary>Enemy stands at its close fighting distance without pushing it away.</summary>
        public float EnemyStandOff => Mathf.Clamp(enemyStoppingDistance, .5f, Mathf.Max(.5f, reach - .3f));
        /// <summary>
        /// Capped at reach, so a skeleton never attacks from beyond the player's sword reach;
        /// defaults give min(2.5, 2.2) = 2.2.
        /// </summary>
        public float EnemyAttackRange => Mathf.Min(reach, EnemyStandOff + .3f);
        /// <summary>Three flashes with two gaps between them, followed by the lead-out.</summary>
        public float PreviewDuration => 3 * Mathf.Max(.01f, comboPreviewFlash) + 2 * Mathf.Max(0f, comboPreviewGap) + Mathf.Max(0f, comboPreviewLeadOut);
    }

    /// <summary>Pure rules, kept separate from Unity replication and physics.</summary>
    public static class PirateersDirectionalRules
    {
        public static Ray EnemyContactRay(Vector3 attacker, Vector3 target)
        {
            // Cast from about chest height toward a lower point on the target, so the ray slopes
            // slightly down.
            Vector3 start = attacker + Vector3.up * 1.2f;
            return new Ray(start, target + Vector3.up * .8f - start);
        }

        /// <summary>
        /// A stunned skeleton never defends; a roll below the clamped chance blocks, so chance 0
        /// never blocks and chance 1 blocks for any roll below 1.
        /// </summary>
        public static bool EnemyDefends(bool stunned, float chance, float roll) { return !stunned && roll < Mathf.Clamp01(chance); }
        public static int EnemyCount(int baseline, float multiplier, bool solo)
        {
            // Solo mode yields 0 or 1; otherwise the count rounds up, so baseline 3 at 0.5 gives
            // 2, and a negative baseline gives 0.
            return solo ? Mathf.Min(1, Mathf.Max(0, baseline)) : Mathf.CeilToInt(Mathf.Max(0, baseline) * Mathf.Clamp01(multiplier));
        }
        /// <summary>
        /// The window is full width, centred on contact, so 0.4 s accepts times up to 0.2 s apart;
        /// the tiny epsilon keeps exact edge values inside despite rounding.
        /// </summary>
        public static bool TimingMatches(double a, double b, float fullWindow) { return Math.Abs(a - b) <= Mathf.Max(0f, fullWindow) * .5f + .000001d; }
        public static bool CanParry(PirateersStrikeDirection a, PirateersStrikeDirection b, double contactA, double contactB, float window, Vector3 positionA, Vector3 forwardA, Vector3 positionB, Vector3 forwardB, float reach, float tolerance)
        {
            Vector3 bDir = Vector3.ProjectOnPlane(positionB - positionA, Vector3.up);
            // Coincident positions return false before any angle is measured against a zero-length
            // direction.
            if (bDir.sqrMagnitude < .0001f || (positionB - positionA).sqrMagnitude > reach * reach) return false;
            // Both fighters must pick the same direction, hit in time and face each other within
            // tolerance, measured on the horizontal plane.
            return a == b && TimingMatches(contactA, contactB, window) && Vector3.Angle(Vector3.ProjectOnPlane(forwardA, Vector3.up), bDir) <= tolerance && Vector3.Angle(Vector3.ProjectOnPlane(forwardB, Vector3.up), -bDir) <= tolerance;
        }

        public static PirateersStrikeDirection ComboDirection(int plan, int index)
        {
            // The plan is read as three base-3 digits, hit 0 being the lowest; plan 5 = 12 in base
            // 3 gives hit 0 direction 2 and hit 1 direction 1.
            int weight = index <= 0 ? 1 : index == 1 ? 3 : 9;
            // The clamp to 0..26 keeps every plan within three base-3 digits.
            return (PirateersStrikeDirection)(byte)(Mathf.Clamp(plan, 0, 26) / weight % 3);
        }

        /// <summary>Bits 0 and 2 light the enemy's left and right indicators while preserving direction.</summary>
        public static int PreviewMask(int plan, double age, float flash, float gap)
        {
            // A negative age means the preview has not started, so nothing lights.
            if (age < 0d) return 0;
            flash = Mathf.Max(.01f, flash);
            gap = Mathf.Max(0f, gap);
            // Each slot is one flash plus one gap long; with 0.3 and 0.12, age 0.5 falls in slot 1
            // at offset 0.08, still inside its flash.
            int index = (int)(age / (flash + gap));
            // Past the third hit, or during a gap, nothing lights.
            if (index > 2 || age - index * (flash + gap) >= flash) return 0;
            return DirectionMask(ComboDirection(plan, index));
        }

        public static int DirectionMask(PirateersStrikeDirection direction)
        {
            switch (direction)
            {
                case PirateersStrikeDirection.Right: return 4;
                case PirateersStrikeDirection.Left: return 1;
                // Any other direction lights both bits, 1 | 4.
                default: return 5;
            }
        }
    }

    /// <summary>Distinct per-hit blocking; a combo counts as defended only when all three hits are parried.</summary>
    public sealed class PirateersComboDefense
    {
        private int resolved;
        private int parried;
        private int count = 3;
        /// <summary>
        /// One bit per hit, so 3 hits give 0b111.
        /// </summary>
        private int Mask => (1 << count) - 1;
        public bool Complete => resolved == Mask;
        public void Reset(int hits = 3)
        {
            resolved = parried = 0;
            // Clamped to 1..3 so the mask never exceeds three bits.
            count = Mathf.Clamp(hits, 1, 3);
        }

        /// <summary>Records one distinct hit; returns true when all timings were blocked.</summary>
        public bool Record(int hit, bool defended)
        {
            // Out-of-range or already resolved hits are ignored, so each hit counts once.
            if (hit < 0 || hit >= count || (resolved & (1 << hit)) != 0) return false;
            resolved |= 1 << hit;
            if (defended) parried |= 1 << hit;
            // Only a full three-hit combo can report fully defended, and only when every hit was
            // parried.
            return count == 3 && Complete && parried == Mask;
        }
    }

    /// <summary>Serialized skeleton cycle: cooldown, swing, and its stun share one state.</summary>
    public sealed class PirateersEnemyCombatCycle
    {
        public PirateersEnemyCombatPhase Phase { get; private set; }
        public double EndsAt { get; private set; }
        public void Reset() { Phase = PirateersEnemyCombatPhase.Ready; EndsAt = 0d; }
        /// <summary>
        /// EndsAt is left as it was; only Finish or Stun set a new clock.
        /// </summary>
        public void Attack() { Phase = PirateersEnemyCombatPhase.TripleAttack; }
        public void Finish(double now, float pause) { Phase = PirateersEnemyCombatPhase.Ready; EndsAt = now + Mathf.Max(0f, pause); }
        public void Stun(double now, float duration) { Phase = PirateersEnemyCombatPhase.Stunned; EndsAt = now + Mathf.Max(0f, duration); }
        /// <summary>Leaves a stun as soon as its clock expires; an attack clock never interrupts a swing.</summary>
        public void Tick(double now) { if (Phase == PirateersEnemyCombatPhase.Stunned && now >= EndsAt) Phase = PirateersEnemyCombatPhase.Ready; }
    }
}
