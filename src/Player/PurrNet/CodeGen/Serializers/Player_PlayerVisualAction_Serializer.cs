/*
 * Registers PlayerVisualAction with PurrNet. Write and Read become full-value packers, and
 * WriteDelta and ReadDelta, each wrapped in a delegate, become delta packers.
 */
using PurrNet.Packing;

namespace Player.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL, UnityEngine.Scripting.Preserve]
    public static partial class Player_PlayerVisualAction_Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::Player.PlayerVisualAction>.RegisterWriter(Write);
            var delta = new DeltaWriteFunc<global::Player.PlayerVisualAction>(WriteDelta);
            DeltaPacker<global::Player.PlayerVisualAction>.RegisterWriter(delta);
            NativeDeltaPacker<global::Player.PlayerVisualAction>.RegisterWriter(delta);
            // Readers mirror the writers above one for one. A packer given a writer without a
            // matching reader could write values it cannot read back.
            Packer<global::Player.PlayerVisualAction>.RegisterReader(Read);
            var deltaRead = new DeltaReadFunc<global::Player.PlayerVisualAction>(ReadDelta);
            DeltaPacker<global::Player.PlayerVisualAction>.RegisterReader(deltaRead);
            NativeDeltaPacker<global::Player.PlayerVisualAction>.RegisterReader(deltaRead);
        }
    }
}
