/*
 * Run-level vocabulary: a restart policy interface, plus byte enums for run state, transition
 * outcomes and triggers, quota rollover, requirement results, numeric comparisons, and timer and
 * composite requirement modes. Also failure categories, where Other is value 0.
 */
using PurrNet;
using PurrNet.Packing;
using UnityEngine;
using UnityEngine.Events;

namespace Gameplay
{
    /// <summary>A project's answer to whether the connected player should be shown restart.</summary>
    public interface IRunRestartPolicy
    {
        bool CanRestart { get; }
        /// <summary>
        /// Returns a bool outcome separate from the CanRestart property, so a request can still
        /// report that it did not go through.
        /// </summary>
        bool RequestRestart();
    }

    public enum RunState : byte { Idle, Running, Succeeded, Failed }
    public enum RunTransitionOutcome : byte { Phase, Success, Failure }
    public enum RunTransitionTrigger : byte { Manual, TimerExpired, ObjectivesMet, ObjectivesFailed }
    public enum QuotaRolloverMode : byte { ResetToZero, CarryExcess }
    public enum RequirementResult : byte { Pending, Met, Failed }
    public enum NumericComparison : byte { AtLeast, AtMost, Equal, Greater, Less }
    public enum TimerRequirementMode : byte { ElapsedAtLeast, RemainingAtMost }
    /// <summary>
    /// Three modes share one byte: All (0), Any (1) and Not (2).
    /// </summary>
    public enum CompositeRequirementMode : byte { All, Any, Not }

    /// <summary>Domain classification of a terminal failure.</summary>
    public enum RunFailureCategory : byte { Other, GuestEscape, UnpaidRent }
}
