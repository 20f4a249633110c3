/*
 * Sends log text through P/Invoke to a native logger, tagged with a trace ID that InitLog stores
 * for the current async flow. WriteInfo, WriteError and WriteInfos all end in WriteToPipe, and the
 * caller-info attributes fill in the caller's file and line. The constructor creates a Log\hyperV
 * folder beside the application folder and keeps its path in LogDir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Security.Permissions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WELBELOR.HyperV.Common
{
    public class LogManager
    {
        private static object lockObj = new object();


        private static LogManager instance = null;
        private string LogDir = "";
        [DllImport("Logger64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern void SetCurrentThreadLogTraceId(string traceId);
        [DllImport("Logger64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern void RecordLogPipe(string traceId, int logType, string file, int line, string message);

        // 用于存储当前线程的日志追踪ID
        private static AsyncLocal<string> _currentTraceId = new AsyncLocal<string>();

        /// <summary>
        /// Double-checked lock: the outer test skips locking once the instance exists, and the
        /// inner test stops two threads that both saw null from each building one.
        /// </summary>
        public static LogManager Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (lockObj)
                    {
                        if (instance == null)
                        {
                            instance = new LogManager();
                        }
                    }
                }
                return instance;
            }
        }
        public LogManager()
        {
            string path = AppDomain.CurrentDomain.BaseDirectory;
            // Example: a base directory of D:\App\bin\ is trimmed to D:\App\bin, then its last
            // segment is cut, giving D:\App and logs under D:\App\Log\hyperV. A base directory at
            // a drive root leaves no separator to cut, and Substring throws.
            if (path.EndsWith(Path.DirectorySeparatorChar.ToString())) path = path.Substring(0, path.Length - 1);
            path = path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar));
            var logPath = Path.Combine(path, "Log");
            if (!Directory.Exists(logPath)) Directory.CreateDirectory(logPath);
           
            LogDir = Path.Combine(logPath, "hyperV");
            if (!Directory.Exists(LogDir)) Directory.CreateDirectory(LogDir);
        }
        public void InitLog(string traceId)
        {
            // AsyncLocal keeps the ID for this flow and the flows it starts; a value set inside a
            // child flow does not come back to the caller.
            _currentTraceId.Value = traceId;
        }
        private void WriteToPipe(string type, string method, string content, [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            try
            {
                // Only the file name of the caller's path is sent, so a caller in
                // ...\src\Worker.cs logs as Worker.cs; exceptions from the native call are
                // swallowed so that logging does not throw into callers.
                RecordLogPipe(_currentTraceId.Value, 17, Path.GetFileName(filePath), lineNumber, content);
            }
            catch (Exception) {
            }
        }
        public void WriteInfo(string method, string message, [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            WriteToPipe("INFO", method, message, filePath, lineNumber);
        }
        public void WriteError(string method, string message, [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {

        
            WriteToPipe("ERROR", method, message, filePath, lineNumber);
        }
        public void WriteInfos(string method, List<string> messages, [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            
            // Messages are joined one per line; a null list makes string.Join throw here, outside
            // the guarded call.
            var messages1 = string.Join(Environment.NewLine, messages);
            WriteToPipe("INFO", method, messages1, filePath, lineNumber);
        }
    }
}
