/*
 * Hooks PlayerEmote's Write, Read, WriteDelta and ReadDelta methods into PurrNet's packers, so
 * both full and delta serialization of the type run through them.
 */
using PurrNet;
using PurrNet.Packing;
using PurrNet.Utils;
using UnityEngine.Scripting;
namespace Player.PurrNet.CodeGen.Serializers
{
  [Preserve]
  [GeneratedByIL]
  public static partial class Player_PlayerEmote_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register_Type_Generated_PurrNet()
    {
      Packer<PlayerEmote>.RegisterWriter(new WriteFunc<PlayerEmote>(Write));
      // One delta writer delegate is shared by DeltaPacker and NativeDeltaPacker, and one delta
      // reader likewise below, so both delta paths use one encoding.
      DeltaWriteFunc<PlayerEmote> writeFunc = new DeltaWriteFunc<PlayerEmote>(WriteDelta);
      DeltaPacker<PlayerEmote>.RegisterWriter(writeFunc);
      NativeDeltaPacker<PlayerEmote>.RegisterWriter(writeFunc);
      Packer<PlayerEmote>.RegisterReader(new ReadFunc<PlayerEmote>(Read));
      DeltaReadFunc<PlayerEmote> readFunc = new DeltaReadFunc<PlayerEmote>(ReadDelta);
      DeltaPacker<PlayerEmote>.RegisterReader(readFunc);
      NativeDeltaPacker<PlayerEmote>.RegisterReader(readFunc);
    }
  }
}
