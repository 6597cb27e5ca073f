// Part of the plain Unity stand-in (stubs/UnityEngine), written from the game's calls: not Unity's source.
// Time: advanced by the stand-in's EngineLoop once a frame; deltaTime is clamped to maximumDeltaTime and scaled by timeScale.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        private static double s_time, s_unscaledTime;

        public static float timeScale { get; set; } = 1f;
        private const float maximumDeltaTime = 1f / 3f;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time => (float)s_time;
        public static float unscaledTime => (float)s_unscaledTime;
        public static double unscaledTimeAsDouble => s_unscaledTime;
        public static int frameCount { get; private set; }
        public static double realtimeSinceStartupAsDouble => s_clock.Elapsed.TotalSeconds;

        internal static void Reset()
        {
            s_time = s_unscaledTime = 0;
            frameCount = 0;
            deltaTime = unscaledDeltaTime = 0f;
            timeScale = 1f;
        }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = Mathf.Min(dt, maximumDeltaTime) * timeScale;
            s_unscaledTime += dt;
            s_time += deltaTime;
        }
    }
}
