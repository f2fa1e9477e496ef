/*
 * Registers ExplosionObserversRpc at index 0 of PirateersHazards with PurrNet's Manifest. Its
 * RPCSignature.Make arguments are the same ones that every ObserversRpc registration in these
 * manifests passes.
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
public static class Pirateers_PirateersHazards_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersHazards), 0, RPCSignature.Make((RPCType)1, (Channel)2, true, false, false, true, false, "ExplosionObserversRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
