/*
 * Hooks EvidenceSeverity into PurrNet packing by registering its writers first, then the matching
 * readers, for the plain, delta and native delta packers.
 */
using PurrNet.Packing;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static partial class DwarfInn_EvidenceSeverity_Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::DwarfInn.EvidenceSeverity>.RegisterWriter(Write);
            var delta = new DeltaWriteFunc<global::DwarfInn.EvidenceSeverity>(WriteDelta);
            DeltaPacker<global::DwarfInn.EvidenceSeverity>.RegisterWriter(delta);
            NativeDeltaPacker<global::DwarfInn.EvidenceSeverity>.RegisterWriter(delta);
            // Read must consume exactly what Write produces, and ReadDelta exactly what WriteDelta
            // produces. Changing one side of a pair without the other leaves values that this
            // type's packers cannot read back.
            Packer<global::DwarfInn.EvidenceSeverity>.RegisterReader(Read);
            var deltaRead = new DeltaReadFunc<global::DwarfInn.EvidenceSeverity>(ReadDelta);
            DeltaPacker<global::DwarfInn.EvidenceSeverity>.RegisterReader(deltaRead);
            NativeDeltaPacker<global::DwarfInn.EvidenceSeverity>.RegisterReader(deltaRead);
        }
    }
}
