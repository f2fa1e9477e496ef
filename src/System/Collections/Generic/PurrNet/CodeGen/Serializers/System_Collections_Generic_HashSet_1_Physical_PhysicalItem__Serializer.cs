/*
 * Makes HashSet<PhysicalItem> packable by PurrNet through PackCollections.RegisterHashSet, called
 * from a RegisterPackers hook on a class marked Preserve.
 */
using PurrNet.Packing;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static class System_Collections_Generic_HashSet_1_Physical_PhysicalItem__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            global::PurrNet.Packing.PackCollections.RegisterHashSet<global::Physical.PhysicalItem>();
        }
    }
}
