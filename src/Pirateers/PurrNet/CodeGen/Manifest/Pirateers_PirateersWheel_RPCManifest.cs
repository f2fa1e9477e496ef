/*
 * Registers PirateersWheel's TurnServerRpc at index 1 and ExitServerRpc at index 2 with PurrNet's
 * Manifest. Both share RPCType 0, Channel 2 and the all-false booleans that PirateersStation's
 * InputServerRpc also uses.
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
public static class Pirateers_PirateersWheel_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersWheel), 1, RPCSignature.Make((RPCType)0, (Channel)2, false, false, false, false, false, "TurnServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersWheel), 2, RPCSignature.Make((RPCType)0, (Channel)2, false, false, false, false, false, "ExitServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
