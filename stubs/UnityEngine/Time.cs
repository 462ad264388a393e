// Stand-in for UnityEngine's Time; StubHost.Frame advances it (Unity is not available here).
namespace UnityEngine
{
    public static partial class Time
    {
        private static double _time, _unscaledTime;

        public static int frameCount { get; private set; }
        public static float time => (float)_time;
        public static float unscaledTime => (float)_unscaledTime;
        /// <summary>
        /// Follows the summed frame steps, not the wall clock as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => (float)_unscaledTime;
        public static double realtimeSinceStartupAsDouble => _unscaledTime;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            _time += deltaTime;
            _unscaledTime += dt;
        }
    }
}
