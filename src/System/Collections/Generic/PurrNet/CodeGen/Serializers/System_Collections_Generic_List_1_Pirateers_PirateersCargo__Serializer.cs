/*
 * Registers List<PirateersCargo> with PurrNet's PackCollections so a whole list of PirateersCargo
 * values can be packed as one value.
 */
using PurrNet.Packing;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static class System_Collections_Generic_List_1_Pirateers_PirateersCargo__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            global::PurrNet.Packing.PackCollections.RegisterList<global::Pirateers.PirateersCargo>();
        }
    }
}
