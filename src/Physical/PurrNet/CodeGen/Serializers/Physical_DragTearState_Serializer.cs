/*
 * Hooks DragTearState's Write, Read, WriteDelta and ReadDelta methods into PurrNet's Packer,
 * DeltaPacker and NativeDeltaPacker, then registers the type with PurrEquality.
 */
using PurrNet;
using PurrNet.Packing;
using PurrNet.Utils;
using UnityEngine.Scripting;
namespace Physical.PurrNet.CodeGen.Serializers
{
  [Preserve]
  [GeneratedByIL]
  public static partial class Physical_DragTearState_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register_Type_Generated_PurrNet()
    {
      Packer<DragTearState>.RegisterWriter(new WriteFunc<DragTearState>(Write));
      // One delta writer delegate serves both DeltaPacker and NativeDeltaPacker, as one delta
      // reader does below, so both delta paths share one encoding.
      DeltaWriteFunc<DragTearState> writeFunc = new DeltaWriteFunc<DragTearState>(WriteDelta);
      DeltaPacker<DragTearState>.RegisterWriter(writeFunc);
      NativeDeltaPacker<DragTearState>.RegisterWriter(writeFunc);
      Packer<DragTearState>.RegisterReader(new ReadFunc<DragTearState>(Read));
      DeltaReadFunc<DragTearState> readFunc = new DeltaReadFunc<DragTearState>(ReadDelta);
      DeltaPacker<DragTearState>.RegisterReader(readFunc);
      NativeDeltaPacker<DragTearState>.RegisterReader(readFunc);
      // Beyond the packers, DragTearState is also registered for PurrNet's equality handling
      // through PurrEquality.Override.
      PurrEquality.Override<DragTearState>();
    }
  }
}
