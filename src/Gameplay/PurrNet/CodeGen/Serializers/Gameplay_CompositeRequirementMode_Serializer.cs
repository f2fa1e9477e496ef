/*
 * Registers the four packing functions for CompositeRequirementMode with PurrNet, so values of
 * this type can be written and read either whole or as deltas.
 */
using PurrNet.Packing;

namespace Gameplay.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static partial class Gameplay_CompositeRequirementMode_Serializer
    {
        /// <summary>
        /// The RegisterPackers attribute marks this method as a PurrNet registration hook. Nothing
        /// here calls it directly, and Preserve on the class keeps Unity's code stripping from
        /// removing it.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Gameplay.CompositeRequirementMode>.RegisterWriter(Write);
            var delta = new DeltaWriteFunc<global::Gameplay.CompositeRequirementMode>(WriteDelta);
            DeltaPacker<global::Gameplay.CompositeRequirementMode>.RegisterWriter(delta);
            NativeDeltaPacker<global::Gameplay.CompositeRequirementMode>.RegisterWriter(delta);
            Packer<global::Gameplay.CompositeRequirementMode>.RegisterReader(Read);
            var deltaRead = new DeltaReadFunc<global::Gameplay.CompositeRequirementMode>(ReadDelta);
            DeltaPacker<global::Gameplay.CompositeRequirementMode>.RegisterReader(deltaRead);
            NativeDeltaPacker<global::Gameplay.CompositeRequirementMode>.RegisterReader(deltaRead);
        }
    }
}
