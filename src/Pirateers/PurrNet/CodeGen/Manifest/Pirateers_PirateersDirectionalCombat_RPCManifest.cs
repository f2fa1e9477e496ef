/*
 * Registers three PirateersDirectionalCombat RPCs with PurrNet's Manifest at indices 0 to 2,
 * pairing each type and index with an RPCSignature.Make result. The three entries pass three
 * different RPCType cast values: 0, 2 and 1.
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
public static class Pirateers_PirateersDirectionalCombat_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersDirectionalCombat), 0, RPCSignature.Make((RPCType)0, (Channel)2, false, true, false, false, false, "AttackServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    // Unlike the TargetRpc entries of PhysicalItem and RagdollHandle, this one passes Channel 2,
    // the same channel as the ServerRpc and ObserversRpc entries beside it.
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersDirectionalCombat), 1, RPCSignature.Make((RPCType)2, (Channel)2, false, false, false, true, false, "AttackResultTargetRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersDirectionalCombat), 2, RPCSignature.Make((RPCType)1, (Channel)2, true, false, false, true, false, "ClashObserversRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
