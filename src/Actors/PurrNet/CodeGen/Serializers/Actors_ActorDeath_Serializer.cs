/*
 * Registers ActorDeath as a PurrNet network identity type; Preserve keeps the class from Unity
 * code stripping.
 */
using PurrNet;
using PurrNet.Packing;
using PurrNet.Utils;
using UnityEngine.Scripting;
namespace Actors.PurrNet.CodeGen.Serializers
{
  [Preserve]
  [GeneratedByIL]
  public static class Actors_ActorDeath_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackNetworkIdentity.RegisterIdentity<ActorDeath>();
    }
  }
}
