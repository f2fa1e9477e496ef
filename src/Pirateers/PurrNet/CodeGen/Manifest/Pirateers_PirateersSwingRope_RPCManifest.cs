/*
 * Registers four PirateersSwingRope RPCs with PurrNet's Manifest at indices 1 to 4. The first
 * three are ServerRpc entries that share one argument set, and ReleaseTargetRpc uses another.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;
using PurrNet;
using PurrNet.Packing;
using PurrNet.Transports;
namespace Pirateers.PurrNet.CodeGen.Manifest {
[global::PurrNet.Packing.GeneratedByIL]
[Preserve]
public static class Pirateers_PirateersSwingRope_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    // PushServerRpc, ClimbServerRpc and DetachServerRpc pass all five booleans as false. The last
    // two names match PirateersLookoutLadder's entries at indices 1 and 2.
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersSwingRope), 1, RPCSignature.Make((RPCType)0, (Channel)2, false, false, false, false, false, "PushServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersSwingRope), 2, RPCSignature.Make((RPCType)0, (Channel)2, false, false, false, false, false, "ClimbServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersSwingRope), 3, RPCSignature.Make((RPCType)0, (Channel)2, false, false, false, false, false, "DetachServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    // ReleaseTargetRpc passes RPCType 2 with Channel 2. This is the same pair as the other
    // TargetRpc entries outside PhysicalItem and RagdollHandle.
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersSwingRope), 4, RPCSignature.Make((RPCType)2, (Channel)2, false, false, false, true, false, "ReleaseTargetRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
