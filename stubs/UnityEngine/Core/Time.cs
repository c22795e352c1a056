// Stand-in for Unity's UnityEngine.Time (advanced by EngineLoop.Step).

namespace UnityEngine
{
    public static class Time
    {
        static double s_Realtime;   // jamais remis à zéro, comme dans Unity
        static float s_Time, s_UnscaledTime, s_DeltaTime, s_UnscaledDeltaTime, s_FixedTime, s_FixedUnscaledTime, s_LevelLoadTime;
        static float s_SmoothDelta = 1f / 60f;
        static bool s_InFixed;

        public static float time => s_InFixed ? s_FixedTime : s_Time;
        public static double timeAsDouble => time;
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        public static float fixedTime => s_FixedTime;
        public static double fixedTimeAsDouble => s_FixedTime;
        public static float fixedUnscaledTime => s_FixedUnscaledTime;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        /// <summary>
        /// Grows only by the frame deltas passed to BeginFrame, not by wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_Realtime;
        public static double realtimeSinceStartupAsDouble => s_Realtime;
        public static float timeSinceLevelLoad => s_Time - s_LevelLoadTime;
        public static float smoothDeltaTime => s_SmoothDelta;
        public static bool inFixedTimeStep => s_InFixed;
        /// <summary>
        /// Only stored: in Unity a nonzero value makes game time advance by 1/captureFramerate per
        /// frame, which this stub never does.
        /// </summary>
        public static int captureFramerate { get; set; }

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            s_UnscaledDeltaTime = dt;
            s_UnscaledTime += dt;
            s_Realtime += dt;   // le jeu tourne en temps réel : ce temps suit les images
            s_DeltaTime = System.Math.Min(dt, maximumDeltaTime) * timeScale;
            s_Time += s_DeltaTime;
            s_SmoothDelta = s_SmoothDelta * 0.8f + s_DeltaTime * 0.2f;
        }
        internal static void BeginFixedStep()
        {
            s_FixedTime += fixedDeltaTime;
            s_FixedUnscaledTime += fixedDeltaTime;
            s_InFixed = true;
        }
        internal static void EndFixedStep() { s_InFixed = false; }
        internal static void MarkLevelLoad() { s_LevelLoadTime = s_Time; }
        internal static void Reset()
        {
            s_Time = s_UnscaledTime = s_DeltaTime = s_UnscaledDeltaTime = s_FixedTime = s_FixedUnscaledTime = s_LevelLoadTime = 0f;
            frameCount = 0; timeScale = 1f; fixedDeltaTime = 0.02f; s_InFixed = false;
        }
    }
}
