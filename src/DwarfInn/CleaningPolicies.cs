/*
 * Byte enums for what can be cleaned, how trash is disposed of, and which surfaces apply.
 */
using System;
using PurrNet;
using PurrNet.Packing;
using UnityEngine;

namespace DwarfInn
{
    public enum CleanableKind : byte
    {
        Dirt,
        Blood
    }

    public enum DisposalKind : byte
    {
        LightTrash,
        HeavyTrash
    }

    [Flags]
    public enum CleanSurface : byte
    {
        None = 0,
        Floor = 1,
        Wall = 2,
        /// <summary>
        /// Any is Floor|Wall (3), not a bit of its own.
        /// </summary>
        Any = 3
    }
}
