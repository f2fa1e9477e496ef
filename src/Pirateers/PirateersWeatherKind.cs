/*
 * Lists six weather kinds, numbered 0 to 5 in declared order.
 */
using PurrNet;
using PurrNet.Packing;
using UnityEngine;

namespace Pirateers
{
    public enum PirateersWeatherKind
    {
        Clear,
        Rain,
        Storm,
        Snow,
        Hurricane,
        Mist
    }
}
