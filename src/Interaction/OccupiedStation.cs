using PurrNet;
using UnityEngine;

namespace Interaction
{
    /// <summary>
    /// A place one player occupies: completing the interaction seats them at the seat anchor,
    /// their view moves to the camera anchor, and they stay until they leave.
    /// </summary>
    public class OccupiedStation : NetworkInteraction
    {
        public Transform seatAnchor;
        public Transform cameraAnchor;
        public SyncVar<PlayerID?> occupant = new();

        public PlayerID? Occupant => occupant.value;
        public bool IsOccupied => occupant.value.HasValue;
        /// <summary>Shown as what the player leaves, e.g. "Leave the wheel".</summary>
        public virtual string LeaveNoun => "station";
        public virtual Transform SeatAnchor => seatAnchor ? seatAnchor : transform;
        public virtual Transform CameraAnchor => cameraAnchor;
        public override bool IsActionable => base.IsActionable && !IsOccupied;

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            reason = IsOccupied ? "In use." : player.CurrentStation ? "Leave your station first." : string.Empty;
            return reason.Length == 0;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            if (!isServer || IsOccupied || !player) return;
            occupant.value = player.OwnerId;
            player.ServerSetStation(this);
        }

        internal virtual void ServerExit(InteractionController player)
        {
            if (!isServer || !player || occupant.value != player.OwnerId) return;
            occupant.value = null;
            player.ServerSetStation(null);
        }
    }
}
