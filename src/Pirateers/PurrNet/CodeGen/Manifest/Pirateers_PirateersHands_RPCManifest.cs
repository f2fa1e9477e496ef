/*
 * Registers twelve PirateersHands RPCs with PurrNet's Manifest at indices 0 to 11, with one
 * RegisterRPC call per index. Ten are ServerRpc entries that share one RPCSignature.Make argument
 * set. The two TargetRpc entries, at indices 3 and 8, share another set. Within each group, only
 * the name string changes from call to call.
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
public static class Pirateers_PirateersHands_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    // Each index from 0 to 11 appears exactly once in this method, and the index is passed
    // explicitly rather than taken from the call order.
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersHands), 0, RPCSignature.Make((RPCType)0, (Channel)2, false, true, false, false, false, "ReleaseTurkeyRopeServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersHands), 1, RPCSignature.Make((RPCType)0, (Channel)2, false, true, false, false, false, "BucketUseServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersHands), 2, RPCSignature.Make((RPCType)0, (Channel)2, false, true, false, false, false, "BeginServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    // This TargetRpc differs from the ServerRpc entries around it in three arguments: RPCType 2
    // instead of 0, false instead of true as the second boolean, and true instead of false as the
    // fourth.
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersHands), 3, RPCSignature.Make((RPCType)2, (Channel)2, false, false, false, true, false, "ResultTargetRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersHands), 4, RPCSignature.Make((RPCType)0, (Channel)2, false, true, false, false, false, "CancelServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersHands), 5, RPCSignature.Make((RPCType)0, (Channel)2, false, true, false, false, false, "BeginChargeServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersHands), 6, RPCSignature.Make((RPCType)0, (Channel)2, false, true, false, false, false, "CancelChargeServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    // ReleaseServerRpc is also the name of PirateersHandControl's index 0 entry. Here it sits at
    // index 7 of a different type, with true rather than false as its second boolean.
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersHands), 7, RPCSignature.Make((RPCType)0, (Channel)2, false, true, false, false, false, "ReleaseServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersHands), 8, RPCSignature.Make((RPCType)2, (Channel)2, false, false, false, true, false, "ReleaseResultTargetRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersHands), 9, RPCSignature.Make((RPCType)0, (Channel)2, false, true, false, false, false, "ExitStationServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    // InventoryServerRpc and ReloadServerRpc take the last two indices, 10 and 11, with the same
    // argument set as index 0.
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersHands), 10, RPCSignature.Make((RPCType)0, (Channel)2, false, true, false, false, false, "InventoryServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersHands), 11, RPCSignature.Make((RPCType)0, (Channel)2, false, true, false, false, false, "ReloadServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
