/*
 * A two-handed station that one player occupies at a time. When an interaction completes, the
 * server records the occupant and where they stood. Each frame the server removes an occupant who
 * is no longer allowed to use it. On the occupant's own client, the same frame either passes input
 * to the subclass's Operate or asks the server to release the station. PirateersHandInput supplies
 * the mouse, keyboard and gamepad actions, including the release key.
 */
using PurrNet;
using PurrNet.Modules;
using UnityEngine;
using UnityEngine.InputSystem;
namespace Pirateers {
[UnityEngine.Scripting.Preserve] public abstract class PirateersHandControl : PirateersMountedStation, Player.IStationPrimaryInput, Player.IStationControlInput {
 /// <summary>
 /// Both values are stored in the station's local space, so the seat anchor moves with the station
 /// when the ship moves.
 /// </summary>
 protected SyncVar<Vector3> standPoint = new(); protected SyncVar<float> standYaw = new();
 // The operator's stand point becomes the seat anchor, so the player stands at the control.
 public PirateersShip ship; public override Transform SeatAnchor { get { if (seatAnchor) { seatAnchor.localPosition=standPoint.value; seatAnchor.localRotation=Quaternion.Euler(0,standYaw.value,0);} return base.SeatAnchor; } } public override Transform CameraAnchor => null; public override Interaction.InteractionChannel Channel => Interaction.InteractionChannel.Main; public override int RequiredHands => 2; public override bool IsActionable => !IsOccupied && Available; public abstract string ControlHint { get; } protected virtual bool Available => true; protected virtual bool HasGameplayContext => PirateersSessionState.Current && !PirateersSessionState.Current.IsTransitioning;
 // Claim the linked ship's helm while manned.
 protected virtual bool ClaimsVesselControl => true;
 public virtual bool ReservesSecondary => true;
 protected virtual bool UsesReleaseKey => true;
 public virtual Vector2 FilterLook(Vector2 input) => input;
 /// <summary>
 /// Scans live players for one whose owner matches Occupant, and returns null when the station is
 /// empty or that player is gone.
 /// </summary>
 protected Interaction.InteractionController Controller { get { foreach (var p in Player.NetworkPlayer.LivePlayers) if (p && p.owner == Occupant) return p.GetComponent<Interaction.InteractionController>(); return null; } }
 protected bool Allowed(Interaction.InteractionController controller) {
 if (!controller || !controller.HandsFree || controller.DraggedItem) return false;
 // The `is not { … }` pattern also fails when the component is missing, so a player without a
 // NetworkPlayer or PirateersSwimmer is refused.
 if (controller.GetComponent<Player.NetworkPlayer>() is not { IsDead: false }) return false;
 if (controller.GetComponent<PirateersSwimmer>() is not { Incapacitated: false }) return false;
 return HasGameplayContext;
 }
 /// <summary>
 /// Checks run in priority order, and an empty reason means use is permitted, which the Length==0
 /// test returns. For example, an occupied station reports "In use." even to a player whose hands
 /// are full.
 /// </summary>
 protected override bool CanInteractWith(Interaction.InteractionController player, out string reason) => (reason= IsOccupied ? "In use." : !Available || !HasGameplayContext ? "Not available."
 : !player || !player.HandsFree || player.DraggedItem ? "Free your hands first." : !Allowed(player) ? "Cannot use this right now."
 : string.Empty).Length==0;
 protected override void OnInteractionCompleted(Interaction.InteractionController player) {
 // Repeats the checks on the server because the state may have changed while the interaction was
 // running.
 if (!isServer || IsOccupied || !Available || !Allowed(player)) return;
 standPoint.value=transform.InverseTransformPoint(player.transform.position);
 // Gives the player's yaw relative to the station: a station at 90 degrees and a player at 120
 // degrees store 30.
 standYaw.value=(Quaternion.Inverse(transform.rotation)*player.transform.rotation).eulerAngles.y; occupant.value=player.OwnerId; player.ServerSetStation(this);
 Claimed(); if (ClaimsVesselControl && this is not PirateersLookoutLadder && ship && ship.TryGetComponent<PirateersEnemyShip>(out var enemyShip)) enemyShip.ClaimHelm(); }
 protected virtual void Claimed() { }
 /// <summary>
 /// Exit requests are ignored unless they come from the current occupant.
 /// </summary>
 internal override void ServerExit(Interaction.InteractionController player) { if (!isServer || !player || occupant.value != player.OwnerId) return;
 occupant.value=null; player.ServerSetStation(null); Released(); }
 protected virtual void Released() { }
 protected virtual void Update() { if (!isSpawned) return; var controller=Controller; if (isServer&&IsOccupied&&!Allowed(controller)) {
 // If the occupant's controller no longer exists, occupancy is cleared directly, because
 // ServerExit needs a player.
 if (controller) ServerExit(controller); else { occupant.value=null; Released(); } } if (!controller||!controller.IsLocallyControlled) return; var motor=controller.GetComponent<Player.PlayerMotor>();
 // Operate runs only while motor input is active, no menu is open and release was not pressed.
 // Otherwise the occupant's client asks the server to release the station.
 if (motor&&motor.InputActive&&!Debugging.PauseMenuView.IsOpen&&!Settings.OptionsView.Active&&!(UsesReleaseKey&&motor.GetComponent<PirateersHandInput>() is { ReleasePressed: true })) Operate(motor); else ReleaseServerRpc(); }
 // Only the occupant may release the station.
 [ServerRpc(requireOwnership: false)] public void ReleaseServerRpc(RPCInfo info = default) { var controller=Controller;
 if (controller&&info.sender==Occupant) ServerExit(controller); }
 /// <summary>
 /// Subclass RPCs call this so that only the current occupant, still meeting Allowed, can drive the
 /// station on the server.
 /// </summary>
 protected bool Authorized(RPCInfo info) => isServer && info.sender==Occupant && Allowed(Controller);
 /// <summary>
 /// Frees the occupant before despawn so the player is not left attached to a removed station.
 /// </summary>
 protected override void OnDespawned() { if (isServer&&Controller) ServerExit(Controller); base.OnDespawned(); }
 protected abstract void Operate(Player.PlayerMotor motor); }
public sealed class PirateersHandInput : MonoBehaviour
{ readonly InputAction[] clicks=new InputAction[2]; InputAction tie, release, drop; int consumedClickFrame=-1;
 /// <summary>
 /// True only during the frame in which ConsumeClicks was called, so one reader can hide that
 /// frame's clicks from the others.
 /// </summary>
 public bool ClicksConsumed=>consumedClickFrame==Time.frameCount;
 public void ConsumeClicks()=>consumedClickFrame=Time.frameCount;
 public InputAction Click(int hand)=>clicks[hand]; public InputAction Drop=>drop; public bool TieHeld=>tie!=null&&tie.IsPressed();
 public bool ReleasePressed=>release!=null&&release.WasPressedThisFrame();
 /// <summary>
 /// Index 0 is the left hand and index 1 is the right hand, each with a mouse button and a gamepad
 /// trigger.
 /// </summary>
 void Awake() { for (int i=0;i<2;i++) { clicks[i]=new(i==0?"PirateersLeftHand":"PirateersRightHand",InputActionType.Button,binding:i==0?"<Mouse>/leftButton":"<Mouse>/rightButton"); clicks[i].AddBinding(i==0?"<Gamepad>/leftTrigger":"<Gamepad>/rightTrigger"); }
  drop=new("PirateersDrop",InputActionType.Button,binding:"<Keyboard>/g"); drop.AddBinding("<Keyboard>/q"); drop.AddBinding("<Gamepad>/dpad/down"); tie=new("PirateersTie",InputActionType.Button,binding:"<Keyboard>/f"); tie.AddBinding("<Gamepad>/buttonNorth"); release=new("PirateersReleaseGrip",InputActionType.Button,binding:"<Keyboard>/x"); release.AddBinding("<Gamepad>/buttonEast"); }
 /// <summary>
 /// These actions are created in code rather than from an asset, so they are enabled, disabled and
 /// disposed here.
 /// </summary>
 void OnEnable() { tie?.Enable(); release?.Enable(); drop?.Enable(); foreach (var c in clicks) c?.Enable(); } void OnDisable() { tie?.Disable(); release?.Disable(); drop?.Disable(); foreach (var c in clicks) c?.Disable(); } void OnDestroy() { tie?.Dispose(); release?.Dispose(); drop?.Dispose(); foreach (var c in clicks) c?.Dispose(); } }
}
