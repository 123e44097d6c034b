// Stand-in for the outside Velrovia library: a small working replacement written from this project's callers.
using System;

namespace Velrovia
{
    /// <summary>
    /// Writes each message as one line to the console's error stream.
    /// </summary>
    public static class Log
    {
        public static void Debug(string category, string text) => Write("Debug", category, text);
        public static void Info(string category, string text) => Write("Info", category, text);
        public static void Warning(string category, string text) => Write("Warning", category, text);
        public static void Error(string category, string text) => Write("Error", category, text);

        private static void Write(string level, string category, string text)
        {
            Console.Error.WriteLine("[" + level + "] " + category + ": " + text);
        }
    }
}
