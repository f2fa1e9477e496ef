/*
 * Registers PirateersVoyageIsland.Site's full and delta writers and readers with PurrNet and
 * overrides its PurrEquality entry. Site[] is registered separately in
 * Pirateers_PirateersVoyageIsland_Site_I__I__Serializer.
 */
using PurrNet.Packing;

namespace Pirateers.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static partial class Pirateers_PirateersVoyageIsland_Site_Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Pirateers.PirateersVoyageIsland.Site>.RegisterWriter(Write);
            // The single delta delegate goes to both DeltaPacker and NativeDeltaPacker, so the two
            // cannot drift apart in how they write a Site.
            var delta = new DeltaWriteFunc<global::Pirateers.PirateersVoyageIsland.Site>(WriteDelta);
            DeltaPacker<global::Pirateers.PirateersVoyageIsland.Site>.RegisterWriter(delta);
            NativeDeltaPacker<global::Pirateers.PirateersVoyageIsland.Site>.RegisterWriter(delta);
            Packer<global::Pirateers.PirateersVoyageIsland.Site>.RegisterReader(Read);
            var deltaRead = new DeltaReadFunc<global::Pirateers.PirateersVoyageIsland.Site>(ReadDelta);
            DeltaPacker<global::Pirateers.PirateersVoyageIsland.Site>.RegisterReader(deltaRead);
            NativeDeltaPacker<global::Pirateers.PirateersVoyageIsland.Site>.RegisterReader(deltaRead);
            // Site gets an equality override but no PurrCopy override, and it is made only after
            // all readers and writers are registered.
            global::PurrNet.Packing.PurrEquality.Override<global::Pirateers.PirateersVoyageIsland.Site>();
        }
    }
}
