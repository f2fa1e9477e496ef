/*
 * Data for prototype runs: an inspector-editable labelled requirement row, and the run control
 * actions.
 */
using System;
using Gameplay;
using UnityEngine;

namespace Debugging
{
    [Serializable]
    public struct PrototypeRequirementRow
    {
        public string label;
        public ObjectiveRequirement requirement;
    }

    public enum PrototypeRunControlAction : byte { Start, Reset, AdvancePhase }
}
