/*
 * A networked ship wheel. The server picks the handle nearest the interaction hit point. While the
 * local controller holds MainInteract, LateUpdate turns view motion into a target angle by
 * measuring how the aim point's direction from the hub rotates about the wheel axis, eases the
 * shown angle toward it and sends it to the server at most every 0.05 s. The server rate-limits
 * and clamps each request before storing the replicated angle and ship steering. Other clients
 * ease toward that angle, and the rudder always follows it.
 */
using System;
using PurrNet;
using Player;
using Interaction;
using UnityEngine;
using UnityEngine.Scripting;

namespace Pirateers
{
    /// <summary>
    /// Ship wheel. Activate it, choose a handle, then look around its hub. Mouse
    /// motion around the boat's vertical shaft is the aim ray's intersection with
    /// that shaft's tangent plane, measured from the shaft to the gripped handle
    /// tip. The server owns the rudder angle and clamps any client's request rate.
    /// </summary>
    [DefaultExecutionOrder(10050)]
    [Preserve]
    public sealed class PirateersWheel : PirateersHandControl
    {
        public
        Transform wheel, rudder;
        public Transform[] handles = Array.Empty<Transform>();
        /// <summary>
        /// Replicated handle index, written only on the server; HandGrip clamps it into the array's
        /// range.
        /// </summary>
        public SyncVar<int> heldHandle = new SyncVar<int>();
        [Min(10f)]
        public float maximumTurnSpeed = 360f;
        [Min(.1f)]
        public float gripBlendSeconds = .3f;

        /// <summary>
        /// Replicated wheel angle in degrees; 270 gives steering 0.5 and a rudder angle of 15
        /// degrees.
        /// </summary>
        public SyncVar<float> angle = new SyncVar<float>();

        /// <summary>
        /// presented is the angle shown locally, targetAngle the angle aim motion pulls toward,
        /// nextSend the unscaled time of the next allowed turn request.
        /// </summary>
        float presented, nextSend, targetAngle;
        Vector3 previousAim;
        bool localGrip, hasAim;
        /// <summary>
        /// Server time of the last accepted turn; starting at -10 lets the first request pass the
        /// 0.045 s gap.
        /// </summary>
        double lastTurn = -10;
        PlayerMotor localMotor;

        /// <summary>The handle currently held, or null when the wheel has no handles.</summary>
        public Transform HandGrip => handles == null || handles.Length == 0
            ? null : handles[Mathf.Clamp(heldHandle.value, 0, handles.Length - 1)];
        public override int RequiredHands => 1;
        public override InteractionMode Mode => InteractionMode.Instant;
        protected override void OnInteractionStarted(
            InteractionController player, Vector3 hitPoint, Rigidbody hitBody)
        {
            base.OnInteractionStarted(player, hitPoint, hitBody);
            if (isServer && wheel) heldHandle.value = NearestHandle(handles, hitPoint);
        }

        /// <summary>The nearest distinct handle to a server-authoritative grip point.</summary>
        public static int NearestHandle(Transform[] handles, Vector3 point)
        {
            // Returns 0 for a null array, an empty one, or one with only destroyed handles; ties
            // keep the earlier index.
            int best = 0; float distance = float.PositiveInfinity;
            if (handles == null) return best;
            for (int i = 0; i < handles.Length; i++)
                if (handles[i])
                {
                    float d = (handles[i].position - point).sqrMagnitude;
                    if (d < distance) { distance = d; best = i; }
                }
            return best;
        }
        /// <summary>The shaft-radius component of an aim ray; no radial component means false.</summary>
        public static bool TryAimRadial(Transform hub, Ray aim, float radius, out Vector3 radial)
        {
            radial = default;
            // The aim ray must hit the plane through the hub, perpendicular to hub.forward, within
            // 4 m.
            if (!hub || !new Plane(hub.forward, hub.position).Raycast(aim, out float distance) || distance > 4f) return false;
            var delta = aim.GetPoint(distance) - hub.position;
            // Rejects points within 2 cm of the hub centre (0.0004 = 0.02²), where direction is
            // unstable, and points beyond the radius.
            if (delta.sqrMagnitude < .0004f || delta.sqrMagnitude > radius * radius) return false;
            // Expressed in the parent's space, which does not turn with the wheel, so consecutive
            // samples are comparable.
            radial = hub.parent ? hub.parent.InverseTransformDirection(delta) : delta;
            return true;
        }

