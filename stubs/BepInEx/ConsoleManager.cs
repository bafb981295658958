// Stand-in for BepInEx.ConsoleManager: the console writer, found by name next to ConsoleLogListener.
using System;
using System.IO;

namespace BepInEx
{
    public static class ConsoleManager
    {
        public static TextWriter ConsoleStream => Console.Out;
    }
}
