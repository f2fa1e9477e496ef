/*
 * Registers List<PlannedArrival> with PackCollections so a whole list packs as one value; the
 * element type's own packers come from DwarfInn_PlannedArrival_Serializer.
 */
using PurrNet.Packing;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static class System_Collections_Generic_List_1_DwarfInn_PlannedArrival__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            global::PurrNet.Packing.PackCollections.RegisterList<global::DwarfInn.PlannedArrival>();
        }
    }
}
