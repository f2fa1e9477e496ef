/*
 * Voice chat network contract: a local deafen flag, and relaying of indexed, timestamped frame
 * bytes.
 */
using System;
using Actors;
using Gameplay;
using PurrNet;
using UnityEngine;

namespace MetaVoiceChat.NetProviders
{
    public interface INetProvider
    {
        bool IsLocalPlayerDeafened { get; }
        void RelayFrame( int index, double timestamp, ReadOnlySpan< byte > data );
    }
}
