// Stand-in for BepInEx.Logging.ManualLogSource: a named source whose messages go to every listener.
namespace BepInEx.Logging
{
    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// BepInEx raises a LogEvent event here, which this stub lacks.
        /// </summary>
        public void Log(LogLevel level, object data) => Logger.Deliver(this, new LogEventArgs(data, level, this));
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void Dispose() => Logger.Sources.Remove(this);
    }
}
