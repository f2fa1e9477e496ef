/*
 * Registers PirateersHarpoonBolt's SplashObserversRpc at index 0 and ImpactObserversRpc at index 1
 * with PurrNet's Manifest, using identical arguments. PirateersPistolBullet also registers an
 * ImpactObserversRpc, at index 0 of that type.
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
public static class Pirateers_PirateersHarpoonBolt_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersHarpoonBolt), 0, RPCSignature.Make((RPCType)1, (Channel)2, true, false, false, true, false, "SplashObserversRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersHarpoonBolt), 1, RPCSignature.Make((RPCType)1, (Channel)2, true, false, false, true, false, "ImpactObserversRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
