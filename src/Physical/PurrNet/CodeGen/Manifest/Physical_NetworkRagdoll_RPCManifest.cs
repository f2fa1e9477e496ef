/*
 * Registers NetworkRagdoll's two RPCs with PurrNet's Manifest: SetRagdolledServerRpc at index 0
 * and PlayLandingObserversRpc at index 1. Each call pairs the type and index with a signature from
 * RPCSignature.Make, and the two entries differ in their cast enum values and boolean flags.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;
using PurrNet;
using PurrNet.Packing;
using PurrNet.Transports;
namespace Physical.PurrNet.CodeGen.Manifest {
[global::PurrNet.Packing.GeneratedByIL]
[Preserve]
public static class Physical_NetworkRagdoll_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    global::PurrNet.Manifest.RegisterRPC(typeof(NetworkRagdoll), 0, RPCSignature.Make((RPCType)0, (Channel)2, false, true, false, false, false, "SetRagdolledServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(NetworkRagdoll), 1, RPCSignature.Make((RPCType)1, (Channel)2, true, false, false, true, false, "PlayLandingObserversRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
