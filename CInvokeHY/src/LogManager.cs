/*
 * Appends timestamped entries to a daily text file under a Log\hyperV folder beside the
 * application's base directory. A lazily created singleton fixes the folder once. Each write opens
 * the file, appends a block and closes it, and any I/O failure is swallowed so logging never
 * throws to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CInvokeHY
{
    class LogManager
    {
       
        static private LogManager instance = null;
        /// <summary>
        /// Double-checked locking: the lock is taken only while no instance exists, and the second
        /// null test stops two threads that both saw null from creating two instances.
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
                return LogManager.instance;
            }
        }

        private string LogDir = "";

        public LogManager()
        {
            string binDir = AppDomain.CurrentDomain.BaseDirectory;
            // A trailing backslash is trimmed before Log is appended; for example, "C:\app\"
            // becomes "C:\app".
            if (binDir.EndsWith("\\")) binDir = binDir.Substring(0, binDir.Length - 1);
         

            //首先检查能否创建在bin目录下
            string logDir = Path.Combine(binDir, "Log");
            try
            {
                if (!Directory.Exists(logDir)) Directory.CreateDirectory(logDir);
                // Each level is created separately because hyperV sits inside Log.
                logDir = Path.Combine(logDir, "hyperV");
                if (!Directory.Exists(logDir)) Directory.CreateDirectory(logDir);
                LogDir = logDir;
            }
            catch
            {
                // If creation failed, the same path is still used and creation is tried once more;
                // if that also fails, later writes fail and are silently ignored.
                LogDir = Path.Combine(binDir, "Log\\hyperV");
                if (!Directory.Exists(LogDir))
                {
                    try { System.IO.Directory.CreateDirectory(LogDir); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Guards only the singleton creation; writes are not locked.
        /// </summary>
        private static object lockObj = new object();
        public void WriteInfo(string method,string message)
        {
                // One file per day, named HYInfo_ plus the year-month-day of the write; info,
                // error and batch entries all share this file.
                string strFile = this.LogDir + "\\HYInfo_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
                DateTime time = DateTime.Now;
                try
                {
                    StreamWriter writer = new StreamWriter(strFile, true);
                    writer.WriteLine("");
                    writer.WriteLine("----------------------------");
                    // "hh" is the 12-hour clock with no AM/PM marker, so 3 PM is written as 03.
                    writer.WriteLine(time.ToString("yyyy-MM-dd hh:mm:ss"));
                    writer.WriteLine(method);
                    writer.WriteLine(message);
                    writer.Close();
                }
                catch {

                }
            
        }
        /// <summary>
        /// Same layout and same file as WriteInfo, so errors are told apart only by the method and
        /// message text.
        /// </summary>
        public void WriteError(string method,string message)
        {
                string strFile = this.LogDir + "\\HYInfo_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
                DateTime time = DateTime.Now;
                try
                {
                    StreamWriter writer = new StreamWriter(strFile, true);
                    writer.WriteLine("");
                    writer.WriteLine("----------------------------");
                    writer.WriteLine(time.ToString("yyyy-MM-dd hh:mm:ss"));
                    writer.WriteLine(method);
                    writer.WriteLine(message);
                    writer.Close();
                }
                catch { }
        }


        /// <summary>
        /// Writes one header and then each message on its own line, so a whole call's log list
        /// appears as one block.
        /// </summary>
        public void WriteInfos( string method, List<string> messages)
        {
                string strFile = this.LogDir + "\\HYInfo_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
                DateTime time = DateTime.Now;
                try
                {
                    StreamWriter writer = new StreamWriter(strFile, true);
                    writer.WriteLine("");
                    writer.WriteLine("----------------------------");
                    writer.WriteLine(time.ToString("yyyy-MM-dd hh:mm:ss"));
                    writer.WriteLine(method);
                    foreach (string msg in messages) writer.WriteLine(msg);
                    writer.Close();


                }
                catch { }
        }
    }
}
