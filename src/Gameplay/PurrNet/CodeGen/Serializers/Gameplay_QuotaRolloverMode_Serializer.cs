/*
 * Registers QuotaRolloverMode with PurrNet's plain, delta and native delta packers, writers before
 * readers, using Write, WriteDelta, Read and ReadDelta.
 */
using PurrNet.Packing;

namespace Gameplay.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static partial class Gameplay_QuotaRolloverMode_Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Gameplay.QuotaRolloverMode>.RegisterWriter(Write);
            var delta = new DeltaWriteFunc<global::Gameplay.QuotaRolloverMode>(WriteDelta);
            DeltaPacker<global::Gameplay.QuotaRolloverMode>.RegisterWriter(delta);
            // NativeDeltaPacker receives the same delta delegate as DeltaPacker. A change to
            // WriteDelta's format therefore reaches both at once, and ReadDelta must be changed to
            // match.
            NativeDeltaPacker<global::Gameplay.QuotaRolloverMode>.RegisterWriter(delta);
            Packer<global::Gameplay.QuotaRolloverMode>.RegisterReader(Read);
            var deltaRead = new DeltaReadFunc<global::Gameplay.QuotaRolloverMode>(ReadDelta);
            DeltaPacker<global::Gameplay.QuotaRolloverMode>.RegisterReader(deltaRead);
            NativeDeltaPacker<global::Gameplay.QuotaRolloverMode>.RegisterReader(deltaRead);
        }
    }
}
