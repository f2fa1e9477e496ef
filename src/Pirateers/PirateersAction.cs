using Gameplay;
using PurrNet;
using PurrNet.Packing;
using UnityEngine;

namespace Pirateers
{
    /// <summary>
    /// This enum has no byte base, so it packs as a 32-bit int; reordering members changes the
    /// values already sent.
    /// </summary>
    public enum PirateersActionKind
    {
        Accept,
        Depart,
        Finish,
        Return,
        BuyRope,
        Board
    }

    public sealed class PirateersAction : Interaction.NetworkInteraction
    {
        public PirateersActionKind action;
    }

    public enum PirateersHarpoonLineActionKind
    {
        Tie,
        Release
    }
}
