/*
 * Appends timestamped, level-tagged lines to one file per day under Log in the application base
 * folder, creating the folder as needed. An exception adds a line break and its full ToString
 * text.
 */
using System;
using System.IO;

namespace EVMETOR.ESHOP5.Common
{
    /// <summary>
    /// 日志：按天写入程序目录下的 Log 文件夹
    /// </summary>
    public static class Logger
    {
        private static readonly object locker = new object();

        public static void Info(string message) { Write("INFO", message, null); }

        public static void Warn(string message) { Write("WARN", message, null); }

        public static void Error(string message) { Write("ERROR", message, null); }

        /// <summary>
        /// ex must not be null here, because ex.Message is read before Write's try block.
        /// </summary>
        public static void Error(Exception ex) { Write("ERROR", ex.Message, ex); }

        public static void Error(string message, Exception ex) { Write("ERROR", message, ex); }

        public static void LogNew(string message) { Write("INFO", message, null); }

        private static void Write(string level, string message, Exception ex)
        {
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
                Directory.CreateDirectory(dir);
                // The line's timestamp and the file name read the clock separately, so a line
                // written just before midnight can land in the next day's file.
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}{4}", DateTime.Now, level, message,
                    ex == null ? "" : Environment.NewLine, ex);
                // The lock serialises writers within this process only. The empty catch below
                // keeps a logging failure from ever reaching the caller.
                lock (locker)
                {
                    File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + ".log"), line + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
