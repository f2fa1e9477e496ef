/*
 * Registers TimerRequirementMode's Write, Read, WriteDelta and ReadDelta with PurrNet's Packer,
 * DeltaPacker and NativeDeltaPacker for that type.
 */
using PurrNet.Packing;

namespace Gameplay.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static partial class Gameplay_TimerRequirementMode_Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Gameplay.TimerRequirementMode>.RegisterWriter(Write);
            var delta = new DeltaWriteFunc<global::Gameplay.TimerRequirementMode>(WriteDelta);
            DeltaPacker<global::Gameplay.TimerRequirementMode>.RegisterWriter(delta);
            NativeDeltaPacker<global::Gameplay.TimerRequirementMode>.RegisterWriter(delta);
            // Readers are registered in the same order as the writers above. Each registration
            // targets the generic packer closed over TimerRequirementMode, so it affects no other
            // type.
            Packer<global::Gameplay.TimerRequirementMode>.RegisterReader(Read);
            var deltaRead = new DeltaReadFunc<global::Gameplay.TimerRequirementMode>(ReadDelta);
            DeltaPacker<global::Gameplay.TimerRequirementMode>.RegisterReader(deltaRead);
            NativeDeltaPacker<global::Gameplay.TimerRequirementMode>.RegisterReader(deltaRead);
        }
    }
}
