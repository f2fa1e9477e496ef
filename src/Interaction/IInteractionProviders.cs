/*
 * Interaction contracts: independent hands that hold, assign, clear and drop items and report
 * carry position, charge, prompt and movement multiplier. Also a stow policy, and the channel and
 * mode enums an interaction declares.
 */
using Creator;
using Physical;
using UnityEngine;

namespace Interaction
{
    public interface IIndependentHands
    {
        PhysicalItem HeldItem { get; }
        /// <summary>
        /// Takes the hand as an int index; which number means which hand is left to the
        /// implementer.
        /// </summary>
        PhysicalItem ItemInHand(int hand);
        bool Contains(PhysicalItem item);
        bool CanPickup(PhysicalItem item);
        void ServerAssign(PhysicalItem item);
        void ServerClear(PhysicalItem item);
        void ServerDropAll();
        void HandleInput();
        float MovementMultiplier { get; }
        Vector3 CarryPosition(PhysicalItem item, Vector3 fallback);
        bool IsCharging(PhysicalItem item);
        float Charge(PhysicalItem item);
        string Prompt(bool gamepad);
        void ServerCancelActions();
    }

    public interface IInventoryStowPolicy
    {
        bool CanStow(PhysicalItem item);
    }

    public enum InteractionChannel : byte { Secondary, Main }
    /// <summary>
    /// PirateersAction returns Hold for Depart and Return and Instant for every other kind, so
    /// Continuous goes unused there.
    /// </summary>
    public enum InteractionMode : byte { Instant, Hold, Continuous }
}
