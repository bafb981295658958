// Stand-in for UnityEngine's Time, Input, Screen and Cursor: game time moved only by the harness loop.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            deltaTime = seconds * timeScale;
            unscaledTime += seconds;
            // Advances only with the harness loop, while Unity reads the real clock, which also
            // moves within a frame.
            realtimeSinceStartup += seconds;
            time += deltaTime;
            frameCount++;
        }
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => Keys.Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Keys.Down.Contains(key);
        public static string inputString { get; internal set; } = "";
        /// <summary>Screen pixels with the origin at the bottom left, as Unity reports it.</summary>
        public static Vector3 mousePosition { get; internal set; } = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        public static Vector2 mouseScrollDelta { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed here, while Unity reports the current window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
