// 代替厂商框架 Basic.Framework 的日志类（stub）：只含本程序调用的成员。
// 日志按日期写入 程序目录\Log\yyyy\yyyyMMdd\ 下，正是 AutoClearDebugLogPath 清理的目录结构。
using System;
using System.IO;

namespace Basic.Framework.Utils.Log
{
    /// <summary>
    /// 日志帮助类
    /// </summary>
    public static class LogHelper
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// 错误日志
        /// </summary>
        public static void Error(string msg)
        {
            Write("Error", msg);
        }

        /// <summary>
        /// 异常日志
        /// </summary>
        public static void Error(Exception ex)
        {
            Write("Error", ex.Message + "\r\n" + ex.StackTrace);
        }

        /// <summary>
        /// 提示日志
        /// </summary>
        public static void Info(string msg)
        {
            Write("Info", msg);
        }

        /// <summary>
        /// 调试日志
        /// </summary>
        public static void Debug(string msg)
        {
            Write("Debug", msg);
        }

        private static void Write(string level, string msg)
        {
            try
            {
                DateTime now = DateTime.Now;
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", now.ToString("yyyy"), now.ToString("yyyyMMdd"));
                lock (_lock)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, level + ".log"), now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
