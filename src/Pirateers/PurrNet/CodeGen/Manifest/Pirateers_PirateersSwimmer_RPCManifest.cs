/*
 * Registers ReportServerRpc at index 0 of PirateersSwimmer with PurrNet's Manifest. It passes true
 * as the second boolean, like PirateersHands' ServerRpc entries, rather than false like the
 * station entries.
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
public static class Pirateers_PirateersSwimmer_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersSwimmer), 0, RPCSignature.Make((RPCType)0, (Channel)2, false, true, false, false, false, "ReportServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
