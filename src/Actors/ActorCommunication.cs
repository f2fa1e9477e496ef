/*
 * Shared actor vocabulary: byte-backed enums for restraints, poses, sleep, and task results and
 * kinds. Small interfaces let other code supply flee tuning, arm angles and a locomotion speed for
 * presentation.
 */
using System;
using DwarfInn;
using Perception;
using PurrNet.Packing;
using UnityEngine;
using Voice;

namespace Actors
{
    /// <summary>
    /// Flags enum, so bits combine: Hands|Feet is 3 and all three together are 7. None (0) has no
    /// bit set.
    /// </summary>
    [Flags] public enum RestraintFlags : byte { None = 0, Hands = 1, Feet = 2, Silenced = 4 }
    public enum PointOfInterestPose : byte { Stand, Sit }
    public enum SleepPoseKind : byte { None, Bed, Collapse }
    public enum ActorTaskResult : byte { Succeeded, Failed, Cancelled, Unreachable }
    public enum ActorTaskType : byte { None, GoTo, Wait, Sit, LookAt, Follow, Flee, Leave }

    public interface IActorBehaviorTuning { bool TryGetFleeTuning(out float awarenessThreshold, out float fleeDistance); }

    public interface IActorActionPresentation
    {
        Vector3 LeftArmEuler { get; }
        Vector3 RightArmEuler { get; }
    }

    public interface IActorLocomotionPresentation { float PresentationSpeed { get; } }
}
