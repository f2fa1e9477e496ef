/*
 * Byte enum of Pirateers item kinds, from tools and weapons to ship parts and treasure. Values
 * follow declaration order, starting at Rope = 0.
 */
using PurrNet.Packing;
using UnityEngine;

namespace Pirateers
{
    public enum PirateersItemKind : byte
    {
        Rope,
        Wood,
        Hammer,
        Rum,
        Pistol,
        Cutlass,
        Cartridge,
        Cannonball,
        PowderCharge,
        Cannon,
        Harpoon,
        CargoExpansion,
        Sail,
        Anchor,
        Treasure,
        Compass,
        Map,
        Spyglass,
        HarpoonBolt,
        Torch,
        Bucket,
        BoardingPlank,
        RumCarrier,
    }
}
