/*
 * Registers Dictionary<InteractionController, (PhysicalItem, bool, Transform, Vector3)> with
 * PurrNet's PackCollections, so the whole map, keyed by InteractionController with four-field
 * tuple values, packs as one value.
 */
using PurrNet.Packing;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static class System_Collections_Generic_Dictionary_2_Interaction_InteractionController_System_ValueTuple_4_Physical_PhysicalItem_System_Boolean_UnityEngine_Transform_UnityEngine_Vector3___Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            global::PurrNet.Packing.PackCollections.RegisterDictionary<global::Interaction.InteractionController, global::System.ValueTuple<global::Physical.PhysicalItem, bool, global::UnityEngine.Transform, global::UnityEngine.Vector3>>();
        }
    }
}
