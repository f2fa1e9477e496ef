/*
 * Registers List<QuotaPeriod> with PackCollections; QuotaPeriod itself gets its packers and
 * equality override in Gameplay_QuotaPeriod_Serializer.
 */
using PurrNet.Packing;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static class System_Collections_Generic_List_1_Gameplay_QuotaPeriod__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            global::PurrNet.Packing.PackCollections.RegisterList<global::Gameplay.QuotaPeriod>();
        }
    }
}
