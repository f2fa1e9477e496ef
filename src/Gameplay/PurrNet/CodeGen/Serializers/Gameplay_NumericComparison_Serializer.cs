/*
 * Makes NumericComparison packable by PurrNet by pairing Write with Read for full values and
 * WriteDelta with ReadDelta for delta packing.
 */
using PurrNet.Packing;

namespace Gameplay.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static partial class Gameplay_NumericComparison_Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Gameplay.NumericComparison>.RegisterWriter(Write);
            // The delta writer is wrapped in a DeltaWriteFunc delegate before registration.
            // DeltaPacker and NativeDeltaPacker take that delegate, while Packer takes the Write
            // method group directly.
            var delta = new DeltaWriteFunc<global::Gameplay.NumericComparison>(WriteDelta);
            DeltaPacker<global::Gameplay.NumericComparison>.RegisterWriter(delta);
            NativeDeltaPacker<global::Gameplay.NumericComparison>.RegisterWriter(delta);
            Packer<global::Gameplay.NumericComparison>.RegisterReader(Read);
            var deltaRead = new DeltaReadFunc<global::Gameplay.NumericComparison>(ReadDelta);
            DeltaPacker<global::Gameplay.NumericComparison>.RegisterReader(deltaRead);
            NativeDeltaPacker<global::Gameplay.NumericComparison>.RegisterReader(deltaRead);
        }
    }
}
