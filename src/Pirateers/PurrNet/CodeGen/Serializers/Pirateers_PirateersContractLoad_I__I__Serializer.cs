/*
 * Makes arrays of PirateersContractLoad packable by PurrNet through a single
 * PackCollections.RegisterArray call inside a RegisterPackers hook.
 */
using PurrNet.Packing;

namespace Pirateers.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static class Pirateers_PirateersContractLoad_I__I__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            global::PurrNet.Packing.PackCollections.RegisterArray<global::Pirateers.PirateersContractLoad>();
        }
    }
}
