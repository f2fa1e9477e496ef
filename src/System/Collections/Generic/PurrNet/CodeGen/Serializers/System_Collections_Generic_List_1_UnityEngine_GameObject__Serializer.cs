/*
 * Registers List<GameObject> with PurrNet's PackCollections so a list of Unity GameObject
 * references can be packed as one value.
 */
using PurrNet.Packing;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static class System_Collections_Generic_List_1_UnityEngine_GameObject__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            global::PurrNet.Packing.PackCollections.RegisterList<global::UnityEngine.GameObject>();
        }
    }
}
