using UnityEngine;

namespace Pirateers
{
    public sealed class PirateersHarpoonReel : PirateersHandControl
    {
        public Transform leftHand, rightHand;
        public override string ControlHint => "";
        protected override void Operate(Player.PlayerMotor motor) { }
    }
}
