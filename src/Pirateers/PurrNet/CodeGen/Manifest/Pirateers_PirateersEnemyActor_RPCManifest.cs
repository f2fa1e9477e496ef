/*
 * Registers ShotObserversRpc at index 0 of PirateersEnemyActor with PurrNet's Manifest. Its
 * signature arguments match those of the ShotObserversRpc entries registered for PirateersHarpoon
 * and PirateersPistol.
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
public static class Pirateers_PirateersEnemyActor_RPCManifest {
[RegisterPackers(-1)]
public static void Register() {
    global::PurrNet.Manifest.RegisterRPC(typeof(PirateersEnemyActor), 0, RPCSignature.Make((RPCType)1, (Channel)2, true, false, false, true, false, "ShotObserversRpc", false, 5f, (CompressionLevel)0, false, false, (MTUBehaviour)0, false));
}
}
}
