// Replacement for PurrNet's RPC attributes: an RPC is an ordinary method call that runs at once, so they only mark the method.
using System;
using PurrNet.Transports;

namespace PurrNet
{
    /// <summary>
    /// Only marks a method: ServerRpc keeps channel and requireOwnership but drops runLocally, and
    /// the other attributes keep no arguments.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerRpcAttribute : Attribute
    {
        public Channel channel;
        public bool requireOwnership;

        public ServerRpcAttribute(Channel channel = Channel.ReliableOrdered, bool runLocally = false, bool requireOwnership = true)
        {
            this.channel = channel;
            this.requireOwnership = requireOwnership;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ObserversRpcAttribute : Attribute
    {
        public ObserversRpcAttribute(Channel channel = Channel.ReliableOrdered, bool bufferLast = false, bool runLocally = false, bool requireServer = true, bool requireOwnership = false) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TargetRpcAttribute : Attribute
    {
        public TargetRpcAttribute(Channel channel = Channel.ReliableOrdered, bool bufferLast = false, bool runLocally = false, bool requireServer = true) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MakePublicAttribute : Attribute { }
}
