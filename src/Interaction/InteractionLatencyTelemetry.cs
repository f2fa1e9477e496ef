using System.Collections.Generic;
using UnityEngine;

namespace Interaction
{
    /// <summary>
    /// Times each interaction action from input to what the player sees: every stage an action id
    /// reaches is stamped with the loop time and its delay since the action's first stage.
    /// </summary>
    public static class InteractionLatencyTelemetry
    {
        const int Capacity = 64;
        static readonly Dictionary<uint, float> started = new();
        static readonly Queue<uint> order = new();
        /// <summary>The last stage recorded: its name, the seconds since its action began, and the value passed.</summary>
        public static (string stage, float seconds, float value) Last { get; private set; }

        public static void Record(uint actionId, string stage, Object context, float value = 0)
        {
            float now = Time.realtimeSinceStartup;
            if (!started.TryGetValue(actionId, out float at))
            {
                started[actionId] = at = now;
                order.Enqueue(actionId);
                if (order.Count > Capacity) started.Remove(order.Dequeue());
            }
            Last = (stage, now - at, value);
        }
    }
}
