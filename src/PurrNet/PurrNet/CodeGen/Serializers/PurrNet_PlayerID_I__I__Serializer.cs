/*
 * Registers PurrNet array packing for PlayerID arrays; the Preserve attribute keeps this class
 * from Unity code stripping.
 */
using PurrNet;
using PurrNet.Packing;
using PurrNet.Utils;
using UnityEngine;
using UnityEngine.Scripting;
namespace PurrNet.PurrNet.CodeGen.Serializers
{
  [Preserve]
  [GeneratedByIL]
  public static class PurrNet_PlayerID_I__I__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterArray<PlayerID>();
    }
  }
}
