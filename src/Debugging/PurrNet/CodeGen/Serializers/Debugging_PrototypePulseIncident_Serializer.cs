/*
 * Registers PrototypePulseIncident as a PurrNet network identity type; the Preserve attribute
 * keeps this class from Unity code stripping.
 */
using PurrNet;
using PurrNet.Packing;
using PurrNet.Utils;
using UnityEngine.Scripting;
namespace Debugging.PurrNet.CodeGen.Serializers
{
  [Preserve]
  [GeneratedByIL]
  public static class Debugging_PrototypePulseIncident_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackNetworkIdentity.RegisterIdentity<PrototypePulseIncident>();
    }
  }
}
