/*
 * Registers List<ObjectiveRequirement> with PurrNet's PackCollections so a list of Gameplay
 * ObjectiveRequirement values can be packed as one value.
 */
using PurrNet.Packing;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static class System_Collections_Generic_List_1_Gameplay_ObjectiveRequirement__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            global::PurrNet.Packing.PackCollections.RegisterList<global::Gameplay.ObjectiveRequirement>();
        }
    }
}
