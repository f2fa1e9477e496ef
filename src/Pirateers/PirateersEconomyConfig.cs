/*
 * Holds editable economy settings and the maths that turns them into prices and payments.
 * ShopPrice and CargoValue look up per-item and per-kind overrides and fall back to defaults.
 * Payment scales a value by the condition band that health reaches, then rounds and clamps it to
 * money. ConditionTerms writes the same bands as UI text, so both stay in step. A separate asset
 * holds per-encounter enemy tuning.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Pirateers
{
    /// <summary>Shop price, source value, and nonlinear current-condition payment tuned in the editor.</summary>
    [CreateAssetMenu(menuName = "Project S/Pirateers/Economy")]
    public sealed class PirateersEconomyConfig : ScriptableObject
    {
        [Tooltip("Price is for the item itself. A rum carrier additionally charges for its unpaid bottles.")]
        public PirateersShopProduct[] shopProducts = Array.Empty<PirateersShopProduct>();
        public PirateersCargoPrice[] cargoPrices = Array.Empty<PirateersCargoPrice>();
        public PirateersConditionBand[] conditionBands = new[]{new PirateersConditionBand{minimumHealth=80,paymentMultiplier=1},new PirateersConditionBand{minimumHealth=60,paymentMultiplier=.8f},new PirateersConditionBand{minimumHealth=20,paymentMultiplier=.5f},new PirateersConditionBand{minimumHealth=0,paymentMultiplier=.2f}};
        [Min(0)] public int completeDeliveryBonus = 20;
        public Vector3 deliveryAreaSize = new Vector3(3,3,3);
        public bool scaleContractValuesWithPeriod;
        /// <summary>
        /// The first matching product wins, and negative prices clamp to 0. A null item costs 0.
        /// </summary>
        public int ShopPrice(PirateersItemDefinition item) { if (!item) return 0; if (shopProducts!=null) foreach (var p in shopProducts) if (p.item==item) return Mathf.Max(0,p.price); return Mathf.Max(0,item.price); }
        public int CargoValue(PirateersCargoKind kind, int fallback) { if (cargoPrices!=null) foreach (var p in cargoPrices) if (p.kind==kind) return Mathf.Max(0,p.value); return Mathf.Max(0,fallback); }
        public float ConditionMultiplier(float health)
        {
            // NaN, infinity and zero or negative health pay nothing.
            if (!float.IsFinite(health) || health <= 0f) return 0;
            float best=float.NegativeInfinity,result=0;
            // Picks the band with the highest minimum that health reaches, and ties keep the first
            // listed. With the default bands, health 65 fails 80 and passes 60, giving .8.
            if (conditionBands!=null) foreach (var b in conditionBands) if (float.IsFinite(b.minimumHealth) && float.IsFinite(b.paymentMultiplier) && health>=Mathf.Clamp(b.minimumHealth,0,100) && b.minimumHealth>best){best=b.minimumHealth;result=Mathf.Clamp01(b.paymentMultiplier);}
            return result;
        }
        /// <summary>
        /// Value 35 at health 50 gives 17.5, which rounds away from zero to 18.
        /// </summary>
        public int Payment(int value, float health) { return ClampMoney(Math.Round(Math.Max(0,value)*ConditionMultiplier(health),MidpointRounding.AwayFromZero)); }
        /// <summary>
        /// Non-finite results become 0, and others are clamped into the non-negative int range.
        /// </summary>
        public static int ClampMoney(double value) { return !double.IsFinite(value) ? 0 : (int)Math.Clamp(value,0d,int.MaxValue); }
        /// <summary>Condition-terms line used by UI, generated from the active editable bands.</summary>
        public string ConditionTerms()
        {
            // Non-finite bands are dropped and the rest sorted from highest minimum down.
            var bands=(conditionBands??Array.Empty<PirateersConditionBand>()).Where(b=>float.IsFinite(b.minimumHealth)&&float.IsFinite(b.paymentMultiplier)).OrderByDescending(b=>b.minimumHealth).ToArray();
            string terms="Payment follows each load's condition:\n"; float upper=100;
            // Each line runs from a band's minimum up to the previous band's minimum, starting at
            // 100. The defaults give "80 to 100% health: 100% value" down to "Above 0 to below 20%
            // health: 20% value".
            for(int i=0;i<bands.Length;i++){float lower=Mathf.Clamp(bands[i].minimumHealth,0,100);terms+=$"{(lower<=0?"Above 0":lower.ToString("0.#"))} to {(i==0?"":"below ")}{upper:0.#}% health: {Mathf.Clamp01(bands[i].paymentMultiplier)*100:0.#}% value\n";upper=lower;}
            return terms+"0% health or missing: no payment.";
        }
    }

    /// <summary>Enemy encounter tuning: faction, colour, cannon timing, sails, ammunition and merchandise value.</summary>
    [CreateAssetMenu(menuName = "Project S/Pirateers/Encounter")]
    public sealed class PirateersEncounterProfile : ScriptableObject
    {
        public PirateersEnemyFaction faction;
        public string displayName;
        public Color color = Color.red;
        /// <summary>
        /// Min and Range limit only inspector entry; values set from code are not clamped here.
        /// </summary>
        [Min(3)] public float cannonInterval = 9;
        [Range(.1f,.8f)] public float sailDeployment = .6f;
        [Min(1)] public int ammunition = 3;
        [Min(1)] public int merchandiseValue = 35;
    }
}
