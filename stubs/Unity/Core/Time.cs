// Stand-in for the Unity engine: Time. A frame lasts a fixed step (1/60 s unless the host says
// otherwise); scaled time follows timeScale. Nothing here is Unity's own code.
namespace UnityEngine
{
    public static class Time
    {
        internal static float frameSeconds = 1f / 60f;

        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; private set; }

        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = frameSeconds;
            deltaTime = frameSeconds * timeScale;
            unscaledTime += unscaledDeltaTime;
            time += deltaTime;
        }

        internal static void Reset()
        {
            timeScale = 1f;
            deltaTime = unscaledDeltaTime = time = unscaledTime = 0f;
            frameCount = 0;
        }
    }
}
