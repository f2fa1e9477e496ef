using System.Collections.Generic;
using PurrNet;

namespace Pirateers
{
    /// <summary>
    /// The run's calendar: every completed voyage is a day. Once a period's days are done
    /// (PirateersTributeRules.Deadline), what the voyages of that period paid must reach the
    /// period's tribute, or the run fails; otherwise the next period begins.
    /// </summary>
    public sealed class PirateersRunProgress : NetworkBehaviour
    {
        public SyncVar<int> day = new(1), period = new();
        public SyncVar<bool> failed = new();
        readonly HashSet<string> completed = new();
        int periodDays, earned;

        public void CompleteVoyage(string voyageId, int payment)
        {
            // A voyage counts once, however many settlement paths report it.
            if (!isServer || failed.value || !completed.Add(voyageId)) return;
            day.value++; periodDays++;
            earned = PirateersEconomyConfig.ClampMoney((long)earned + System.Math.Max(0, payment));
            if (!PirateersTributeRules.Deadline(periodDays)) return;
            if (earned < PirateersTributeRules.Target(period.value)) { failed.value = true; return; }
            period.value++; periodDays = 0; earned = 0;
        }
    }
}
