/*
 * Registers PirateersRepairStation's WorkServerRpc at index 0 and StrikeObserversRpc at index 1
 * with PurrNet's Manifest. The two signatures differ in RPCType (0 and 1). They also differ in the
 * first and fourth booleans, which are false for the ServerRpc and true for the ObserversRpc.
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
public static class Pirateers_PirateersRepairStation_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersRepairStation), 0, RPCSignature.Make((RPCType)0, (Channel)2, false, false, false, false, false, "WorkServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersRepairStation), 1, RPCSignature.Make((RPCType)1, (Channel)2, true, false, false, true, false, "StrikeObserversRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
