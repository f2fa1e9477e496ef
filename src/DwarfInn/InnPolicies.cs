/*
 * Byte enums shared by inn gameplay: empty-hand actions, mess areas, shop deliveries, victim tool
 * and potion effects, item handling, knowledge and siege states, quota modes, and whether a trip
 * is at the inn or the shop.
 */
using Actors;
using Gameplay;
using Interaction;
using Perception;
using Physical;
using PurrNet;
using PurrNet.Packing;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// Push sits beside the two hands as a fourth value, with None (0) meaning no action.
    /// </summary>
    public enum EmptyHandAction : byte { None, Left, Right, Push }

    public enum MessAreaKind : byte { Room, OutsideDoor, Lobby }

    public enum ShopDeliveryKind : byte { CoinPurse, BodyParts, SelectedItems }
    public enum VictimToolEffect : byte { Bind, Silence, DeepSleep }
    public enum PotionEffect : byte { DeepSleep, Generous, Explode, Clean }
    public enum ItemHandling : byte { PickUp, Draw, PutDown, Throw, BreakDrop }
    public enum KnowledgeState : byte { Calm, Investigating, ConfirmedCrime }

    public enum SiegeState : byte
    {
        Idle,
        Surrounding,
        Arrested
    }

    public enum QuotaMode : byte { Count, Percent }

    public enum TripState : byte
    {
        AtInn,
        AtShop
    }
}
