using Interaction;

namespace Pirateers
{
    /// <summary>
    /// A post on a ship that one player mans for as long as they keep the input held, e.g. a gun
    /// crew's place. While someone mans it, the ship's own crew leaves it alone.
    /// </summary>
    public sealed class PirateersStation : NetworkInteraction
    {
        /// <summary>What the player mans, shown as the target's name; empty names the parent item.</summary>
        public string leaveNoun;

        public bool IsOccupied => ActiveUsers > 0;
        public string LeaveNoun => string.IsNullOrEmpty(leaveNoun) ? null : leaveNoun;
        public override InteractionMode Mode => InteractionMode.Continuous;
        public override bool IsActionable => base.IsActionable && !IsOccupied;
    }
}
