using UnityEngine;

namespace Physical
{
    public class PhysicalItemDefinition : ScriptableObject
    {
        public CarryMode CarryMode => CarryMode.Light;
        public string DisplayName => null;
        public bool CanThrow => false;
        public float DropTapDuration => 0;
        public float FullChargeDuration => 0;
        public float MovementMultiplier => 1;
        public float GetThrowCharge(float seconds) => 0;
    }
}
