/*
 * Registers HashSet<NetworkIdentity> with PurrNet's PackCollections, so sets of PurrNet's own
 * NetworkIdentity type can be packed as one value.
 */
using PurrNet.Packing;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static class System_Collections_Generic_HashSet_1_PurrNet_NetworkIdentity__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            global::PurrNet.Packing.PackCollections.RegisterHashSet<global::PurrNet.NetworkIdentity>();
        }
    }
}
