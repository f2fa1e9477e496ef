/*
 * Byte enums describing evidence: its kind, a severity from Minor to Confirmed, and a verdict of
 * ignore, investigate or confirm.
 */
using Perception;
using PurrNet;
using PurrNet.Packing;
using UnityEngine;

namespace DwarfInn
{
    public enum EvidenceKind : byte
    {
        LightBlood,
        HeavyBlood,
        Corpse,
        Violence,
        BodyCarrying,
        Weapon,
        Trespass
    }

    public enum EvidenceSeverity : byte { Minor, Strong, Confirmed }
    public enum EvidenceVerdict : byte { Ignore, Investigate, Confirm }
}
