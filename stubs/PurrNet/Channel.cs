// Replacement for PurrNet's transport channels: only named by RPC attributes, as nothing is sent.
namespace PurrNet.Transports
{
    public enum Channel
    {
        ReliableOrdered = 0
    }
}
