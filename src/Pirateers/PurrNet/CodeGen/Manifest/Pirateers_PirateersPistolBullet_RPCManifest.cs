/*
 * Registers ImpactObserversRpc at index 0 of PirateersPistolBullet with PurrNet's Manifest, using
 * the argument set that every ObserversRpc entry shares. PirateersHarpoonBolt registers the same
 * name at index 1.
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
public static class Pirateers_PirateersPistolBullet_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersPistolBullet), 0, RPCSignature.Make((RPCType)1, (Channel)2, true, false, false, true, false, "ImpactObserversRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
