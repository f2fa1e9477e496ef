/*
 * Hooks ActorTaskType's Write, Read, WriteDelta and ReadDelta methods into PurrNet's packers, so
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
  public static partial class Actors_ActorTaskType_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register_Type_Generated_PurrNet()
    {
      Packer<ActorTaskType>.RegisterWriter(new WriteFunc<ActorTaskType>(Write));
      // One delta writer delegate is shared by DeltaPacker and NativeDeltaPacker, and one delta
      // reader likewise below, so both delta paths use the same encoding.
      DeltaWriteFunc<ActorTaskType> writeFunc = new DeltaWriteFunc<ActorTaskType>(WriteDelta);
      DeltaPacker<ActorTaskType>.RegisterWriter(writeFunc);
      NativeDeltaPacker<ActorTaskType>.RegisterWriter(writeFunc);
      Packer<ActorTaskType>.RegisterReader(new ReadFunc<ActorTaskType>(Read));
      DeltaReadFunc<ActorTaskType> readFunc = new DeltaReadFunc<ActorTaskType>(ReadDelta);
      DeltaPacker<ActorTaskType>.RegisterReader(readFunc);
      NativeDeltaPacker<ActorTaskType>.RegisterReader(readFunc);
    }
  }
}
