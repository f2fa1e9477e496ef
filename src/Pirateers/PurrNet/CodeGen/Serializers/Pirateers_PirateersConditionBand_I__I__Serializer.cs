/*
 * Registers PirateersConditionBand[] with PurrNet's PackCollections so that an array of this type
 * can be packed and unpacked as one value.
 */
using PurrNet.Packing;

namespace Pirateers.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static class Pirateers_PirateersConditionBand_I__I__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            global::PurrNet.Packing.PackCollections.RegisterArray<global::Pirateers.PirateersConditionBand>();
        }
    }
}
