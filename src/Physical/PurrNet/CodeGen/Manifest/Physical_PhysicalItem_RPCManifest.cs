/*
 * Registers four PhysicalItem RPCs with PurrNet's Manifest at indices 0 to 3, pairing each with an
 * RPCSignature.Make result. The two TargetRpc entries share one argument set and the two
 * ObserversRpc entries share another. Within each pair, the name string is the only difference.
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
public static class Physical_PhysicalItem_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    // Channel 3 appears only on these two snapshot entries and on RagdollHandle's two entries.
    // Every other registration in these manifests passes Channel 2.
    global::PurrNet.Manifest.RegisterRPC(typeof(PhysicalItem), 0, RPCSignature.Make((RPCType)2, (Channel)3, false, false, false, true, false, "ThrowSnapshotTargetRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PhysicalItem), 1, RPCSignature.Make((RPCType)2, (Channel)3, false, false, false, true, false, "DragSnapshotTargetRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PhysicalItem), 2, RPCSignature.Make((RPCType)1, (Channel)2, true, false, false, true, false, "HandlingObserversRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PhysicalItem), 3, RPCSignature.Make((RPCType)1, (Channel)2, true, false, false, true, false, "PlaySwingObserversRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
