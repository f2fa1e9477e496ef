/*
 * Registers PirateersSessionState's ReadyServerRpc at index 0 and FreezeObserversRpc at index 1
 * with PurrNet's Manifest. ReadyServerRpc passes false as its second boolean, like the station and
 * rope ServerRpc entries and unlike PirateersHands'.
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
public static class Pirateers_PirateersSessionState_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersSessionState), 0, RPCSignature.Make((RPCType)0, (Channel)2, false, false, false, false, false, "ReadyServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersSessionState), 1, RPCSignature.Make((RPCType)1, (Channel)2, true, false, false, true, false, "FreezeObserversRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
