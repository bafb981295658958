// Stand-in for BepInEx.Logging.ConsoleLogListener: writes each log event to the console.
using System.Runtime.CompilerServices;

namespace BepInEx.Logging
{
    public class ConsoleLogListener : ILogListener
    {
        // Patched by the plug-in by name (ChatSpamPatches binds the parameter eventArgs).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            ConsoleManager.ConsoleStream?.WriteLine(eventArgs.ToString());
        }

        public void Dispose() { }
    }
}
