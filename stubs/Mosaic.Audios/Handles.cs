// Stand-in for Mosaic.Audios' handles: what the service hands back for a request it plays.
using Mosaic.Audios.Runtime.Core.Requests.Abstractions;

namespace Mosaic.Audios.Runtime.Core.Handles.Abstractions
{
    public interface IAudioHandle
    {
        bool IsActive { get; }
        AudioEmitter Emitter { get; }
        AudioRequest Request { get; }
        void Stop();
        void UpdateVolume();
    }
}
