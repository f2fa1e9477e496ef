/*
 * Registers RagdollHandle's DragSnapshotTargetRpc at index 0 and DragTensionTargetRpc at index 1
 * with PurrNet's Manifest, using identical arguments apart from the name. PhysicalItem also
 * registers a DragSnapshotTargetRpc, but at index 1 of its own type.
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
public static class Physical_RagdollHandle_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    global::PurrNet.Manifest.RegisterRPC(typeof(RagdollHandle), 0, RPCSignature.Make((RPCType)2, (Channel)3, false, false, false, true, false, "DragSnapshotTargetRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(RagdollHandle), 1, RPCSignature.Make((RPCType)2, (Channel)3, false, false, false, true, false, "DragTensionTargetRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
