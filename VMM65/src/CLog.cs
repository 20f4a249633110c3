using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace VMM65
{
    public enum LogLevel
    {
        LOG_LVL_DEBUG = 0,
        LOG_LVL_INFO = 1,
        LOG_LVL_WARN = 2,
        LOG_LVL_ERROR = 3,
    }

    /// <summary>
    /// The per-thread task log. Init opens the task's log for the calling thread, which stays that
    /// thread's log until ClearUp; dicMethods names the method a thread runs, which is the log of a
    /// thread that has no task log. AddMapping sends the lines of a worker thread to the log of a
    /// task id or of such a thread; ClearUp removes a thread's entries and its task's. Lines of other threads go to
    /// the service log. The logs are &lt;LogDirectory&gt;/&lt;name&gt;.log, and a log's name is also its trace id.
    /// </summary>
    public static class CLog
    {
        public static readonly Dictionary<int, string> dicMethods = new Dictionary<int, string>();
        private static readonly Dictionary<int, int> dicMapping = new Dictionary<int, int>();
        private static readonly Dictionary<int, string> dicTasks = new Dictionary<int, string>();
        private static readonly Dictionary<int, string> dicLogs = new Dictionary<int, string>();
        private static readonly object s_fileLock = new object();

        public static string LogDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", "VMM");

        public static void Init(long startTime, int taskId, string kind)
        {
            string name = kind + "_" + taskId + "_" + startTime;
            lock (dicMethods)
            {
                dicLogs[Environment.CurrentManagedThreadId] = name;
                dicTasks[taskId] = name;
            }
        }

        public static void AddMapping(int threadId, int taskId)
        {
            lock (dicMethods)
            {
                dicMapping[threadId] = taskId;
            }
        }

        public static void ClearUp(int threadId)
        {
            lock (dicMethods)
            {
                string name;
                if (dicLogs.TryGetValue(threadId, out name))
                {
                    foreach (int taskId in dicTasks.Where(t => t.Value == name).Select(t => t.Key).ToList())
                    {
                        dicTasks.Remove(taskId);
                    }
                }
                dicLogs.Remove(threadId);
                dicMethods.Remove(threadId);
                dicMapping.Remove(threadId);
            }
        }

        public static string GetTraceId()
        {
            string name = Current();
            return name ?? "T" + Environment.CurrentManagedThreadId;
        }

        public static void WriteLine(string message)
        {
            Write("INFO", message);
        }

        public static void WriteLine(string message, LogLevel level)
        {
            Write(level.ToString().Replace("LOG_LVL_", ""), message);
        }

        public static void WriteLine(string message, MethodBase method)
        {
            Write("INFO", (method == null ? "" : "[" + (method.DeclaringType == null ? "" : method.DeclaringType.Name + ".") + method.Name + "] ") + message);
        }

        public static void WriteLine(string message, string srcFile, int line)
        {
            Write("INFO", message + " (" + srcFile + ":" + line + ")");
        }

        public static void WriteRunTime(string message)
        {
            Write("TIME", message);
        }

        /// <summary>
        /// A line that another process already formatted (VMDiskCore): written as it is.
        /// </summary>
        public static void WriteRawData(string line)
        {
            Append(Current(), line);
        }

        private static string Current()
        {
            int threadId = Environment.CurrentManagedThreadId;
            lock (dicMethods)
            {
                string name;
                if (dicLogs.TryGetValue(threadId, out name) || dicMethods.TryGetValue(threadId, out name))
                {
                    return name;
                }

                int target;
                if (!dicMapping.TryGetValue(threadId, out target))
                {
                    return null;
                }

                if (dicTasks.TryGetValue(target, out name) || dicLogs.TryGetValue(target, out name) || dicMethods.TryGetValue(target, out name))
                {
                    return name;
                }
                return null;
            }
        }

        private static void Write(string level, string message)
        {
            Append(Current(), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + Environment.CurrentManagedThreadId + "] " + level + " " + message);
        }

        private static void Append(string name, string line)
        {
            string path = Path.Combine(LogDirectory, (name ?? "VMM65") + ".log");
            try
            {
                lock (s_fileLock)
                {
                    Directory.CreateDirectory(LogDirectory);
                    File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch (Exception)
            {
                // a log that cannot be written does not stop the task
            }
        }
    }
}
