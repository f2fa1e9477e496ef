using Physical;
using Player;
using PurrNet;

namespace DwarfInn
{
    /// <summary>The inn mode's fists: the interaction controller plays a punch and hands a picked-up item back to it.</summary>
    public class InnUnarmedCombat : NetworkBehaviour
    {
        public PlayerVisualAction LastAction { get; private set; }
        public PhysicalItem ReturningPickup { get; private set; }
        public void PlayLocal(PlayerVisualAction action) => LastAction = action;
        public void BeginPickupReturn(PhysicalItem item) => ReturningPickup = item;
    }
}
