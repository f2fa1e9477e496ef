/*
 * Registers arrays of PirateersVoyageIsland.Site with PackCollections. The element type gets its
 * own packers in Pirateers_PirateersVoyageIsland_Site_Serializer.
 */
using PurrNet.Packing;

namespace Pirateers.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static class Pirateers_PirateersVoyageIsland_Site_I__I__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            global::PurrNet.Packing.PackCollections.RegisterArray<global::Pirateers.PirateersVoyageIsland.Site>();
        }
    }
}
