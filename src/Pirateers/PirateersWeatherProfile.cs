/*
 * Asset pairing a weather kind with the weather state values for it.
 */
using UnityEngine;

namespace Pirateers
{
    [CreateAssetMenu(menuName = "Project S/Pirateers/Weather profile")]
    public sealed class PirateersWeatherProfile : ScriptableObject { public PirateersWeatherKind kind; public PirateersWeatherState state; }
}
