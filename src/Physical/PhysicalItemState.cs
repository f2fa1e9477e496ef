/*
 * Byte enum of a physical item's handling state, from Free to Socketed.
 */
using Interaction;
using Player;
using PurrNet;
using PurrNet.Packing;
using UnityEngine;

namespace Physical
{
    public enum PhysicalItemState : byte
    {
        Free,
        Carried,
        CoCarried,
        Dragged,
        Socketed
    }
}
