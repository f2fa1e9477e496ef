/*
 * Registers packing for PirateersCargoPrice arrays through PurrNet's
 * PackCollections.RegisterArray; the Preserve attribute keeps Unity's code stripping from removing
 * the class.
 */
using PurrNet.Packing;

namespace Pirateers.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static class Pirateers_PirateersCargoPrice_I__I__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            global::PurrNet.Packing.PackCollections.RegisterArray<global::Pirateers.PirateersCargoPrice>();
        }
    }
}
