using UnityEngine;

namespace Pirateers
{
    /// <summary>Marks an item as the repair hammer, which the hands hold at a repair station's grip.</summary>
    public sealed class PirateersRepairHammer : MonoBehaviour { }
}
