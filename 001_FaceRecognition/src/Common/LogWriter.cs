/*
 * Appends timestamped lines to a per-day file under FaceLog in the program folder, with error
 * lines going to a separate _err file. Any failure while logging is swallowed, so logging never
 * throws to the caller.
 */
using System;
using System.IO;
using System.Text;

namespace FaceRecognition.Common
{
    /// <summary>
    /// 日志：程序目录下FaceLog文件夹，每天一个文件
    /// </summary>
    public static class LogWriter
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// 写日志
        /// </summary>
        /// <param name="msg">内容</param>
        /// <param name="isErr">是否写入错误日志</param>
        public static void WriteLog(string msg, bool isErr = false)
        {
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FaceLog");
                // Normal lines go to yyyy-MM-dd.log and error lines to yyyy-MM-dd_err.log. Both
                // names come from the local date at the moment of writing.
                string file = Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd") + (isErr ? "_err.log" : ".log"));
                lock (_lock)
                {
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    File.AppendAllText(file, DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                //日志失败不影响业务
            }
        }

        /// <summary>
        /// 写错误日志
        /// </summary>
        public static void WriteErrLog(string msg, Exception ex)
        {
            // A null exception logs only the message followed by the colon.
            WriteLog(msg + "：" + (ex == null ? string.Empty : ex.ToString()), true);
        }
    }
}
