/*
 * Registers the EvidenceKind packing functions with PurrNet. Write and Read become the full-value
 * packers, and WriteDelta and ReadDelta become the delta packers that DeltaPacker and
 * NativeDeltaPacker share.
 */
using PurrNet.Packing;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static partial class DwarfInn_EvidenceKind_Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::DwarfInn.EvidenceKind>.RegisterWriter(Write);
            // One delegate instance is built and passed to both delta packers, so both encode a
            // changed EvidenceKind the same way.
            var delta = new DeltaWriteFunc<global::DwarfInn.EvidenceKind>(WriteDelta);
            DeltaPacker<global::DwarfInn.EvidenceKind>.RegisterWriter(delta);
            NativeDeltaPacker<global::DwarfInn.EvidenceKind>.RegisterWriter(delta);
            Packer<global::DwarfInn.EvidenceKind>.RegisterReader(Read);
            var deltaRead = new DeltaReadFunc<global::DwarfInn.EvidenceKind>(ReadDelta);
            DeltaPacker<global::DwarfInn.EvidenceKind>.RegisterReader(deltaRead);
            NativeDeltaPacker<global::DwarfInn.EvidenceKind>.RegisterReader(deltaRead);
        }
    }
}
