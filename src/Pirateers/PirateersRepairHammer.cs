using UnityEngine;

namespace Pirateers
{
    public sealed class PirateersRepairHammer : MonoBehaviour { }
}
