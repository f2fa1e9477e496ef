/*
 * Registers PurrNet packing for ActorInventory.Entry: a plain writer and reader, delta writer and
 * reader, the same delta functions for the native delta packer, and copy and equality overrides.
 * Write, Read, WriteDelta and ReadDelta are passed in as method groups.
 */
using Actors;
using PurrNet.Packing;
using PurrNet.Modules;
using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine.Scripting;
using Object = UnityEngine.Object;
using UInt = System.UInt32;
using Int = System.Int32;
namespace Actors.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [Preserve]
    public static partial class Actors_ActorInventory_Entry_Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<ActorInventory.Entry>.RegisterWriter(Write);
            // One delegate instance serves both the managed and the native delta packer, so both
            // encode deltas the same way.
            DeltaWriteFunc<ActorInventory.Entry> deltaWriter = WriteDelta;
            DeltaPacker<ActorInventory.Entry>.RegisterWriter(deltaWriter);
            NativeDeltaPacker<ActorInventory.Entry>.RegisterWriter(deltaWriter);
            Packer<ActorInventory.Entry>.RegisterReader(Read);
            DeltaReadFunc<ActorInventory.Entry> deltaReader = ReadDelta;
            DeltaPacker<ActorInventory.Entry>.RegisterReader(deltaReader);
            NativeDeltaPacker<ActorInventory.Entry>.RegisterReader(deltaReader);
            // Sets PurrNet's copy and equality handling for this type alongside the packers
            // registered above.
            PurrCopy.Override<ActorInventory.Entry>();
            PurrEquality.Override<ActorInventory.Entry>();
        }
    }
}
