/*
 * Picks push-to-talk or open-mic voice transmission.
 */
using PurrNet;
using UnityEngine;

namespace Voice
{
    public enum VoiceTransmissionMode
    {
        PushToTalk,
        OpenMic
    }
}
