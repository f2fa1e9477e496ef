using Interaction;

namespace Pirateers
{
    public sealed class PirateersStation : NetworkInteraction
    {
        public bool IsOccupied => false;
        public string LeaveNoun => null;
    }
}
