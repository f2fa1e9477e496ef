/*
 * Registers GuestKnowledge as a PurrNet network identity type; the Preserve attribute keeps the
 * class from Unity code stripping.
 */
using PurrNet;
using PurrNet.Packing;
using PurrNet.Utils;
using UnityEngine.Scripting;
namespace DwarfInn.PurrNet.CodeGen.Serializers
{
  [Preserve]
  [GeneratedByIL]
  public static class DwarfInn_GuestKnowledge_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackNetworkIdentity.RegisterIdentity<GuestKnowledge>();
    }
  }
}
