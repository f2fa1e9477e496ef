using Physical;
using Player;
using PurrNet;

namespace DwarfInn
{
    /// <summary>The inn mode's fists: the interaction controller plays a punch and hands a picked-up item back to it.</summary>
    public class InnUnarmedCombat : NetworkBehaviour
    {
        PlayerVisualAction playing;
        PhysicalItem returning;
        public void PlayLocal(PlayerVisualAction action) => playing = action;
        public void BeginPickupReturn(PhysicalItem item) => returning = item;
    }
}
