/*
 * Registers PurrNet array packing for Vector3 arrays; the Preserve attribute keeps this class from
 * Unity code stripping.
 */
using PurrNet;
using PurrNet.Packing;
using PurrNet.Utils;
using UnityEngine;
using UnityEngine.Scripting;
namespace UnityEngine.PurrNet.CodeGen.Serializers
{
  [Preserve]
  [GeneratedByIL]
  public static class UnityEngine_Vector3_I__I__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterArray<Vector3>();
    }
  }
}
