/*
 * Session vocabulary: solo or LAN mode, connection state, player or spectator role, and reasons a
 * join is denied.
 */
using PurrNet;
using Actors;
using PurrNet.Modules;
using UnityEngine;

namespace Session
{
    public enum SessionMode
    {
        Solo,
        LanHost,
        LanClient
    }

    public enum SessionState
    {
        Offline,
        Connecting,
        Lobby,
        Loading,
        InGame
    }

    public enum SessionRole : byte
    {
        Player,
        Spectator
    }

    /// <summary>
    /// Byte-backed, unlike SessionMode and SessionState.
    /// </summary>
    public enum SessionJoinDenial : byte
    {
        InvalidRequest,
        PlayerSlotsFull,
        SpectatorSlotsFull,
        RunAlreadyStarted
    }
}
