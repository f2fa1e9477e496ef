/*
 * Holds sea weather shared by all peers. The server keeps a start state, a target state and a
 * start time in synced variables, and every peer blends them against the shared water clock. On
 * the server, Update follows the session phase: it resets to clear weather at Nassau and, while
 * sailing, picks a new kind from the mission seed every 65 seconds through Change. Static shelter
 * and hurricane helpers turn a position into the factors used by water amplitude and wind.
 */
using PurrNet;
using System;
using UnityEngine;
using UnityEngine.Scripting;

namespace Pirateers
{
    [Serializable]
    public struct PirateersWeatherState : PurrNet.Packing.IPurrEquatable<PirateersWeatherState>
    {
        public float waves, wind, rain, snow, mist, visibility, cold;
        public Color sky;
        /// <summary>
        /// Mathf.Lerp and Color.Lerp clamp t to 0..1, so Blend never extrapolates.
        /// </summary>
        public static PirateersWeatherState Blend(PirateersWeatherState a, PirateersWeatherState b, float t) => new PirateersWeatherState
        {
            waves = Mathf.Lerp(a.waves,b.waves,t), wind = Mathf.Lerp(a.wind,b.wind,t),
            rain = Mathf.Lerp(a.rain,b.rain,t), snow = Mathf.Lerp(a.snow,b.snow,t),
            mist = Mathf.Lerp(a.mist,b.mist,t), visibility = Mathf.Lerp(a.visibility,b.visibility,t),
            cold = Mathf.Lerp(a.cold,b.cold,t), sky = Color.Lerp(a.sky,b.sky,t)
        };
        /// <summary>
        /// Compares every field exactly, so any float difference counts as unequal.
        /// </summary>
        public bool PurrEquals(PirateersWeatherState other) => other.waves == waves && other.wind == wind &&
            other.rain == rain && other.snow == snow && other.mist == mist && other.visibility == visibility &&
            other.cold == cold && other.sky == sky;
    }

