/*
 * Registers PirateersShop.Purchase with PurrNet's full and delta packers and overrides its
 * PurrEquality entry. List<PirateersShop.Purchase> gets its own registration in
 * System_Collections_Generic_List_1_Pirateers_PirateersShop_Purchase__Serializer.
 */
using PurrNet.Packing;

namespace Pirateers.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static partial class Pirateers_PirateersShop_Purchase_Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Pirateers.PirateersShop.Purchase>.RegisterWriter(Write);
            // One DeltaWriteFunc instance is shared by DeltaPacker and NativeDeltaPacker, so both
            // delta paths write a Purchase through the same WriteDelta.
            var delta = new DeltaWriteFunc<global::Pirateers.PirateersShop.Purchase>(WriteDelta);
            DeltaPacker<global::Pirateers.PirateersShop.Purchase>.RegisterWriter(delta);
            NativeDeltaPacker<global::Pirateers.PirateersShop.Purchase>.RegisterWriter(delta);
            Packer<global::Pirateers.PirateersShop.Purchase>.RegisterReader(Read);
            var deltaRead = new DeltaReadFunc<global::Pirateers.PirateersShop.Purchase>(ReadDelta);
            DeltaPacker<global::Pirateers.PirateersShop.Purchase>.RegisterReader(deltaRead);
            NativeDeltaPacker<global::Pirateers.PirateersShop.Purchase>.RegisterReader(deltaRead);
            // As with QuotaPeriod and Site, only equality is overridden here; PurrCopy is left
            // alone.
            global::PurrNet.Packing.PurrEquality.Override<global::Pirateers.PirateersShop.Purchase>();
        }
    }
}
