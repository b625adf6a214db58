// Stand-in for Fleck's FleckLog / LogLevel: log lines of the WebSocket server, written to standard error
// when their level reaches FleckLog.Level.
using System;

namespace Fleck
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }

    public static class FleckLog
    {
        public static LogLevel Level = LogLevel.Info;

        internal static void Write(LogLevel level, string message, Exception ex = null)
        {
            if (level < Level)
            {
                return;
            }
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, message, ex == null ? "" : " " + ex);
        }
    }
}
