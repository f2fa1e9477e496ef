/*
 * Static navigation geometry helpers, plus a held instrument interaction that cycles a networked
 * setting. The rules compute delivery target points, a receiving-area box test, compass bearings
 * and normalised chart coordinates. The tool lets a player holding an owned compass, map or
 * spyglass advance the synced setting with one instant press. The server applies the change,
 * wrapping through three values for a compass and two for the other kinds.
 */
using System; using Cysharp.Threading.Tasks; using Interaction; using Physical; using PurrNet; using UnityEngine; using UnityEngine.Scripting;
namespace Pirateers {
public static class PirateersNavigationRules {
    public static readonly Vector2[] Detours = { new Vector2(-105,245), new Vector2(110,495), new Vector2(-100,660) };
    /// <summary>
    /// Aboard, the target sits on the centreline ten units short of the destination; otherwise it
    /// is offset to x=8 at the destination. With destination 500, aboard gives (0,0,490) and not
    /// aboard gives (8,0,500).
    /// </summary>
    public static Vector3 DeliveryTarget(float destination, bool aboard) => aboard ? new Vector3(0, 0, destination - 10) : new Vector3(8, 0, destination);
    /// <summary>
    /// Every bound is exclusive: x strictly between 4.5 and 12, z within six units either side of
    /// the destination, and height strictly between 0.4 and 4.
    /// </summary>
    public static bool InReceivingArea(Vector3 point, float destination) => point.x > 4.5f && point.x < 12 && point.z > destination - 6 && point.z < destination + 6 && point.y > .4f && point.y < 4;
    /// <summary>
    /// Atan2 takes x before z, so the angle is measured clockwise from +z. Repeat folds it into
    /// [0,360), so a target straight along +x gives 90 and one along -x gives 270.
    /// </summary>
    public static float Bearing(Vector3 origin, Vector3 target) => Mathf.Repeat(Mathf.Atan2(target.x - origin.x, target.z - origin.z) * Mathf.Rad2Deg, 360);
    /// <summary>
    /// Returns the signed shortest turn from heading to bearing; heading 350 and bearing 10 give
    /// +20, not -340.
    /// </summary>
    public static float RelativeBearing(float heading, float bearing) => Mathf.DeltaAngle(heading, bearing);
    public static Vector2 ChartPosition(Vector3 position, float destination) => ChartPosition(position, new Vector2(200, destination));
    /// <summary>
    /// Each extent is clamped to at least 1 so a zero or tiny extent cannot divide by zero. For
    /// example, position (100,0,250) with extent (200,500) maps to (0.5,0.5).
    /// </summary>
    public static Vector2 ChartPosition(Vector3 position, Vector2 extent) => new Vector2(position.x / Mathf.Max(1, extent.x), position.z / Mathf.Max(1, extent.y));
}
[Preserve] public sealed class PirateersNavigationTool : HeldItemInteraction {
    public SyncVar<int> setting = new SyncVar<int>();
    PirateersItem instrument; protected override void Awake() { base.Awake(); instrument = GetComponent<PirateersItem>(); }
    public override InteractionChannel Channel => InteractionChannel.Main; public override InteractionMode Mode => InteractionMode.Instant; public override int RequiredHands => 1;
    public override string Prompt => instrument && instrument.definition ? instrument.definition.kind == PirateersItemKind.Compass ? "Compass · next target (delivery / treasure / rescue)" : instrument.definition.kind == PirateersItemKind.Map ? "Route map · open / fold" : "Spyglass · raise / lower" : "Use navigation tool";
    protected override bool CanInteractWith(InteractionController player, out string reason) { if (!base.CanInteractWith(player, out reason)) return false; if (!instrument || !instrument.definition || instrument.Unpaid) { reason = "This instrument is not owned."; return false; } return true; }
    /// <summary>
    /// Only the server changes the synced value, and it re-checks ownership first. A compass steps
    /// 0→1→2→0 and the other kinds step 0→1→0.
    /// </summary>
    protected override void OnInteractionCompleted(InteractionController player) { if (!isServer || !CanInteractWith(player, out _)) return; setting.value = (setting.value + 1) % (instrument.definition.kind == PirateersItemKind.Compass ? 3 : 2); }
}
}
