/*
 * Registers PirateersVoyageContentKind with PurrNet's plain, delta and native delta packers,
 * pairing Write with Read and WriteDelta with ReadDelta.
 */
using PurrNet.Packing;

namespace Pirateers.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static partial class Pirateers_PirateersVoyageContentKind_Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Pirateers.PirateersVoyageContentKind>.RegisterWriter(Write);
            var delta = new DeltaWriteFunc<global::Pirateers.PirateersVoyageContentKind>(WriteDelta);
            DeltaPacker<global::Pirateers.PirateersVoyageContentKind>.RegisterWriter(delta);
            NativeDeltaPacker<global::Pirateers.PirateersVoyageContentKind>.RegisterWriter(delta);
            // Readers are registered after the writers. Read and ReadDelta must decode exactly
            // what Write and WriteDelta produce for this type.
            Packer<global::Pirateers.PirateersVoyageContentKind>.RegisterReader(Read);
            var deltaRead = new DeltaReadFunc<global::Pirateers.PirateersVoyageContentKind>(ReadDelta);
            DeltaPacker<global::Pirateers.PirateersVoyageContentKind>.RegisterReader(deltaRead);
            NativeDeltaPacker<global::Pirateers.PirateersVoyageContentKind>.RegisterReader(deltaRead);
        }
    }
}
