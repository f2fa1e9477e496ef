using System.Collections.Generic;
using PurrNet;
using UnityEngine;

namespace Interaction
{
    /// <summary>
    /// Anything a player can aim at and act on. An Instant interaction completes in the same call
    /// that begins it; a Hold interaction completes after EffectiveDuration of ticks; a Continuous
    /// one runs until it is cancelled. The server tracks who is running it.
    /// </summary>
    public class NetworkInteraction : NetworkBehaviour
    {
        [SerializeField] string prompt = "Use";
        [SerializeField] string displayName;
        [SerializeField] InteractionMode mode;
        [SerializeField] InteractionChannel channel = InteractionChannel.Main;
        [SerializeField, Min(0)] float duration = 1f;
        [SerializeField, Min(0)] float holdDurationMultiplier = 1f;
        [SerializeField] bool focusOnly;
        [SerializeField] bool cancelsOnRelease = true;
        [Tooltip("Options with a higher priority are offered before nearer ones.")]
        [SerializeField] int priority;
        readonly Dictionary<InteractionController, float> running = new();

        public virtual string Prompt => prompt;
        public virtual InteractionMode Mode => mode;
        public virtual InteractionChannel Channel => channel;
        public virtual bool IsActionable => isActiveAndEnabled;
        public virtual int RequiredHands => 1;
        public virtual bool AcceptsTriggerHits => false;
        public virtual float Duration => duration;
        public virtual string TargetDisplayName => displayName;
        public virtual Vector3 InteractionPosition => transform.position;
        public float HoldDurationMultiplier => holdDurationMultiplier;
        public float EffectiveDuration => Mathf.Max(.01f, Duration * holdDurationMultiplier);
        /// <summary>Focus-only targets are aimed at by a held tool; they are never acted on directly.</summary>
        public bool FocusOnly => focusOnly;
        /// <summary>Letting go of the input cancels a running Hold or Continuous interaction.</summary>
        public bool CancelsOnRelease => cancelsOnRelease && Mode != InteractionMode.Instant;
        internal int Priority => priority;
        /// <summary>Players the server is running this interaction for.</summary>
        public int ActiveUsers => running.Count;

        protected virtual bool CanInteractWith(InteractionController player, out string reason)
        {
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// The target's own rule first, then the hands it needs; the point must be a finite world
        /// point.
        /// </summary>
        public bool CanInteractAt(InteractionController player, Vector3 point, out string reason)
        {
            if (!player || !IsActionable || !float.IsFinite(point.x) || !float.IsFinite(point.y) || !float.IsFinite(point.z)) { reason = string.Empty; return false; }
            if (!CanInteractWith(player, out reason)) return false;
            if (RequiredHands > player.AvailableHands) { reason = RequiredHands > 1 ? "Needs both hands." : "Needs a free hand."; return false; }
            return true;
        }

        /// <summary>
        /// Starts the interaction for the player. Returns true while it keeps running; immediate is
        /// true when it completed in this call.
        /// </summary>
        public bool ServerBegin(InteractionController player, Vector3 hitPoint, Rigidbody body, out bool immediate)
        {
            immediate = false;
            if (!isServer || !player || running.ContainsKey(player) || !CanInteractAt(player, hitPoint, out _)) return false;
            OnInteractionStarted(player);
            OnInteractionStarted(player, hitPoint, body);
            if (Mode == InteractionMode.Instant)
            {
                OnInteractionCompleted(player);
                immediate = true;
                return false;
            }
            running[player] = 0f;
            return true;
        }

        /// <summary>
        /// Advances a running interaction. Returns false once it has ended; completed tells whether
        /// it finished rather than stopped. duration is the time it has run.
        /// </summary>
        public bool ServerTick(InteractionController player, float deltaTime, out float duration, out bool completed)
        {
            completed = false;
            if (!player || !running.TryGetValue(player, out duration)) { duration = 0f; return false; }
            duration += Mathf.Max(0f, deltaTime);
            running[player] = duration;
            if (Mode != InteractionMode.Hold || duration < EffectiveDuration) return true;
            running.Remove(player);
            completed = true;
            OnInteractionCompleted(player);
            return false;
        }

        /// <summary>Stops a running interaction; does nothing for a player who is not running it.</summary>
        public void ServerCancel(InteractionController player)
        {
            if (!player || !running.Remove(player)) return;
            OnInteractionCancelled(player);
        }

        protected virtual void OnInteractionStarted(InteractionController player) { }
        protected virtual void OnInteractionStarted(InteractionController player, Vector3 hitPoint, Rigidbody hitBody) { }
        protected virtual void OnInteractionCompleted(InteractionController player) { }
        protected virtual void OnInteractionCancelled(InteractionController player) { }

        /// <summary>True for a collider between the player and this target that should not block it.</summary>
        protected virtual bool IgnoreInteractionOccluder(Transform hit) => hit && hit.IsChildOf(transform);
        internal bool IgnoresOccluder(Transform hit) => IgnoreInteractionOccluder(hit);

        /// <summary>Records a hit as an id and a point in this target's space, so it can be checked later.</summary>
        public virtual bool TryCreateInteractionHit(RaycastHit hit, out ushort subTargetId, out Vector3 localHitPoint)
        {
            subTargetId = 0;
            localHitPoint = transform.InverseTransformPoint(hit.point);
            return true;
        }

        /// <summary>Maps a recorded hit back to a world point and the body it lies on.</summary>
        public virtual bool TryResolveInteractionHit(ushort subTargetId, Vector3 localHitPoint, Vector3 requestedWorldPoint, out Vector3 worldPoint, out Rigidbody hitBody)
        {
            worldPoint = transform.TransformPoint(localHitPoint);
            hitBody = GetComponentInParent<Rigidbody>();
            return subTargetId == 0 && float.IsFinite(worldPoint.x) && float.IsFinite(worldPoint.y) && float.IsFinite(worldPoint.z);
        }

        protected override void OnDespawned()
        {
            foreach (InteractionController player in new List<InteractionController>(running.Keys)) ServerCancel(player);
            base.OnDespawned();
        }
    }
}
