// Stand-in for Mosaic.Audios' service: plays a request on an emitter object placed at its position and tracks it by a handle; no sound.
using Mosaic.Audios.Runtime.Core.Handles.Abstractions;
using Mosaic.Audios.Runtime.Core.Requests.Abstractions;
using UnityEngine;

namespace Mosaic.Audios.Runtime
{
    public interface IAudioService
    {
        IAudioHandle Play(AudioRequest request);
    }

    public static class AudioSystem
    {
        static IAudioService service;
        public static IAudioService Service => service ??= new AudioService();
    }

    /// <summary>The object a request plays on.</summary>
    public class AudioEmitter : MonoBehaviour
    {
        AudioSource source;
        public AudioSource AudioSource => source;
        internal void Hold(AudioSource audioSource) => source = audioSource;
    }

    sealed class AudioService : IAudioService
    {
        /// <summary>The clip's length is unknown here: a non-looping request counts as playing for this long.</summary>
        const float OneShotSeconds = 1;

        public IAudioHandle Play(AudioRequest request)
        {
            var go = new GameObject("Audio " + request.Key);
            go.transform.position = request.SourceData?.Position ?? Vector3.zero;
            AudioEmitter emitter = go.AddComponent<AudioEmitter>();
            emitter.Hold(go.AddComponent<AudioSource>());
            bool loop = request.SourceData != null && request.SourceData.Loop;
            if (!loop) Object.Destroy(go, OneShotSeconds);
            return new AudioHandle(request, emitter, loop ? double.PositiveInfinity : Time.timeAsDouble + OneShotSeconds);
        }
    }

    sealed class AudioHandle : IAudioHandle
    {
        readonly double endTime;
        bool stopped;

        public AudioHandle(AudioRequest request, AudioEmitter emitter, double endTime)
        {
            Request = request;
            Emitter = emitter;
            this.endTime = endTime;
        }

        public AudioRequest Request { get; }
        public AudioEmitter Emitter { get; }
        public bool IsActive => !stopped && Emitter && Time.timeAsDouble < endTime;

        public void Stop()
        {
            if (stopped) return;
            stopped = true;
            if (Emitter) Object.Destroy(Emitter.gameObject);
        }

        /// <summary>Nothing is audible, so a changed volume changes nothing.</summary>
        public void UpdateVolume() { }
    }
}
