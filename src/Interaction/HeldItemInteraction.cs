using Physical;
using UnityEngine;

namespace Interaction
{
    /// <summary>
    /// What a held item does when its holder uses it. It acts only for the player holding the item,
    /// and, when it needs a focused target, on the target that player aimed at.
    /// </summary>
    public class HeldItemInteraction : NetworkInteraction
    {
        [SerializeField] bool requiresFocusedTarget;
        protected PhysicalItem Item { get; private set; }
        /// <summary>The target the server captured for the running use, with the point on it.</summary>
        protected NetworkInteraction FocusedTarget { get; private set; }
        protected Vector3 FocusedPoint { get; private set; }
        public bool RequiresFocusedTarget => requiresFocusedTarget;

        protected virtual void Awake() => Item = GetComponent<PhysicalItem>();

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            bool held = Item ? player.IsActiveSlotItem(Item) : GetComponentInParent<PhysicalItem>() is PhysicalItem parent && player.IsActiveSlotItem(parent);
            reason = held ? string.Empty : "Hold it first.";
            return held;
        }

        public bool CanInteract(InteractionController player, out string reason) => CanInteractAt(player, InteractionPosition, out reason);

        /// <summary>Any other actionable target off this item can be focused.</summary>
        public virtual bool IsValidFocusedTarget(InteractionController controller, InteractionOption option) =>
            option.Target && option.Target != this && !option.Target.transform.IsChildOf(transform) && option.Target.IsActionable;

        internal void ServerCaptureFocusedTarget(NetworkInteraction target, Vector3 point)
        {
            FocusedTarget = target;
            FocusedPoint = point;
        }

        public void ServerReleaseFocusedTarget()
        {
            FocusedTarget = null;
            FocusedPoint = default;
        }

        protected override void OnInteractionCompleted(InteractionController player) => ServerReleaseFocusedTarget();
        protected override void OnInteractionCancelled(InteractionController player) => ServerReleaseFocusedTarget();
    }
}
