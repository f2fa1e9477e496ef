/*
 * Registers InputServerRpc at index 0 of PirateersStation with PurrNet's Manifest.
 * PirateersHarpoon registers an InputServerRpc with identical arguments, but at index 1 of its own
 * type.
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
public static class Pirateers_PirateersStation_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersStation), 0, RPCSignature.Make((RPCType)0, (Channel)2, false, false, false, false, false, "InputServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
