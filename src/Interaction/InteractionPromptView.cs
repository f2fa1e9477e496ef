namespace Interaction
{
    /// <summary>Builds the text of the interaction prompt.</summary>
    public static class InteractionPromptView
    {
        /// <summary>E.g. "[LMB] Open", "Hold [E] Repair", "Keep [LMB] held - Steer".</summary>
        public static string BuildInstruction(InteractionMode mode, string keys, string prompt) => mode switch
        {
            InteractionMode.Hold => $"Hold [{keys}] {prompt}",
            InteractionMode.Continuous => $"Keep [{keys}] held - {prompt}",
            _ => $"[{keys}] {prompt}"
        };

        /// <summary>The target's name over the instruction; either may be empty.</summary>
        public static string BuildNamedInstruction(string name, string instruction) =>
            string.IsNullOrEmpty(name) ? instruction : string.IsNullOrEmpty(instruction) ? name : name + "\n" + instruction;
    }
}