        public override string LeaveNoun => "wheel";
        public override string Prompt => "Hold LMB to grip a wheel handle";
        public override string ControlHint => "Hold LMB - look around the wheel to turn - release to let go";

        protected override void Operate(PlayerMotor motor)
        {
            bool pressed = motor.GetAction("MainInteract").IsPressed();
            if (!pressed)
            {
                localMotor = null;
                // The final presented angle is sent before the exit request so the last motion is
                // not lost to the 0.05 s throttle.
                TurnServerRpc(presented);
                ExitServerRpc();
            }
            else localMotor = motor;
        }
        void SteerFromView()
        {
            var view = NetworkPlayer.LocalViewCamera;
            if (!view || !wheel || !HandGrip) return;
            if (!localGrip)
            {
                // While readying, the client's local angle is still zero before the
                // server has applied its first turn command. Pull from the replicated
                // angle instead of hardware-animating/asserting that zero.
                presented = targetAngle = angle.value;
                nextSend = 0f;
                hasAim = false;
                localGrip = true;
            }

            // Grab radius is twice the hub-to-handle distance, at least 0.1: a handle 0.4 m out
            // gives 0.8 m.
            float grabRadius = Mathf.Max(.1f, Vector3.Distance(HandGrip.position, wheel.position) * 2f);
            if (TryAimRadial(wheel, new Ray(view.transform.position, view.transform.forward), grabRadius, out Vector3 radial))
            {
                var axis = wheel.parent ? wheel.parent.InverseTransformDirection(wheel.forward) : wheel.forward;
                // The first sample after gripping only records previousAim; later samples add the
                // negated signed turn between samples.
                if (hasAim)
                    targetAngle = PirateersMechanismRules.Wheel(
                        targetAngle, -Vector3.SignedAngle(previousAim, radial, axis));
                previousAim = radial; hasAim = true;
            }
            else { hasAim = false; targetAngle = presented; }

            // At 360 degrees/s and 60 fps the shown angle moves at most 6 degrees per frame.
            presented = Mathf.MoveTowards(
                presented, targetAngle, maximumTurnSpeed * Time.deltaTime);
            // Unscaled time keeps the limit at 20 requests per second whatever the time scale.
            if (Time.unscaledTime >= nextSend) { TurnServerRpc(presented); nextSend = Time.unscaledTime + .05f; }
        }

        [ServerRpc]
        void TurnServerRpc(float requestedAngle, RPCInfo info = default)
        {
            // Drops unauthorized callers, NaN or infinite angles, and requests less than 0.045 s
            // after the last accepted one.
            if (!Authorized(info) || !float.IsFinite(requestedAngle) || PirateersWater.Seconds - lastTurn < .045) return;
            // Step is speed times elapsed time clamped to 0.045–0.15 s: 360 × 0.1 allows 36
            // degrees, and a long pause still caps it at 54.
            float maximumStep = maximumTurnSpeed * Mathf.Clamp((float)(PirateersWater.Seconds - lastTurn), .045f, .15f);
            lastTurn = PirateersWater.Seconds;
            angle.value = PirateersMechanismRules.Wheel(angle.value, Mathf.Clamp(requestedAngle - angle.value, -maximumStep, maximumStep));
            ship.Steering = angle.value / 540f;
        }
        [ServerRpc]
        void ExitServerRpc(RPCInfo info = default)
        {
            if (Authorized(info)) ServerExit(Controller);
        }

        protected override void Claimed()
        { presented = angle.value; nextSend = 0f; lastTurn = -10; }
        protected override void Released() { localGrip = hasAim = false; localMotor = null; }

        void LateUpdate()
        {
            var controller = Controller;
            if (controller && controller.IsLocallyControlled && localMotor)
                SteerFromView();
            else
            {
                localGrip = hasAim = false; localMotor = null;
                // Exponential ease: at 60 fps, 1 - exp(-0.3) closes about 26% of the remaining gap
                // each frame.
                presented = Mathf.Lerp(presented, angle.value, 1 - Mathf.Exp(-18f * Time.deltaTime));
            }
            // The wheel shows the local angle; the rudder uses the replicated one, 540 degrees
            // mapping to 30.
            if (wheel) wheel.localRotation = Quaternion.Euler(0, 0, -presented);
            if (rudder) rudder.localRotation = Quaternion.Euler(0, angle.value / 540f * 30f, 0);
        }
        /// <summary>
        /// Server only: centres the wheel angle and zeroes ship steering.
        /// </summary>
        public void ResetForHub() { if (isServer) { angle.value = 0; ship.Steering = 0f; } }
    }
}
