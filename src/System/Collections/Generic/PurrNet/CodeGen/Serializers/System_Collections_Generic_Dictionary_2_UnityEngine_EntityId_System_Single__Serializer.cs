/*
 * Registers PurrNet packing for Dictionary<EntityId, float>, maps from EntityId keys to float
 * values; Preserve keeps this class from Unity code stripping.
 */
using PurrNet;
using PurrNet.Packing;
using PurrNet.Utils;
using UnityEngine;
using UnityEngine.Scripting;
namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [Preserve]
  [GeneratedByIL]
  public static class System_Collections_Generic_Dictionary_2_UnityEngine_EntityId_System_Single__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterDictionary<EntityId, float>();
    }
  }
}
