/*
 * Holds one candidate target together with where it was aimed at and how far away it was. Channel
 * and mode are copied from the target when the option is built, falling back to Secondary and
 * Instant when there is no target. Sorting a list of these by their comparison puts the nearest
 * first.
 */
using System;
using UnityEngine;

namespace Interaction
{
    /// <summary>A target on offer to a player, with where and how far away it was aimed at.</summary>
    public readonly struct InteractionOption : IComparable<InteractionOption>
    {
        public NetworkInteraction Target { get; }
        public InteractionChannel Channel { get; }
        public InteractionMode Mode { get; }
        public float Distance { get; }
        public Vector3 HitPoint { get; }
        public ushort SubTargetId { get; }
        public Vector3 LocalHitPoint { get; }
        /// <summary>
        /// Reads the target's current priority and gives 0 without a target; it plays no part in
        /// the comparison.
        /// </summary>
        public int Priority => Target ? Target.Priority : 0;

        public InteractionOption(NetworkInteraction target, float distance, Vector3 hitPoint, ushort subTargetId = 0, Vector3 localHitPoint = default)
        {
            Target = target;
            Channel = target ? target.Channel : InteractionChannel.Secondary;
            Mode = target ? target.Mode : InteractionMode.Instant;
            Distance = distance;
            HitPoint = hitPoint;
            SubTargetId = subTargetId;
            LocalHitPoint = localHitPoint;
        }

        /// <summary>Nearer first.</summary>
        public int CompareTo(InteractionOption other) => Distance.CompareTo(other.Distance);
    }
}
