// Stand-in for BepInEx.Logging.Logger: the log sources and the listeners every event goes to.
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ILogSource> Sources { get; } = new List<ILogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        internal static void Deliver(object sender, LogEventArgs eventArgs)
        {
            // A copy, so a listener may add or remove listeners while the event is delivered.
            var listeners = new List<ILogListener>(Listeners);
            foreach (var listener in listeners) listener.LogEvent(sender, eventArgs);
        }
    }
}
