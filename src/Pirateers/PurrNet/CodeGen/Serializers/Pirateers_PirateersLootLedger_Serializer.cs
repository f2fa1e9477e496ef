/*
 * Registers PirateersLootLedger's full and delta writers and readers with PurrNet, then overrides
 * PurrEquality for the type but not PurrCopy.
 */
using PurrNet.Packing;

namespace Pirateers.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static partial class Pirateers_PirateersLootLedger_Serializer
    {
        /// <summary>
        /// The RegisterPackers attribute marks this as a PurrNet registration hook; nothing in
        /// these files calls the method directly.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Pirateers.PirateersLootLedger>.RegisterWriter(Write);
            var delta = new DeltaWriteFunc<global::Pirateers.PirateersLootLedger>(WriteDelta);
            DeltaPacker<global::Pirateers.PirateersLootLedger>.RegisterWriter(delta);
            NativeDeltaPacker<global::Pirateers.PirateersLootLedger>.RegisterWriter(delta);
            Packer<global::Pirateers.PirateersLootLedger>.RegisterReader(Read);
            var deltaRead = new DeltaReadFunc<global::Pirateers.PirateersLootLedger>(ReadDelta);
            DeltaPacker<global::Pirateers.PirateersLootLedger>.RegisterReader(deltaRead);
            NativeDeltaPacker<global::Pirateers.PirateersLootLedger>.RegisterReader(deltaRead);
            // The equality override is the last step, made after every writer and reader for
            // PirateersLootLedger has been registered.
            global::PurrNet.Packing.PurrEquality.Override<global::Pirateers.PirateersLootLedger>();
        }
    }
}
