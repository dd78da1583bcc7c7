/*
 * Stand-in for the Unity engine: only the color type and the clock that the mod uses.
 */
using System.Diagnostics;

namespace UnityEngine
{
    public struct Color
    {
        public float r;
        public float g;
        public float b;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        // Real seconds since the start, unaffected by any time scale.
        public static float unscaledTime => (float)Clock.Elapsed.TotalSeconds;
    }
}
