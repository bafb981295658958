// Stand-in for BepInEx.Logging.ILogListener: a sink that receives every log event.
using System;

namespace BepInEx.Logging
{
    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }
}
