/*
 * Registers List<Cleanable> with PurrNet's PackCollections so a list of DwarfInn Cleanable objects
 * can be packed as one value.
 */
using PurrNet.Packing;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static class System_Collections_Generic_List_1_DwarfInn_Cleanable__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            global::PurrNet.Packing.PackCollections.RegisterList<global::DwarfInn.Cleanable>();
        }
    }
}
