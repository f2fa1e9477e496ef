/*
 * Registers arrays of the nested type PirateersVoyageLayout.Placement with PurrNet through
 * PackCollections.RegisterArray, inside a RegisterPackers hook.
 */
using PurrNet.Packing;

namespace Pirateers.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static class Pirateers_PirateersVoyageLayout_Placement_I__I__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            global::PurrNet.Packing.PackCollections.RegisterArray<global::Pirateers.PirateersVoyageLayout.Placement>();
        }
    }
}
