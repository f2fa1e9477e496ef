/*
 * Registers PurrNet array packing for arrays of (Renderer, SkinnedMeshRenderer) value tuples;
 * Preserve keeps this registration class from removal by Unity code stripping.
 */
using PurrNet;
using PurrNet.Packing;
using PurrNet.Utils;
using System;
using UnityEngine;
using UnityEngine.Scripting;
namespace System.PurrNet.CodeGen.Serializers
{
  [Preserve]
  [GeneratedByIL]
  public static class System_ValueTuple_2_UnityEngine_Renderer_UnityEngine_SkinnedMeshRenderer__I__I__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterArray<ValueTuple<Renderer, SkinnedMeshRenderer>>();
    }
  }
}
