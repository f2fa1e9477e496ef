/*
 * Registers three PirateersRopeControl RPCs with PurrNet's Manifest at indices 1 to 3, numbering
 * from 1. WorkServerRpc comes first, followed by PullObserversRpc and KnotObserversRpc, which
 * share one argument set.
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
public static class Pirateers_PirateersRopeControl_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    // WorkServerRpc is also PirateersRepairStation's index 0 entry. Both types pass the same
    // arguments for it, but here it sits at index 1 and is keyed to a different type.
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersRopeControl), 1, RPCSignature.Make((RPCType)0, (Channel)2, false, false, false, false, false, "WorkServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersRopeControl), 2, RPCSignature.Make((RPCType)1, (Channel)2, true, false, false, true, false, "PullObserversRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersRopeControl), 3, RPCSignature.Make((RPCType)1, (Channel)2, true, false, false, true, false, "KnotObserversRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
