/*
 * Registers three PirateersHarpoon RPCs with PurrNet's Manifest at indices 1 to 3. InputServerRpc
 * comes first, followed by two ObserversRpc entries that share one argument set.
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
public static class Pirateers_PirateersHarpoon_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersHarpoon), 1, RPCSignature.Make((RPCType)0, (Channel)2, false, false, false, false, false, "InputServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    // The names ShotObserversRpc and KnotObserversRpc also appear under PirateersEnemyActor,
    // PirateersPistol and PirateersRopeControl. Each of those registrations is keyed to its own
    // type.
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersHarpoon), 2, RPCSignature.Make((RPCType)1, (Channel)2, true, false, false, true, false, "ShotObserversRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersHarpoon), 3, RPCSignature.Make((RPCType)1, (Channel)2, true, false, false, true, false, "KnotObserversRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
