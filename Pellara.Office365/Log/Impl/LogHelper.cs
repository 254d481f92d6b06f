/*
 * Builds tab-separated log line prefixes and finds the folder that log files go in.
 * GetPrefixMessage gathers the time, the level letter from LogLevelHelper, the thread, task and
 * parent-thread ids when the static MultiThreadEnabled switch is on, then the optional module and
 * depth, the message and the formatted text. GetLogFolder either returns the path it is given or
 * builds and creates a Logs/Office365Log folder two levels above the Office365 bin folder.
 */
namespace Pellara.Office365.Log.Impl
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using Pellara.Office365.Exchange.Progress;
    using Pellara.Office365.Exchange.Util;

    internal static class StringEx
    {
        /// <summary>
        /// Null gives an empty string, and each CR or LF becomes one space, so "a\r\nb" becomes "a
        /// b" and the entry stays on one line.
        /// </summary>
        internal static string RemoveRN(this string message)
        {
            if (message == null)
            {
                return "";
            }
            return message.Replace('\r', ' ').Replace('\n', ' ');
        }
    }


    public class LogHelper
    {
        public const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        public const string blank = "\t";

        /// <summary>
        /// This is a static switch shared by all callers; turning it off drops up to three columns,
        /// so the later columns shift left.
        /// </summary>
        public static bool MultiThreadEnabled = true;

        /// <summary>
        /// 第一部分， 时间
        /// 第二部分为日志级别
        /// 第三部分为非空的线程号
        /// 第四部分为非空的task号
        /// 第五部分为非空父线程号。
        /// 第六部分为非空log模块
        /// 第七部分为非空层级信息
        /// 第八部分为非空message
        /// 第九部分为非空format
        /// </summary>
        public static string GetPrefixMessage(LogLevel level, string message, string module, int? innerLevel, string format,
            params object[] args)
        {
            var parts = new List<string>(10);
            parts.Add(DateTime.Now.ToString(TimeFormat));
            parts.Add(LogLevelHelper.GetLevelString(level));
            if (MultiThreadEnabled)
            {
                parts.Add(Thread.CurrentThread.ManagedThreadId.ToString("D4"));
                // Outside a task Task.CurrentId is null, so the column shows "0000"; D4 pads ids,
                // so thread 7 shows as "0007".
                parts.Add(Task.CurrentId.HasValue ? Task.CurrentId.Value.ToString("D4") : ("0000"));
                if (!string.IsNullOrEmpty(ThreadData.ParentThreadId))
                {
                    parts.Add(ThreadData.ParentThreadId);
                }
            }
            if (!string.IsNullOrEmpty(module))
            {
                parts.Add(module);
            }
            if (innerLevel.HasValue)
            {
                // The pad width is twice the level, so level 3 prints as "000003".
                parts.Add(innerLevel.Value.ToString($"D{innerLevel.Value*2}"));
            }
            // The message column is added even when the message is null or empty, and Join writes
            // null as an empty string.
            parts.Add(message);
            if (!string.IsNullOrEmpty(format))
            {
                // Without args the format is used as literal text, so braces in it are never
                // parsed.
                if (args == null || args.Length == 0)
                {
                    parts.Add(StringEx.RemoveRN(format));
                }
                else
                {
                    parts.Add(StringEx.RemoveRN(string.Format(format, args)));
                }

            }
            return string.Join(LogHelper.blank, parts.ToArray());
        }

        /// <summary>
        /// 得到一个Logs/Office365Log/ 的文件路径
        /// </summary>
        /// <returns></returns>
        public static string GetLogFolder(string logPath)
        {
            // A non-empty logPath is returned unchanged and is neither checked nor created.
            if (string.IsNullOrEmpty(logPath))
            {
                string path = AssemblyPathUtil.GetOffice365BinFolder(true);
                path = IOEx.PathCombine(path, "..");
                path = IOEx.PathCombine(path, "..");
                path = IOEx.PathCombine(path, "Logs");
                path = IOEx.PathCombine(path, "Office365Log");
                path = Path.GetFullPath(path);

                if (!IOEx.DirectoryExist(path, false))
                {
                    IOEx.CreateDirectory(path, false);
                }
                return path;
            }
            return logPath;
        }
    }
}
