/*
 * Runs a climbable ladder as a hand control, with the server owning the synced climbed height. The
 * local climber sends its stick axis at most every 0.05 s. The server turns recent input into 2
 * units per second of movement, clamped to 0..height. The local climber predicts localHeight,
 * eases it toward the synced value and snaps it when they drift more than 0.5 apart. Other clients
 * pose the seat from the synced height.
 */
namespace Pirateers
{
    using Interaction;
    using Player;
    using PurrNet;
    using UnityEngine;
    using UnityEngine.Scripting;

    [Preserve]
    public sealed class PirateersLookoutLadder : PirateersHandControl
    {
        public float height = 7f;
        public string ladderName = "mast ladder";
        [Min(.8f)] public float bodyStandOff = 1.35f;
        public float landingStandOff = 0.35f;
        [Min(0f)] public float landingSideStep = .95f;
        [Tooltip("Optional compact collision radius while climbing a narrow native hatch; zero keeps the normal body.")]
        [Min(0f)] public float passageBodyRadius;
        [Min(0f)] public float passageStandOff;
        public SyncVar<float> climbed = new(0);
        private float direction, localHeight, nextSend;
        private double lastInput;

        public override string LeaveNoun => ladderName;

        public override bool AcceptsTriggerHits => true;
        protected override bool HasGameplayContext => PirateersIslandEncounter.Current || base.HasGameplayContext;
        public override string Prompt => "Climb " + ladderName + " · free hands";
        public override string ControlHint => "W/S / left stick: climb · Space / A: jump off · RMB or X / B: leave";

        protected override void Claimed()
        {
            // The claim starts at the stand point's height, kept inside the ladder's range.
            climbed.value = Mathf.Clamp(standPoint.value.y, 0f, height);
            direction = 0f;
            lastInput = PirateersWater.Seconds;
        }

        public override Transform SeatAnchor
        {
            get
            {
                if (!seatAnchor) return transform;
                InteractionController player = Controller;
                // The locally controlled climber uses its predicted height; others follow the synced value.
                float seatHeight = player && player.IsLocallyControlled ? localHeight : climbed.value;
                float y = player ? transform.InverseTransformPoint(player.transform.position).y : seatHeight;
                // The seat position is rebuilt on every read, so callers always get the current
                // height.
                seatAnchor.localPosition = ClimbPose(seatHeight, y); seatAnchor.localRotation = Quaternion.Euler(0, 180, 0);
                return seatAnchor;
            }
        }

        public Vector3 ClimbPose(float y, float bodyY = float.PositiveInfinity)
        {
            // Only the final top-deck step bends around the rail. The body's measured
            // height, not the seat's visual target, decides when that bend is safe.
            float clear = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(height - .25f, height - .05f, Mathf.Min(y, bodyY + .03f)));
            // A positive passageStandOff eases the stand-off toward it between height-4 and
            // height-3, which is 3 to 4 for a 7 m ladder.
            float z = passageStandOff > 0 ? Mathf.Lerp(bodyStandOff, passageStandOff, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(height - 4, height - 3, y))) : bodyStandOff;
            return new(landingSideStep * clear, y, Mathf.Lerp(z, landingStandOff, clear));
        }

        protected override void Operate(PlayerMotor motor)
        {
            if (Mathf.Abs(localHeight - climbed.value) > .5f) localHeight = climbed.value;

            float axis = motor.GetAction("Move").ReadValue<Vector2>().y;
            // Forward climbs; Space detaches over the edge. Jump alone never seizes a hand.
            PirateersHandInput hands = motor.GetComponent<PirateersHandInput>();
            bool leave = hands && !hands.ClicksConsumed && hands.Click(1).WasPressedThisFrame();
            // Consuming the click stops another hand control from reading the same press this
            // frame.
            if (leave) hands.ConsumeClicks();
            bool jump = motor.GetAction("Jump").WasPressedThisFrame();
            if (jump || leave) { DetachServerRpc(jump); return; }
            // Axis updates are limited to about 20 per second, and the server treats input older
            // than 0.2 s as released.
            if (Time.unscaledTime >= nextSend) { ClimbServerRpc(axis); nextSend = Time.unscaledTime + .05f; }
            // A rung-length deceleration is common to both directions; raw speed caused an overshoot loop.
            localHeight = Mathf.MoveTowards(localHeight, climbed.value, Time.deltaTime * HoldDurationMultiplier);
            // Local prediction uses the same 2 units per second as the server, so the two stay
            // close while input is held.
            localHeight = Mathf.Clamp(localHeight + axis * 2f * Time.deltaTime, 0f, height);
            // Exit only after the reconciled seat reaches an endpoint. A remembered
            // non-zero height after settling would otherwise need two reverse inputs.
            if (((localHeight >= height - .02f && axis > 0) || (localHeight <= .02f && axis < 0)) &&
                Mathf.Abs(localHeight - climbed.value) < .15f &&
                (motor.transform.position - SeatAnchor.position).sqrMagnitude < .015f)
                DetachServerRpc(false);
        }

        [ServerRpc]
        private void ClimbServerRpc(float axis, RPCInfo info = default)
        {
            // Non-finite axis values are dropped before clamping, so NaN cannot reach the synced
            // height.
            if (!Authorized(info) || !float.IsFinite(axis)) return;
            direction = Mathf.Clamp(axis, -1, 1);
            lastInput = PirateersWater.Seconds;
        }

        [ServerRpc]
        private void DetachServerRpc(bool jump, RPCInfo info = default)
        {
            if (!Authorized(info)) return;
            InteractionController player = Controller; ServerExit(player);
            // The jump is sent only to the climber's owner, whose local motor queues a push along
            // the ladder's forward axis.
            if (jump && player.OwnerId.HasValue) JumpTargetRpc(player.OwnerId.Value, player);
        }

        [TargetRpc]
        private void JumpTargetRpc(PlayerID owner, InteractionController player)
        {
            if (!player || !player.IsLocallyControlled || !player.TryGetComponent(out PlayerMotor motor)) return;
            motor.QueueDismountJump(transform.forward * 2);
        }

        protected override void Update()
        {
            if (!IsOccupied) localHeight = climbed.value;
            base.Update();
            // If ClimbServerRpc stops arriving, the height stops changing after 0.2 s instead of
            // carrying on in the last direction.
            if (isServer && IsOccupied && PirateersWater.Seconds - lastInput < .2)
                climbed.value = Mathf.Clamp(climbed.value + direction * 2 * Time.deltaTime, 0f, height);
        }
        /// <summary>
        /// Clearing direction on release keeps the next claim from moving before new input arrives.
        /// </summary>
        protected override void Released() => direction = 0;
    }
}
