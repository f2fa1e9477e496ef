/*
 * Registers ReleaseServerRpc at index 0 of PirateersHandControl. Unlike PirateersHands' ServerRpc
 * entries, it passes false as the second boolean, which matches the station, rope and wheel
 * ServerRpc entries.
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
public static class Pirateers_PirateersHandControl_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersHandControl), 0, RPCSignature.Make((RPCType)0, (Channel)2, false, false, false, false, false, "ReleaseServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
