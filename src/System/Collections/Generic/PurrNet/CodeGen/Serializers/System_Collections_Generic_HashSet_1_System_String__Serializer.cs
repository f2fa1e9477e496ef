/*
 * Registers HashSet<string> with PurrNet's PackCollections so a set of strings can be packed and
 * unpacked as one value.
 */
using PurrNet.Packing;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static class System_Collections_Generic_HashSet_1_System_String__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            global::PurrNet.Packing.PackCollections.RegisterHashSet<string>();
        }
    }
}