    [PreserveAttribute]
    public sealed class PirateersWeather : NetworkBehaviour
    {
        public PirateersWeatherProfile[] profiles;
        public float transitionSeconds = 12;
        public SyncVar<PirateersWeatherState> from = new SyncVar<PirateersWeatherState>();
        public SyncVar<PirateersWeatherState> to = new SyncVar<PirateersWeatherState>();
        public SyncVar<double> started = new SyncVar<double>();
        public SyncVar<PirateersWeatherKind> kind = new SyncVar<PirateersWeatherKind>(PirateersWeatherKind.Clear);
        /// <summary>
        /// x and y give where the near ramp along z starts and how long it is; z and w give where
        /// the far ramp ends and how long it is. See DockShelter.
        /// </summary>
        public static readonly Vector4 ShelterBounds = new Vector4(25,55,800,70);
        /// <summary>
        /// Hurricane centre at x,z = 115,430, with its radius of 65 in the z component.
        /// </summary>
        public static readonly Vector4 HurricaneArea = new Vector4(115,430,65,0);
        public static PirateersWeather Current { get; private set; }
        public PirateersWeatherState State => Evaluate(from.value,to.value,started.value,PirateersWater.Seconds,transitionSeconds);
        /// <summary>
        /// Normalises elapsed time by a duration of at least .01, clamps it, then applies
        /// smoothstep. With duration 12 and 3 seconds elapsed, t = .25 eases to .15625.
        /// </summary>
        public static PirateersWeatherState Evaluate(PirateersWeatherState a, PirateersWeatherState b, double start, double now, float duration)
        {
            float t = Mathf.Clamp01((float)(now-start)/Mathf.Max(.01f,duration));
            return PirateersWeatherState.Blend(a,b,t*t*(3-2*t));
        }
        void Awake() => Current = this;
        protected override void OnSpawned()
        {
            if (isServer && profiles != null && profiles.Length > 0 && profiles[0])
            {
                // Start and target are equal, so State holds the first profile's state until the
                // first Change.
                from.value = to.value = profiles[0].state;
                started.value = PirateersWater.Seconds;
            }
        }
        public bool Change(PirateersWeatherKind target)
        {
            if (!isServer || profiles == null) return false;
            var next = Array.Find(profiles, p => p && p.kind == target); if (!next) return false;
            // Starting from the current blended State lets a change made mid-transition continue
            // from the present weather instead of jumping.
            from.value = State; to.value = next.state;
            started.value = PirateersWater.Seconds; kind.value = target;
            return true;
        }
        PirateersPhase priorPhase; double nextChange; int sequence;
        void Update()
        {
            var session = PirateersSessionState.Current;
            // Only the spawned server drives weather, and nothing happens while the session is
            // transitioning.
            if (!isSpawned || !isServer || !session || session.IsTransitioning) return;
            if (priorPhase != session.phase.value)
            {
                priorPhase = session.phase.value;
                if (priorPhase == PirateersPhase.AtNassau) Change(PirateersWeatherKind.Clear);
                if (priorPhase == PirateersPhase.Sailing)
                {
                    sequence = 0;
                    nextChange = PirateersWater.Seconds + 25;
                }
            }
            if (session.phase.value != PirateersPhase.Sailing || PirateersWater.Seconds < nextChange) return;
            var board = session.GetComponent<PirateersMissionBoard>();
            // Seeded from the board seed, or 731 without a board, plus 157 per pick, so a given
            // seed yields the same weather order each voyage. The same kind can be picked again.
            var selection = new System.Random((board ? board.seed.value : 731) + sequence++ * 157);
            Change(new[] {
                PirateersWeatherKind.Clear, PirateersWeatherKind.Rain,
                PirateersWeatherKind.Snow, PirateersWeatherKind.Mist,
                PirateersWeatherKind.Storm
            }[selection.Next(5)]);
            nextChange = PirateersWater.Seconds + 65;
        }
        public static float Shelter(Vector3 point) =>
            !PirateersSessionState.Current || PirateersSessionState.Current.phase.value == PirateersPhase.AtNassau || PirateersSessionState.Current.phase.value == PirateersPhase.Offline || PirateersSessionState.Current.phase.value == PirateersPhase.Returning
                ? 0 : DockShelter(point);
        /// <summary>
        /// Product of two ramps on z: 0 at z 25 rising to 1 at 80, and 1 up to 730 falling to 0 at
        /// 800. For example, z 52.5 gives .5.
        /// </summary>
        public static float DockShelter(Vector3 point) =>
            Mathf.Clamp01((point.z-ShelterBounds.x)/ShelterBounds.y)*Mathf.Clamp01((ShelterBounds.z-point.z)/ShelterBounds.w);
        /// <summary>
        /// Linear falloff from 1 at the centre to 0 at radius 65, scaled by shelter. For example,
        /// 32.5 units away with shelter 1 gives .5.
        /// </summary>
        public float HurricaneWeight(Vector3 point) =>
            Shelter(point) <= 0 ? 0 : Mathf.Clamp01(1-Vector2.Distance(new Vector2(point.x,point.z),new Vector2(HurricaneArea.x,HurricaneArea.y))/HurricaneArea.z)*Shelter(point);
        public Vector3 WindAt(Vector3 point)
        {
            float shelter=Shelter(point); float vortex = HurricaneWeight(point);
            var fromCentre = new Vector3(point.x-HurricaneArea.x,0,point.z-HurricaneArea.y);
            fromCentre.y=0;
            // The swirl is the horizontal tangent around the centre, falling back to Vector3.right
            // at the centre, where no direction exists.
            var swirl=fromCentre.sqrMagnitude>.01f?Vector3.Cross(Vector3.up,fromCentre.normalized):Vector3.right;
            var direction = new Vector3(.65f,0,.35f).normalized;
            // Base wind blows along a fixed heading, scaled by state wind and shelter, with a ±20%
            // sine gust on the shared clock. Up to 10 units of swirl are added near the hurricane.
            return direction*State.wind*shelter*(1+.2f*Mathf.Sin((float)PirateersWater.Seconds*.7f)) + swirl*vortex*10;
        }
        protected override void OnDestroy() { if (Current==this) Current=null; base.OnDestroy(); }
    }
}
