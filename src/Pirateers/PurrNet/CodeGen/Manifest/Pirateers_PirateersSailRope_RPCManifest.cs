/*
 * Registers PirateersSailRope's SailWorkServerRpc at index 4 and PullSoundObserversRpc at index 5
 * with PurrNet's Manifest, so numbering here begins at 4. The two entries use the same ServerRpc
 * and ObserversRpc argument sets seen in the other manifests.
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
public static class Pirateers_PirateersSailRope_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersSailRope), 4, RPCSignature.Make((RPCType)0, (Channel)2, false, false, false, false, false, "SailWorkServerRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersSailRope), 5, RPCSignature.Make((RPCType)1, (Channel)2, true, false, false, true, false, "PullSoundObserversRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
