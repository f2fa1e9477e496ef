/*
 * Plays mechanism sounds through the active instance, which is the most recently enabled one.
 * Events share a 0.15 s throttle, play at the given point, and use lightly randomised pitch.
 */
namespace Pirateers
{
    using Mosaic.Audios.Runtime;
    using Mosaic.Audios.Runtime.Core.Requests.Abstractions;
    using UnityEngine;

    // Wheel and drum events stay silent; knots, anchors and latches bypass the throttle.
    public sealed class PirateersMechanismAudio : MonoBehaviour
    {
        public AudioClip rope, wheel, knot, drum, anchor;
        private float next;
        private static PirateersMechanismAudio current;

        private void OnEnable() => current = this;
        private void OnDisable() { if (current == this) current = null; }

        public static void Emit(Vector3 point, string kind)
        {
            // The exempt kinds still push next forward when they play. A knot therefore still
            // blocks a rope sound that follows within 0.15 s.
            if (!current || AudioSystem.Service == null || !(kind == "Knot" || kind == "Anchor" || kind == "Latch") && Time.unscaledTime < current.next) return;
            AudioClip clip = current.SelectClip(kind);
            // Kinds without a clip return before next is set, so silent events never use up the
            // throttle window.
            if (!clip) return;
            current.next = Time.unscaledTime + .15f;
            AudioSystem.Service.Play(new AudioRequest
            {
                Key = "Pirateers/" + kind, ChannelKey = "SFX", Clip = clip,
                SourceData = new AudioSourceData { Position = point, SpatialBlend = 1, MinDistance = 2, MaxDistance = 25,
                    DopplerLevel = 0, Pitch = Random.Range(.96f, 1.04f), BaseVolume = kind == "Latch" ? .06f : .09f }
            });
        }

        private AudioClip SelectClip(string kind)
        {
            switch (kind)
            {
                case "Wheel": case "Drum": return null;
                case "Knot": return knot;
                case "Anchor": case "Latch": return anchor;
                default: return rope;
            }
        }
    }
}
