using UnityEngine;

namespace Physical
{
    /// <summary>
    /// How an item is carried and thrown. A release shorter than the tap time drops it; a longer
    /// one throws it, harder the longer it was held, up to the full charge time.
    /// </summary>
    [CreateAssetMenu(menuName = "Physical/Item Definition")]
    public class PhysicalItemDefinition : ScriptableObject
    {
        public CarryMode carryMode;
        public string displayName;
        public bool canThrow = true;
        [Min(0)] public float dropTapDuration = .2f;
        [Min(0)] public float fullChargeDuration = 1.2f;
        [Min(0)] public float minimumThrowSpeed = 4f, maximumThrowSpeed = 12f;
        [Tooltip("How fast the carrier may move while holding it.")]
        [Range(0, 1)] public float movementMultiplier = 1f;

        public CarryMode CarryMode => carryMode;
        public string DisplayName => displayName;
        public bool CanThrow => canThrow;
        public float DropTapDuration => dropTapDuration;
        public float FullChargeDuration => fullChargeDuration;
        public float MovementMultiplier => movementMultiplier;

        /// <summary>0 up to the tap time, then rising to 1 at the full charge time.</summary>
        public float GetThrowCharge(float seconds) =>
            Mathf.Clamp01((seconds - dropTapDuration) / Mathf.Max(.01f, fullChargeDuration - dropTapDuration));

        /// <summary>Launch speed for a release held that long.</summary>
        internal float ThrowSpeed(float seconds) => Mathf.Lerp(minimumThrowSpeed, maximumThrowSpeed, GetThrowCharge(seconds));
    }
}
