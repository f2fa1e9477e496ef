using Actors;
using Gameplay;
using Physical;
using PurrNet;
using UnityEngine;
using UnityEngine.AI;

namespace Perception
{
    public interface IPainSilencer { bool SilencesPain { get; } }

    /// <summary>How an actor came to notice something.</summary>
    public enum PerceptionSense : byte
    {
        Sight,
        Hearing
    }
}
