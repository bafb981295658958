// Stand-in for UnityEngine's Application, Debug, SystemInfo and Profiler: log callbacks, quitting and plausible machine facts.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;

        public static string consoleLogPath { get; set; } = "";
        /// <summary>
        /// Settable here. In Unity it is read-only and comes from the player settings.
        /// </summary>
        public static string version { get; set; } = "1.0";
        /// <summary>
        /// Always true here, whereas Unity reports whether the player window has focus.
        /// </summary>
        public static bool isFocused => true;

        public static void OpenURL(string url) => StandIn.App.LastOpenedUrl = url;
        public static void Quit() => StandIn.App.QuitRequested = true;
        /// <summary>
        /// The exit code is ignored.
        /// </summary>
        public static void Quit(int exitCode) => StandIn.App.QuitRequested = true;

        internal static void RaiseQuitting() => quitting?.Invoke();

        internal static void Log(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }
    }

    // Unity keeps Application.onBeforeRender's handlers here; ModSwitch looks it up by name.
    internal static class BeforeRenderHelper
    {
        private struct OrderBlock
        {
            internal int order;
            internal Action callback;
        }

        private static readonly List<OrderBlock> s_OrderBlocks = new List<OrderBlock>();
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message?.ToString() ?? "Null", Environment.StackTrace, LogType.Log);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Application.Log(message?.ToString() ?? "Null", Environment.StackTrace, LogType.Warning);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Application.Log(message?.ToString() ?? "Null", Environment.StackTrace, LogType.Error);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception)
            => Application.Log(exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Fixed sizes in megabytes, where Unity reports the machine's real memory.
        /// </summary>
        public static int systemMemorySize => 16384;
        public static int graphicsMemorySize => 4096;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => "Stand-in CPU";
        public static string graphicsDeviceName => "Stand-in GPU";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }
}

namespace UnityEngine.StandIn
{
    public static class App
    {
        /// <summary>The last URL the code asked Application.OpenURL to open; nothing is opened.</summary>
        public static string LastOpenedUrl { get; internal set; }

        /// <summary>Set once Application.Quit has been called; the process is not ended.</summary>
        public static bool QuitRequested { get; internal set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>
        /// Counts only this process's managed heap, where Unity reports the memory its own
        /// allocators have reserved.
        /// </summary>
        public static long GetTotalReservedMemoryLong() => GC.GetTotalMemory(false);
    }
}
