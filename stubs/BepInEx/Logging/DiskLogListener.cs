// Stand-in for BepInEx.Logging.DiskLogListener: writes each log event to <root>/BepInEx/LogOutput.log, started fresh each run.
using System.IO;

namespace BepInEx.Logging
{
    public class DiskLogListener : ILogListener
    {
        private readonly StreamWriter _writer;

        public DiskLogListener()
        {
            // Started fresh each run, as BepInEx does; shared so the log can be read while it is being written.
            var file = new FileStream(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"),
                FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            _writer = new StreamWriter(file) { AutoFlush = true };
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (_writer) _writer.WriteLine(eventArgs.ToString());
        }

        public void Dispose()
        {
            lock (_writer) _writer.Dispose();
        }
    }
}
