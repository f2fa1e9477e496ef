using Interaction;

namespace Pirateers
{
    public sealed class PirateersHarpoonLineAction : NetworkInteraction { }
}
