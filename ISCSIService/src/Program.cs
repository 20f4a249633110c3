/*
 * Starts the iSCSI target Windows service and holds one shared append-mode log writer for the rest
 * of the service. OpenLogFile swaps in a new writer, CloseLogFile releases it, and OnLogEntry
 * writes one line per entry: time, severity, source and message. All three take the same lock, so
 * a write never meets a writer being closed. Entries that arrive while no log is open are dropped.
 */
using System;
using System.IO;
using System.ServiceProcess;
using Utilities;

namespace ISCSIService
{
    internal static class Program
    {
        private static StreamWriter m_logWriter = null;
        private static object m_logSyncLock = new object();

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new IscsiTargetService()
            };
            ServiceBase.Run(ServicesToRun);
        }

        /// <summary>
        /// Opens the log file for appending; a log open already is closed first.
        /// </summary>
        public static bool OpenLogFile(string logFilePath)
        {
            lock (m_logSyncLock)
            {
                // The lock is reentrant, so this nested call does not deadlock.
                CloseLogFile();
                try
                {
                    m_logWriter = new StreamWriter(logFilePath, true);
                    m_logWriter.AutoFlush = true;
                    return true;
                }
                catch
                {
                    // The old writer is already closed, so later entries are dropped until a log
                    // opens again.
                    return false;
                }
            }
        }

        public static void CloseLogFile()
        {
            lock (m_logSyncLock)
            {
                if (m_logWriter != null)
                {
                    m_logWriter.Close();
                    m_logWriter = null;
                }
            }
        }

        public static void OnLogEntry(string source, string message)
        {
            // Stamps the entry with local time and Information severity.
            OnLogEntry(null, new LogEntry(DateTime.Now, Severity.Information, source, message));
        }

        public static void OnLogEntry(object sender, LogEntry entry)
        {
            lock (m_logSyncLock)
            {
                if (m_logWriter != null)
                {
                    m_logWriter.WriteLine("{0} {1} [{2}] {3}", entry.Time.ToString("yyyy-MM-dd HH:mm:ss"), entry.Severity, entry.Source, entry.Message);
                }
            }
        }
    }
}
