using UnityEngine;

namespace Interaction
{
    /// <summary>Repeats an action while its input stays held: once on the press, then every interval.</summary>
    public sealed class HeldInputRepeater
    {
        bool repeating;
        float nextAt;

        /// <summary>True on the frames the action should fire.</summary>
        public bool Tick(bool pressed, bool held, float interval)
        {
            if (pressed) { repeating = true; nextAt = Time.time + interval; return true; }
            if (!repeating || !held) { repeating = false; return false; }
            if (Time.time < nextAt) return false;
            nextAt = Time.time + interval;
            return true;
        }

        public void StopRepeating() => repeating = false;
    }
}
