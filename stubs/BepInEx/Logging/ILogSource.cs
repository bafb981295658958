// Stand-in for BepInEx.Logging.ILogSource: a named origin of log events.
using System;

namespace BepInEx.Logging
{
    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
    }
}
