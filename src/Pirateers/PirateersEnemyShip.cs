/*
 * Byte enums for enemy factions, strike directions, a bitmask of strike directions and enemy
 * combat phases.
 */
using PurrNet;
using PurrNet.Packing;
using UnityEngine;

namespace Pirateers
{
    public enum PirateersEnemyFaction : byte
    {
        British,
        Spanish,
        Skeleton,
        Merchant,
        Harbourguard
    }

    public enum PirateersStrikeDirection : byte
    {
        Left,
        Right,
        Centre
    }

    /// <summary>The strike directions an attack may come from, one bit each.</summary>
    [System.Flags]
    public enum PirateersStrikeMask : byte
    {
        /// <summary>
        /// Bit order differs from PirateersStrikeDirection, where Right comes before Centre, so the
        /// two don't map one-to-one. Example: Left|Right is 5.
        /// </summary>
        Left = 1,
        Centre = 2,
        Right = 4
    }

    public enum PirateersEnemyCombatPhase : byte
    {
        Ready,
        TripleAttack,
        /// <summary>
        /// Pinned to 4, so values 2 and 3 have no name.
        /// </summary>
        Stunned = 4
    }
}
