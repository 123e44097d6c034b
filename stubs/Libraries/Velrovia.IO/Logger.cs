// Stand-in for the outside Velrovia.IO library: a small working replacement written from this project's callers.
using System;
using System.Text;

namespace Velrovia.IO
{
    /// <summary>
    /// Writes each message as one line to the console's error stream.
    /// </summary>
    public static class Logger
    {
        [ThreadStatic]
        private static StringBuilder stringBuilder;

        /// <summary>
        /// Returns this thread's shared StringBuilder, cleared.
        /// </summary>
        public static StringBuilder AcquireStringBuilder()
        {
            if (stringBuilder == null)
                stringBuilder = new StringBuilder();
            stringBuilder.Clear();
            return stringBuilder;
        }

        public static void Log(LogCategory category, string type, string text)
        {
            Console.Error.WriteLine("[" + category + "] " + type + ": " + text);
        }

        public static void Log(LogCategory category, string type, StringBuilder text)
        {
            Log(category, type, text == null ? null : text.ToString());
        }
    }
}
