using System;
using PurrNet;
using UnityEngine;

namespace Pirateers
{
    public sealed class PirateersHazards : NetworkBehaviour
    {
        public event Action<Vector3, float, float> Explosion;
        public void Clear() { }
    }
}
