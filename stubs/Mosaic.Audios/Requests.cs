// Stand-in for Mosaic.Audios' requests: what a caller asks the audio service to play, and how.
using UnityEngine;

namespace Mosaic.Audios.Runtime.Core.Requests.Abstractions
{
    public class AudioRequest
    {
        public string Key { get; set; }
        public string ChannelKey { get; set; }
        public AudioClip Clip { get; set; }
        public AudioSourceData SourceData { get; set; }
    }

    public class AudioSourceData
    {
        public Vector3 Position { get; set; }
        public float SpatialBlend { get; set; }
        public float BaseVolume { get; set; } = 1;
        public float MinDistance { get; set; } = 1;
        public float MaxDistance { get; set; } = 500;
        public float DopplerLevel { get; set; } = 1;
        public float Pitch { get; set; } = 1;
        public bool Loop { get; set; }
    }
}
