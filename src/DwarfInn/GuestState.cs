/*
 * Byte enums for a guest's stage, a guest's reaction, inn area kinds, room states, offer states
 * and payment timing.
 */
using PurrNet;
using PurrNet.Packing;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// Values follow declaration order from Arriving (0) to Gone (9). Inserting or reordering a
    /// stage changes the byte value of every stage after it.
    /// </summary>
    public enum GuestStage : byte
    {
        Arriving,
        Waiting,
        Accepted,
        Following,
        Staying,
        Sleeping,
        CheckingOut,
        AwaitingPayment,
        Leaving,
        Gone
    }

    public enum GuestReaction : byte { Ignore, Accept, Refuse }
    public enum InnAreaKind : byte { Lobby, Corridor }

    public enum RoomState : byte
    {
        Available,
        Reserved,
        Occupied
    }

    public enum OfferState : byte
    {
        Idle,
        Waiting,
        Accepted,
        Refused,
        Expired
    }

    public enum PaymentMode : byte
    {
        PayNow,
        PayOnExit
    }
}
