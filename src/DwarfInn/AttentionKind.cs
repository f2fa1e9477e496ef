using PurrNet;
using PurrNet.Packing;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>Social drawing of notice: jump up and down, or bump shoulders.</summary>
    public enum AttentionKind : byte
    {
        Jump,
        Bump
    }
}
