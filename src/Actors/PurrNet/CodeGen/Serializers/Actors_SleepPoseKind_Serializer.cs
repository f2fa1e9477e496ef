/*
 * Hooks SleepPoseKind's Write, Read, WriteDelta and ReadDelta methods into PurrNet's packers, so
 * both full and delta serialization of the type run through them.
 */
using PurrNet;
using PurrNet.Packing;
using PurrNet.Utils;
using UnityEngine.Scripting;
namespace Actors.PurrNet.CodeGen.Serializers
{
  [Preserve]
  [GeneratedByIL]
  public static partial class Actors_SleepPoseKind_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register_Type_Generated_PurrNet()
    {
      Packer<SleepPoseKind>.RegisterWriter(new WriteFunc<SleepPoseKind>(Write));
      // One delta writer delegate is shared by DeltaPacker and NativeDeltaPacker, and one delta
      // reader likewise below, so both delta paths use the same encoding.
      DeltaWriteFunc<SleepPoseKind> writeFunc = new DeltaWriteFunc<SleepPoseKind>(WriteDelta);
      DeltaPacker<SleepPoseKind>.RegisterWriter(writeFunc);
      NativeDeltaPacker<SleepPoseKind>.RegisterWriter(writeFunc);
      Packer<SleepPoseKind>.RegisterReader(new ReadFunc<SleepPoseKind>(Read));
      DeltaReadFunc<SleepPoseKind> readFunc = new DeltaReadFunc<SleepPoseKind>(ReadDelta);
      DeltaPacker<SleepPoseKind>.RegisterReader(readFunc);
      NativeDeltaPacker<SleepPoseKind>.RegisterReader(readFunc);
    }
  }
}
