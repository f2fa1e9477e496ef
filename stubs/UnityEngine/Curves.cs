// Stand-in for the Unity engine: curves and colour gradients (UnityEngine.AnimationCurve, Gradient, GradientColorKey, GradientAlphaKey).
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// AnimationCurve keeps its keys as parallel time and value arrays and interpolates linearly
    /// between them. Unity's tangent-based curves give the same values only for straight segments
    /// such as those Linear makes. Gradient samples its red, green, blue and alpha keys separately
    /// through the same sampler.
    /// </summary>
    public class AnimationCurve
    {
        float[] times = new float[0];
        float[] values = new float[0];

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve { times = new[] { timeStart }, values = new[] { valueStart } };
            if (timeStart > timeEnd) return Linear(timeEnd, valueEnd, timeStart, valueStart);
            return new AnimationCurve { times = new[] { timeStart, timeEnd }, values = new[] { valueStart, valueEnd } };
        }

        public float Evaluate(float time) => Sample(times, values, time);

        // Piecewise linear through the keys (times ascending), held flat before the first and after the last.
        internal static float Sample(float[] times, float[] values, float time)
        {
            int n = times.Length;
            if (n == 0) return 0;
            if (time <= times[0]) return values[0];
            if (time >= times[n - 1]) return values[n - 1];
            int i = 1;
            while (times[i] < time) i++;
            float span = times[i] - times[i - 1];
            float t = span > 0 ? (time - times[i - 1]) / span : 1;
            return values[i - 1] + (values[i] - values[i - 1]) * t;
        }
    }

    public struct GradientColorKey
    {
        internal Color color;
        internal float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        internal float alpha;
        internal float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys.OrderBy(k => k.time).ToArray();
            this.alphaKeys = alphaKeys.OrderBy(k => k.time).ToArray();
        }

        public Color Evaluate(float time)
        {
            int n = colorKeys.Length;
            var times = new float[n];
            var r = new float[n];
            var g = new float[n];
            var b = new float[n];
            for (int i = 0; i < n; i++)
            {
                times[i] = colorKeys[i].time;
                r[i] = colorKeys[i].color.r;
                g[i] = colorKeys[i].color.g;
                b[i] = colorKeys[i].color.b;
            }
            var alphaTimes = new float[alphaKeys.Length];
            var alphas = new float[alphaKeys.Length];
            for (int i = 0; i < alphaKeys.Length; i++) { alphaTimes[i] = alphaKeys[i].time; alphas[i] = alphaKeys[i].alpha; }
            float a = alphaKeys.Length == 0 ? 1 : AnimationCurve.Sample(alphaTimes, alphas, time);
            if (n == 0) return new Color(1, 1, 1, a);
            return new Color(AnimationCurve.Sample(times, r, time), AnimationCurve.Sample(times, g, time), AnimationCurve.Sample(times, b, time), a);
        }
    }
}
