/*
 * Byte enums for cargo kinds and for the phases of a Pirateers contract, from AtNassau to
 * Returning, plus Offline.
 */
using PurrNet;
using PurrNet.Packing;
using UnityEngine;
using UnityEngine.Events;

namespace Pirateers
{
    public enum PirateersCargoKind : byte
    {
        Wine,
        Sugar,
        HeavyWine,
        HeavySugar,
        Gunpowder,
        Turkey,
        Cake
    }

    /// <summary>
    /// PirateersAction gates its kinds on AtNassau, Loading and Delivering from this set.
    /// </summary>
    public enum PirateersPhase : byte
    {
        AtNassau,
        Loading,
        Transitioning,
        Sailing,
        Delivering,
        Settled,
        Returning,
        Offline
    }
}
