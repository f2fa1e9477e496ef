/*
 * Names three ship controls: helm, sail and anchor.
 */
using Actors;
using PurrNet;
using UnityEngine;

namespace Pirateers
{
    public enum ShipControl
    {
        Helm,
        Sail,
        Anchor
    }
}
