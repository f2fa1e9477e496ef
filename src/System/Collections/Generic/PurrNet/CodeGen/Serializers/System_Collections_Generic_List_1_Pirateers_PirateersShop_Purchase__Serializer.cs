/*
 * Registers List<PirateersShop.Purchase> with PackCollections; the Purchase element type gets its
 * own packers and equality override in Pirateers_PirateersShop_Purchase__Serializer.
 */
using PurrNet.Packing;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static class System_Collections_Generic_List_1_Pirateers_PirateersShop_Purchase__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            global::PurrNet.Packing.PackCollections.RegisterList<global::Pirateers.PirateersShop.Purchase>();
        }
    }
}
