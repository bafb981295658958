// Stand-in harness for the keyboard behind UnityEngine.Input.
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    public static class Keys
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();
        private static readonly List<KeyCode> pressQueue = new List<KeyCode>();
        private static readonly List<KeyCode> holdQueue = new List<KeyCode>();
        private static readonly List<KeyCode> releaseQueue = new List<KeyCode>();
        private static readonly List<KeyCode> releaseNext = new List<KeyCode>();

        /// <summary>The key goes down in the next frame and up in the frame after.</summary>
        public static void Press(KeyCode key) => pressQueue.Add(key);

        /// <summary>The key goes down in the next frame and stays down until Release.</summary>
        public static void Hold(KeyCode key) => holdQueue.Add(key);

        /// <summary>The key goes up in the next frame.</summary>
        public static void Release(KeyCode key) => releaseQueue.Add(key);

        internal static void NextFrame()
        {
            Down.Clear();
            Up.Clear();
            Input.inputString = "";
            foreach (var k in releaseNext) Lift(k);
            releaseNext.Clear();
            foreach (var k in releaseQueue) Lift(k);
            releaseQueue.Clear();
            foreach (var k in holdQueue) Push(k);
            holdQueue.Clear();
            foreach (var k in pressQueue)
            {
                Push(k);
                releaseNext.Add(k);
            }
            pressQueue.Clear();
        }

        private static void Push(KeyCode k)
        {
            if (!Held.Add(k)) return;
            Down.Add(k);
            char c = Character(k);
            if (c != '\0') Input.inputString += c;
            Gui.QueueKey(k, c);
        }

        private static void Lift(KeyCode k)
        {
            if (Held.Remove(k)) Up.Add(k);
        }

        /// <summary>
        /// Shift and keyboard layout are not consulted, so each key always yields the same
        /// character, while Unity's inputString gives what the keyboard actually types, such as
        /// upper case with Shift held.
        /// </summary>
        internal static char Character(KeyCode k)
        {
            if (k >= KeyCode.A && k <= KeyCode.Z) return (char)k;
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return (char)('0' + (k - KeyCode.Alpha0));
            return k switch
            {
                KeyCode.Space => ' ',
                KeyCode.Return or KeyCode.KeypadEnter => '\n',
                KeyCode.Backspace => '\b',
                _ => '\0',
            };
        }
    }
}
