/*
 * Registers PirateersHarpoonReel's PulseServerRpc and StopServerRpc with PurrNet's Manifest at
 * indices 1 and 2, so numbering here starts at 1. Both entries pass all five booleans as false.
 * This argument set differs from PirateersHands' ServerRpc entries only in the second boolean.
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
public static class Pirateers_PirateersHarpoonReel_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersHarpoonReel), 1, RPCSignature.Make((RPCType)0, (Channel)2, false, false, false, false, false, "PulseServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersHarpoonReel), 2, RPCSignature.Make((RPCType)0, (Channel)2, false, false, false, false, false, "StopServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
