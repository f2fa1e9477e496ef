/*
 * Registers arrays of PirateersShopProduct with PurrNet's PackCollections.RegisterArray, so a
 * PirateersShopProduct[] packs as a single value.
 */
using PurrNet.Packing;

namespace Pirateers.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static class Pirateers_PirateersShopProduct_I__I__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            global::PurrNet.Packing.PackCollections.RegisterArray<global::Pirateers.PirateersShopProduct>();
        }
    }
}
