using PurrNet;

namespace Gameplay
{
    /// <summary>A workstation of another mode: the interaction controller can hold one as its station.</summary>
    public class Workstation : NetworkBehaviour { }
}
