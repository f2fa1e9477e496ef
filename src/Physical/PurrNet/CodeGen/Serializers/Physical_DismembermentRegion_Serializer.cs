/*
 * Hooks DismembermentRegion's Write, Read, WriteDelta and ReadDelta methods into PurrNet's Packer,
 * DeltaPacker and NativeDeltaPacker, so full and delta serialization of the type run through them.
 */
using PurrNet;
using PurrNet.Packing;
using PurrNet.Utils;
using UnityEngine.Scripting;
namespace Physical.PurrNet.CodeGen.Serializers
{
  [Preserve]
  [GeneratedByIL]
  public static partial class Physical_DismembermentRegion_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register_Type_Generated_PurrNet()
    {
      Packer<DismembermentRegion>.RegisterWriter(new WriteFunc<DismembermentRegion>(Write));
      // A single delta writer delegate is handed to both DeltaPacker and NativeDeltaPacker, and a
      // single delta reader likewise below, so the two delta paths share one encoding.
      DeltaWriteFunc<DismembermentRegion> writeFunc = new DeltaWriteFunc<DismembermentRegion>(WriteDelta);
      DeltaPacker<DismembermentRegion>.RegisterWriter(writeFunc);
      NativeDeltaPacker<DismembermentRegion>.RegisterWriter(writeFunc);
      Packer<DismembermentRegion>.RegisterReader(new ReadFunc<DismembermentRegion>(Read));
      DeltaReadFunc<DismembermentRegion> readFunc = new DeltaReadFunc<DismembermentRegion>(ReadDelta);
      DeltaPacker<DismembermentRegion>.RegisterReader(readFunc);
      NativeDeltaPacker<DismembermentRegion>.RegisterReader(readFunc);
    }
  }
}
