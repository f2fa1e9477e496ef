/*
 * Registers full and delta packers for the nested type PirateersIslandEncounter.EnemyEntry with
 * PurrNet. It then overrides the type's PurrCopy and PurrEquality entries, as PlannedArrival's
 * serializer does.
 */
using PurrNet.Packing;

namespace Pirateers.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static partial class Pirateers_PirateersIslandEncounter_EnemyEntry_Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Pirateers.PirateersIslandEncounter.EnemyEntry>.RegisterWriter(Write);
            var delta = new DeltaWriteFunc<global::Pirateers.PirateersIslandEncounter.EnemyEntry>(WriteDelta);
            DeltaPacker<global::Pirateers.PirateersIslandEncounter.EnemyEntry>.RegisterWriter(delta);
            NativeDeltaPacker<global::Pirateers.PirateersIslandEncounter.EnemyEntry>.RegisterWriter(delta);
            Packer<global::Pirateers.PirateersIslandEncounter.EnemyEntry>.RegisterReader(Read);
            // ReadDelta is wrapped once, and that delegate is shared by DeltaPacker and
            // NativeDeltaPacker, mirroring the delta writer registered above.
            var deltaRead = new DeltaReadFunc<global::Pirateers.PirateersIslandEncounter.EnemyEntry>(ReadDelta);
            DeltaPacker<global::Pirateers.PirateersIslandEncounter.EnemyEntry>.RegisterReader(deltaRead);
            NativeDeltaPacker<global::Pirateers.PirateersIslandEncounter.EnemyEntry>.RegisterReader(deltaRead);
            // The copy and equality overrides come after the packers are registered.
            global::PurrNet.Packing.PurrCopy.Override<global::Pirateers.PirateersIslandEncounter.EnemyEntry>();
            global::PurrNet.Packing.PurrEquality.Override<global::Pirateers.PirateersIslandEncounter.EnemyEntry>();
        }
    }
}
