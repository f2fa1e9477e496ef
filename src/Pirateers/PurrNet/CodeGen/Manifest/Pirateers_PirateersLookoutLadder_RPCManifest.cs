/*
 * Registers three PirateersLookoutLadder RPCs with PurrNet's Manifest at indices 1 to 3.
 * ClimbServerRpc and DetachServerRpc share one argument set, and JumpTargetRpc uses another.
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
public static class Pirateers_PirateersLookoutLadder_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    // ClimbServerRpc and DetachServerRpc also appear in PirateersSwingRope, at indices 2 and 3 and
    // registered under that type, with the same all-false boolean arguments.
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersLookoutLadder), 1, RPCSignature.Make((RPCType)0, (Channel)2, false, false, false, false, false, "ClimbServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersLookoutLadder), 2, RPCSignature.Make((RPCType)0, (Channel)2, false, false, false, false, false, "DetachServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersLookoutLadder), 3, RPCSignature.Make((RPCType)2, (Channel)2, false, false, false, true, false, "JumpTargetRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
