// Stand-in harness for Unity's player loop: the host drives frames on game time (not wall time).
using System;

namespace UnityEngine.StandIn
{
    public static class Loop
    {
        /// <summary>Raised at the start of every frame, after Time and input have moved on.</summary>
        public static event Action BeforeFrame;

        /// <summary>Runs one frame: Start (once), Update, coroutines, LateUpdate, OnGUI, end-of-frame coroutines, destruction.</summary>
        public static void Frame(float seconds = 1f / 30f)
        {
            Time.Advance(seconds);
            Keys.NextFrame();
            BeforeFrame?.Invoke();
            Engine.StartPending();
            Engine.Broadcast("Update");
            Engine.RunInvokes();
            Engine.RunCoroutines(false);
            Engine.Broadcast("LateUpdate");
            Gui.Pass();
            Engine.RunCoroutines(true);
            Engine.FlushDestroyed();
        }

        /// <summary>Runs frames of <paramref name="step"/> seconds until <paramref name="seconds"/> of game time have passed.</summary>
        public static void Run(float seconds, float step = 1f / 30f)
        {
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / step - 1e-4));
            for (int i = 0; i < frames; i++) Frame(step);
        }

        /// <summary>Shuts down as the player does: Application.quitting, then OnApplicationQuit on every behaviour.</summary>
        public static void Quit()
        {
            Application.RaiseQuitting();
            Engine.Broadcast("OnApplicationQuit");
        }
    }
}
