/*
 * Registers QuotaPeriod's full and delta packers with PurrNet and overrides its PurrEquality
 * entry. List<QuotaPeriod> is registered separately in
 * System_Collections_Generic_List_1_Gameplay_QuotaPeriod__Serializer.
 */
using PurrNet.Packing;

namespace Gameplay.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static partial class Gameplay_QuotaPeriod_Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Gameplay.QuotaPeriod>.RegisterWriter(Write);
            var delta = new DeltaWriteFunc<global::Gameplay.QuotaPeriod>(WriteDelta);
            DeltaPacker<global::Gameplay.QuotaPeriod>.RegisterWriter(delta);
            NativeDeltaPacker<global::Gameplay.QuotaPeriod>.RegisterWriter(delta);
            Packer<global::Gameplay.QuotaPeriod>.RegisterReader(Read);
            var deltaRead = new DeltaReadFunc<global::Gameplay.QuotaPeriod>(ReadDelta);
            DeltaPacker<global::Gameplay.QuotaPeriod>.RegisterReader(deltaRead);
            NativeDeltaPacker<global::Gameplay.QuotaPeriod>.RegisterReader(deltaRead);
            // Only equality is overridden for QuotaPeriod; unlike PlannedArrival, it gets no
            // PurrCopy override.
            global::PurrNet.Packing.PurrEquality.Override<global::Gameplay.QuotaPeriod>();
        }
    }
}
