/*
 * Registers PlaceObserversRpc at index 0 of PirateersShip with PurrNet's Manifest, using the same
 * RPCSignature.Make arguments as every other ObserversRpc registration in these manifests.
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
public static class Pirateers_PirateersShip_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersShip), 0, RPCSignature.Make((RPCType)1, (Channel)2, true, false, false, true, false, "PlaceObserversRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
