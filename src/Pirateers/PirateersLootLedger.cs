/*
 * Tracks credited loot ids and subtracts a carried penalty before reporting what can be paid.
 */
namespace Pirateers
{
    using PurrNet.Packing;
    using System.Collections.Generic;
    using UnityEngine;

    public sealed class PirateersLootLedger : IPurrEquatable<PirateersLootLedger>
    {
        private readonly HashSet<string> credited = new();
        private int penalty;
        public int Gross { get; private set; }
        public int Net => Mathf.Max(0, Gross - penalty);

        public void Reset(int unpaidPenalty) { credited.Clear(); Gross = 0; penalty = Mathf.Max(0, unpaidPenalty); }

        public bool TryCredit(string id, int value, out int payable)
        {
            // Each id is credited at most once, and empty ids or negative values are refused.
            payable = 0; if (string.IsNullOrEmpty(id) || value < 0 || !credited.Add(id)) return false;
            // With penalty 30, crediting 20 pays 0 because Net stays 0. A second 20 raises Gross
            // to 40, Net to 10, and pays 10.
            int beforePayment = Net; Gross += value; payable = Net - beforePayment; return true;
        }
    }
}
