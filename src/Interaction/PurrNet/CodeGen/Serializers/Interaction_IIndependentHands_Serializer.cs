/*
 * Hashes the runtime type handle of the IIndependentHands interface into PurrNet's
 * NetworkRegister; Preserve keeps this class from Unity code stripping.
 */
using PurrNet;
using PurrNet.Packing;
using PurrNet.Utils;
using UnityEngine;
using UnityEngine.Scripting;
namespace Interaction.PurrNet.CodeGen.Serializers
{
  [Preserve]
  [GeneratedByIL]
  public static class Interaction_IIndependentHands_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      NetworkRegister.Hash(typeof (IIndependentHands).TypeHandle);
    }
  }
}
