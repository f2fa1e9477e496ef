/*
 * Registers PurrNet array packing for byte arrays; Preserve keeps this class from Unity code
 * stripping.
 */
using PurrNet;
using PurrNet.Packing;
using PurrNet.Utils;
using UnityEngine.Scripting;
namespace System.PurrNet.CodeGen.Serializers
{
  [Preserve]
  [GeneratedByIL]
  public static class System_Byte_I__I__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterArray<byte>();
    }
  }
}
