/*
 * Registers one RPC, WoodImpactObserversRpc at index 0 of EmbeddedWeapon, with PurrNet's Manifest,
 * pairing the type and index with a signature that RPCSignature.Make builds from fixed literal
 * arguments.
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
public static class Physical_EmbeddedWeapon_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    global::PurrNet.Manifest.RegisterRPC(typeof(EmbeddedWeapon), 0, RPCSignature.Make((RPCType)1, (Channel)2, true, false, false, true, false, "WoodImpactObserversRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
