using Interaction;

namespace Pirateers
{
    public static class PirateersSupplies
    {
        public static bool Valid(PirateersItem item, PirateersItemKind kind) => false;
        public static PirateersItem Find(InteractionController player, PirateersItemKind kind) => null;
        public static bool Consume(InteractionController player, PirateersItemKind kind) => false;
    }
}
