/*
 * Hooks InteractionChannel's Write, Read, WriteDelta and ReadDelta methods into PurrNet's Packer,
 * DeltaPacker and NativeDeltaPacker, so full and delta serialization of the type run through them.
 */
using PurrNet;
using PurrNet.Packing;
using PurrNet.Utils;
using UnityEngine.Scripting;
namespace Interaction.PurrNet.CodeGen.Serializers
{
  [Preserve]
  [GeneratedByIL]
  public static partial class Interaction_InteractionChannel_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register_Type_Generated_PurrNet()
    {
      Packer<InteractionChannel>.RegisterWriter(new WriteFunc<InteractionChannel>(Write));
      // A single delta writer delegate is handed to both DeltaPacker and NativeDeltaPacker, and a
      // single delta reader likewise below, so the two delta paths share one encoding.
      DeltaWriteFunc<InteractionChannel> writeFunc = new DeltaWriteFunc<InteractionChannel>(WriteDelta);
      DeltaPacker<InteractionChannel>.RegisterWriter(writeFunc);
      NativeDeltaPacker<InteractionChannel>.RegisterWriter(writeFunc);
      Packer<InteractionChannel>.RegisterReader(new ReadFunc<InteractionChannel>(Read));
      DeltaReadFunc<InteractionChannel> readFunc = new DeltaReadFunc<InteractionChannel>(ReadDelta);
      DeltaPacker<InteractionChannel>.RegisterReader(readFunc);
      NativeDeltaPacker<InteractionChannel>.RegisterReader(readFunc);
    }
  }
}
