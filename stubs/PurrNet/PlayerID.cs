// Replacement for PurrNet's PlayerID and RPCInfo: the host is default(PlayerID); another player is another id; an RPC's sender is the local player unless set.
using System;
using UnityEngine;

namespace PurrNet
{
    [Serializable]
    public struct PlayerID : IEquatable<PlayerID>
    {
        [SerializeField] ushort playerId;

        /// <summary>Host input: another player than the host.</summary>
        public PlayerID(ushort id) => playerId = id;

        public bool Equals(PlayerID other) => playerId == other.playerId;
        public override bool Equals(object obj) => obj is PlayerID other && Equals(other);
        public override int GetHashCode() => playerId;
        public override string ToString() => "PlayerID:" + playerId;
        public static bool operator ==(PlayerID a, PlayerID b) => a.playerId == b.playerId;
        public static bool operator !=(PlayerID a, PlayerID b) => a.playerId != b.playerId;
    }

    /// <summary>What an RPC receives about its call; left at its default it names the local player, whose client made the call, as sender.</summary>
    public struct RPCInfo
    {
        PlayerID? from;

        public PlayerID sender
        {
            get => from ?? (NetworkManager.main ? NetworkManager.main.localPlayer : default);
            set => from = value;
        }
    }
}
