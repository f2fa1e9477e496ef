using Interaction;

namespace Pirateers
{
    public sealed class PirateersAnchorDrop : NetworkInteraction
    {
        public PirateersAnchorRope rope;
    }
}
