/*
 * Registers PlannedArrival's full and delta writers and readers with PurrNet. It then calls
 * PurrCopy.Override and PurrEquality.Override for the type, which the enum serializers here do not
 * do.
 */
using PurrNet.Packing;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static partial class DwarfInn_PlannedArrival_Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::DwarfInn.PlannedArrival>.RegisterWriter(Write);
            var delta = new DeltaWriteFunc<global::DwarfInn.PlannedArrival>(WriteDelta);
            DeltaPacker<global::DwarfInn.PlannedArrival>.RegisterWriter(delta);
            NativeDeltaPacker<global::DwarfInn.PlannedArrival>.RegisterWriter(delta);
            Packer<global::DwarfInn.PlannedArrival>.RegisterReader(Read);
            var deltaRead = new DeltaReadFunc<global::DwarfInn.PlannedArrival>(ReadDelta);
            DeltaPacker<global::DwarfInn.PlannedArrival>.RegisterReader(deltaRead);
            NativeDeltaPacker<global::DwarfInn.PlannedArrival>.RegisterReader(deltaRead);
            // Both overrides run after every packer for the type is registered. Among these
            // serializers, only PlannedArrival and EnemyEntry get a PurrCopy override as well as a
            // PurrEquality one.
            global::PurrNet.Packing.PurrCopy.Override<global::DwarfInn.PlannedArrival>();
            global::PurrNet.Packing.PurrEquality.Override<global::DwarfInn.PlannedArrival>();
        }
    }
}
