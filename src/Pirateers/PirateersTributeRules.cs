using UnityEngine;

namespace Pirateers
{
    // Tribute target, contract value, and promotion rank as deterministic functions
    // of the voyage period.
    public static class PirateersTributeRules
    {
        // 120 plus 60 per period; contracts scale +25% per period.
        public static int Target(int period) => 120 + Mathf.Max(0, period) * 60;
        /// <summary>
        /// E.g. authored 100 in period 2 gives 150; negative inputs count as 0.
        /// </summary>
        public static int ContractValue(int authored, int period) =>
            Mathf.RoundToInt(Mathf.Max(0, authored) * (1 + .25f * Mathf.Max(0, period)));
        /// <summary>
        /// A period's deadline falls once three days are completed.
        /// </summary>
        public static bool Deadline(int completedDays) => completedDays >= 3;
        public static string Rank(int period) => period switch
        {
            <= 0 => "Small-time pirates",
            1 => "Successful smugglers",
            2 => "Feared crew",
            _ => "Wealthy operation",
        };
    }
}
