/*
 * Registers PurrNet list packing for List<Player.NetworkPlayer> so such lists can be serialized;
 * Preserve keeps this class from Unity stripping.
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
  public static class System_Collections_Generic_List_1_Player_NetworkPlayer__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterList<Player.NetworkPlayer>();
    }
  }
}
