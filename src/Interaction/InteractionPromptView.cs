using Player;
using TMPro;
using UnityEngine;

namespace Interaction
{
    /// <summary>Shows the local player's current interaction prompt and builds its text.</summary>
    public sealed class InteractionPromptView : MonoBehaviour
    {
        public TMP_Text text;

        /// <summary>
        /// A station's control hint while its occupant works it; otherwise the independent hands'
        /// prompt, or the best main target's instruction; where none is shown, the nearest
        /// refusing target's name over its reason.
        /// </summary>
        void Update()
        {
            NetworkPlayer local = NetworkPlayer.Local;
            InteractionController controller = local ? local.GetComponent<InteractionController>() : null;
            string shown = !controller ? string.Empty
                : controller.CurrentStation is IStationControlInput station ? station.ControlHint
                : controller.IndependentHands != null ? controller.IndependentHands.Prompt(false)
                : controller.GetBestOption(InteractionChannel.Main) is NetworkInteraction target && target ? BuildInstruction(target.Mode, "LMB", target.Prompt)
                : string.Empty;
            if (shown.Length == 0 && controller && controller.BlockedTarget)
                shown = BuildNamedInstruction(Pirateers.PirateersHands.InteractionName(controller.BlockedTarget), controller.BlockedReason);
            if (text && text.text != shown) text.text = shown;
        }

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
