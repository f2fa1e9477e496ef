using Interaction;

namespace Pirateers
{
    /// <summary>Paid consumables a player carries: in the hands or stowed in the slots.</summary>
    public static class PirateersSupplies
    {
        /// <summary>A paid, uninstalled item of that kind with at least one unit to give.</summary>
        public static bool Valid(PirateersItem item, PirateersItemKind kind) =>
            item && item.definition && item.definition.kind == kind && !item.Unpaid && !item.installed.value && item.AvailableUnits > 0;

        /// <summary>The first valid item of that kind in the player's hands, then in the slots.</summary>
        public static PirateersItem Find(InteractionController player, PirateersItemKind kind)
        {
            if (!player) return null;
            PirateersItem found = null;
            for (var hand = 0; hand < 2 && !found; hand++) found = Usable(player.ItemInHand(hand), kind);
            for (var slot = 0; slot < player.SlotCount && !found; slot++) found = Usable(player.SlotItem(slot), kind);
            return found;
        }

        /// <summary>Uses one unit of the first item found; an item with nothing left is destroyed.</summary>
        public static bool Consume(InteractionController player, PirateersItemKind kind)
        {
            var item = Find(player, kind);
            if (!item || !item.Consume(1)) return false;
            if (item.units.value == 0) item.DestroyItem();
            return true;
        }

        static PirateersItem Usable(Physical.PhysicalItem item, PirateersItemKind kind)
        {
            var supply = item ? item.GetComponent<PirateersItem>() : null;
            return Valid(supply, kind) ? supply : null;
        }
    }
}
