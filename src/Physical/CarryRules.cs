using Actors;
using System;
using DwarfInn;
using PurrNet;
using PurrNet.Packing;
using UnityEngine;

namespace Physical
{
    /// <summary>
    /// Byte-backed and packed by ordinal, so adding a mode only at the end keeps existing values.
    /// </summary>
    public enum CarryMode : byte
    {
        Light,
        Heavy,
        TwoPlayer,
        DragOnly,
        Registered,
        Stored
    }

    public enum HandCarryPose : byte
    {
        Upright,
        PointForward,
        HangDown
    }

    public enum ConditionFailure : byte
    {
        Break,
        Useless,
        Degrade
    }

    /// <summary>Domain authority for physical melee damage.</summary>
    public interface IMeleeDamagePolicy
    {
        /// <summary>
        /// Returning false blocks melee damage to that target.
        /// </summary>
        bool AllowsDamage(Transform target);
    }

    /// <summary>Optional domain authority over the body pose used by a held melee Physical.</summary>
    public interface IHeldMeleePosePolicy
    {
        /// <summary>
        /// Returns false when the domain supplies no stroke pose, and the out pose should then be
        /// ignored.
        /// </summary>
        bool TryGetStroke(Interaction.InteractionController holder, out Pose stroke);
    }

    public interface IPhysicalCarryPosePolicy
    {
        Quaternion CarryRotation(Quaternion requested);
    }

    /// <summary>Places a carried item from the carrier's root and look instead of the hand hold.</summary>
    public interface IPhysicalRootCarryPosePolicy
    {
        Vector3 CarryPosition(Transform actor, Vector3 look);
        Quaternion CarryRotation(Quaternion requested);
    }

    /// <summary>How a player shows a held item: in the hand when the rig drives it, else before the view.</summary>
    public enum HeldItemStyle : byte
    {
        InHand,
        InView
    }

    public interface IPhysicalDragPhysicsPolicy { bool UseSharedDragPhysics { get; } bool PersistentGrip { get; } }

    public interface IPhysicalDragAnchorPolicy { Vector3 DragAnchorLocal { get; } bool IgnoreHandlerCollision { get; } }

    public enum DismembermentCause : byte
    {
        Force,
        Tool
    }

    /// <summary>
    /// Each region is its own bit, so several regions combine in one byte; six bits are used,
    /// leaving two free.
    /// </summary>
    [Flags]
    public enum DismembermentRegion : byte
    {
        None = 0,
        Head = 1 << 0,
        Torso = 1 << 1,
        LeftArm = 1 << 2,
        RightArm = 1 << 3,
        LeftLeg = 1 << 4,
        RightLeg = 1 << 5
    }

    /// <summary>
    /// Only Severed and Disabled describe an applied effect; the rest explain why nothing happened.
    /// </summary>
    public enum DismembermentResult : byte
    {
        Severed,
        Disabled,
        InvalidPart,
        AlreadySevered,
        InsufficientForce,
        InvalidTool,
        NotAuthoritative
    }
}
