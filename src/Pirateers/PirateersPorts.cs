/*
 * Inspector data rows for Pirateers trade: shop products, contract loads, cargo prices, and
 * condition bands pairing a minimum health with a payment multiplier. Also a runtime record of a
 * delivered load.
 */
using UnityEngine;

namespace Pirateers
{
    [System.Serializable]
    public struct PirateersShopProduct
    {
        public PirateersItemDefinition item;
        /// <summary>
        /// Min(0) keeps inspector-entered prices and counts from going negative.
        /// </summary>
        [Min(0)] public int price;
        [Min(0)] public int displayCount;
    }

    [System.Serializable]
    public struct PirateersContractLoad
    {
        public GameObject prefab;
        public int count;
        public int value;
    }

    /// <summary>
    /// Runtime-only record; unlike its neighbours it carries no Serializable attribute.
    /// </summary>
    public struct PirateersDeliveredLoad
    {
        public PirateersCargoKind kind;
        public int value;
        /// <summary>
        /// The load's integrity, on the same 0-100 scale as the minimumHealth bands.
        /// </summary>
        public float health;
    }

    [System.Serializable]
    public struct PirateersCargoPrice
    {
        public PirateersCargoKind kind;
        [Min(0)] public int value;
    }

    [System.Serializable]
    public struct PirateersConditionBand
    {
        /// <summary>
        /// Threshold on the same 0-100 scale as PirateersDeliveredLoad.health. The multiplier
        /// beside it is limited to 0-1 in the inspector.
        /// </summary>
        [Range(0f, 100f)] public float minimumHealth;
        [Range(0f, 1f)] public float paymentMultiplier;
    }
}
