/*
 * Hashes the runtime type handle of the IPlayerViewPolicy interface into PurrNet's
 * NetworkRegister; Preserve keeps this class from Unity code stripping.
 */
using PurrNet;
using PurrNet.Packing;
using PurrNet.Utils;
using UnityEngine;
using UnityEngine.Scripting;
namespace Player.PurrNet.CodeGen.Serializers
{
  [Preserve]
  [GeneratedByIL]
  public static class Player_IPlayerViewPolicy_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      NetworkRegister.Hash(typeof (IPlayerViewPolicy).TypeHandle);
    }
  }
}
