/*
 * Lets a player work one of two opposite capstan handles. While the player holds the main button,
 * the owning client sends its flattened move input to the server at most every 0.05 s. The server
 * keeps the component of that input along the handle's tangent as `work`, a value from −1 to 1.
 * `Work` reports this value only while the handle is occupied, input is recent, and the player
 * stands within 0.45 m of the seat anchor. The seat anchor itself is moved around the capstan on
 * every read. `CheckTimeout` releases an occupant whose input has gone stale, and is meant to be
 * called each tick.
 */
using Interaction;
using Player;
using PurrNet;
using UnityEngine;

namespace Pirateers
{
public sealed class PirateersCapstanHandle : PirateersHandControl
{
    public PirateersAnchorRope capstan;
    public int index;
    private float work;
    /// <summary>
    /// Starting at −10 makes input count as stale until the handle is claimed.
    /// </summary>
    private double lastInput = -10;
    private float nextSend;

    public float Work
    {
        get
        {
            // `Work` is zero when there is no occupant, no capstan or config, or no input within
            // `inputTimeout` seconds.
            if (!IsOccupied || !capstan || !capstan.config || PirateersWater.Seconds - lastInput > capstan.config.inputTimeout)
            {
                return 0f;
            }
            InteractionController user = Controller;
            return user && Vector3.Distance(user.transform.position, SeatAnchor.position) < 0.45f ? work : 0f;
        }
    }

    public override string LeaveNoun => "anchor capstan handle";
    public override string Prompt => "Hold LMB · follow arrows to raise / reverse to lower";
    public override string ControlHint => "Hold LMB · WASD: follow arrows to raise / reverse to lower · release LMB: let go (anchor runs out until locked)";
    protected override bool Available => capstan && capstan.load.value && !capstan.Stowed;
    protected override bool HasGameplayContext => PirateersIslandEncounter.Current || base.HasGameplayContext;
    protected override bool ClaimsVesselControl => false;
    public override bool AcceptsTriggerHits => true;
    public override Transform SeatAnchor
    {
        get
        {
            if (!seatAnchor || !capstan || !capstan.config)
            {
                return base.SeatAnchor;
            }
            // Adding `index` × 180 puts handle 1 opposite handle 0, and both follow the capstan's
            // rotation.
            float angle = capstan.rotation.value + index * 180;
            Vector3 outward = Quaternion.Euler(0, angle, 0) * Vector3.right;
            Vector3 circumferential = Vector3.Cross(Vector3.up, outward);
            // The seat sits on the orbit radius, pulled back along the tangent by
            // `handleStandBack` so the player stands behind the bar.
            Vector3 position = outward * capstan.config.orbitRadius - circumferential * capstan.config.handleStandBack;
            float[] heights = capstan.walkwayHeights;
            if (heights != null && heights.Length > 1)
            {
                // The heights are spaced evenly around the circle and wrap at the end. For
                // example, with 4 heights an angle of 135° gives f = 1.5, which is halfway between
                // heights[1] and heights[2].
                float f = Mathf.Repeat(angle, 360) / 360 * heights.Length;
                int i = Mathf.FloorToInt(f);
                position.y = Mathf.Lerp(heights[i], heights[(i + 1) % heights.Length], f - i);
            }
            seatAnchor.position = capstan.transform.TransformPoint(position);
            seatAnchor.rotation = capstan.transform.rotation * Quaternion.LookRotation(circumferential, Vector3.up);
            return seatAnchor;
        }
    }

    protected override void Claimed()
    {
        // Refreshing `lastInput` stops the timeout from firing the instant the handle is claimed.
        lastInput = PirateersWater.Seconds;
        work = 0;
    }

    protected override void Released()
    {
        work = 0;
        lastInput = -10;
    }

    protected override void Operate(PlayerMotor motor)
    {
        // Letting go of the main button, or the capstan losing its load, asks the server to
        // release the handle.
        if (!motor.GetAction("MainInteract").IsPressed() || !capstan || !capstan.load.value)
        {
            ReleaseHandleServerRpc();
            return;
        }
        if (Time.unscaledTime < nextSend)
        {
            return;
        }
        // This throttle limits push messages to about 20 per second.
        nextSend = Time.unscaledTime + 0.05f;
        Vector2 movement = motor.GetAction("Move").ReadValue<Vector2>();
        // Flattening onto the horizontal plane means the look pitch does not change the push.
        Vector3 wish = Vector3.ProjectOnPlane(motor.transform.forward * movement.y + motor.transform.right * movement.x, Vector3.up);
        PushServerRpc(wish);
    }

    [ServerRpc(requireOwnership = false)]
    private void PushServerRpc(Vector3 wish, RPCInfo info = default(RPCInfo))
    {
        // Non-finite vectors are dropped so that NaN cannot reach `work`.
        if (!Authorized(info) || !capstan || !capstan.load.value || !float.IsFinite(wish.x) || !float.IsFinite(wish.y) || !float.IsFinite(wish.z))
        {
            return;
        }
        Vector3 outward = Quaternion.Euler(0, capstan.rotation.value + index * 180, 0) * Vector3.right;
        // The tangent is computed in the capstan's local space and converted to world space, to
        // match the world-space wish vector.
        Vector3 circumferential = capstan.transform.TransformDirection(Vector3.Cross(Vector3.up, outward)).normalized;
        // For example, full input along the tangent gives 1, reversed input gives −1, and input
        // across the tangent gives 0. A stowed capstan always yields 0.
        work = capstan.Stowed ? 0 : Mathf.Clamp(Vector3.Dot(Vector3.ClampMagnitude(wish, 1), circumferential), -1, 1);
        lastInput = PirateersWater.Seconds;
    }

    [ServerRpc(requireOwnership = false)]
    private void ReleaseHandleServerRpc(RPCInfo info = default(RPCInfo))
    {
        if (Authorized(info))
        {
            Finish();
        }
    }

    public void CheckTimeout()
    {
        if (isServer && IsOccupied && capstan && capstan.config && PirateersWater.Seconds - lastInput > capstan.config.inputTimeout)
        {
            Finish();
        }
    }

    public void Finish()
    {
        // Only the server can end an occupancy, and only when someone holds the handle.
        if (isServer && Controller)
        {
            ServerExit(Controller);
        }
    }
}
}
