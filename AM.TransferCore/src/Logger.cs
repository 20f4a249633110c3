/*
 * Appends timestamped lines to log\transfer.log under the program's base folder through one shared
 * instance. WriteInfo and WriteError differ only in the level word they pass to Write. Creating
 * the instance and appending to the file both take the same lock, so lines written from parallel
 * connections don't interleave within the file.
 */
using System;
using System.IO;

namespace AM.TransferCore
{
    /// <summary>
    /// Singleton logger of the transfer parts (same shape as VMHelper.Logger); lines go to
    /// log\transfer.log under the program folder.
    /// </summary>
    public class Logger
    {
        private static Logger instance;
        private static object lockObj = new object();

        public static Logger Instance
        {
            get
            {
                // The outer test skips the lock once the instance exists. The inner test keeps two
                // threads that both saw null from each creating an instance.
                if (instance == null)
                {
                    lock (lockObj)
                    {
                        if (instance == null)
                        {
                            instance = new Logger();
                        }
                    }
                }
                return instance;
            }
        }

        public void WriteInfo(string method, string message)
        {
            Write("INFO", method, message);
        }

        public void WriteError(string method, string message)
        {
            Write("ERROR", method, message);
        }

        private void Write(string level, string method, string message)
        {
            // Any failure, such as a folder that can't be written, is swallowed, so a log call
            // never throws into its caller.
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
                lock (lockObj)
                {
                    // Runs on every write; it does nothing when the folder already exists.
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "transfer.log"), string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} {3}{4}", DateTime.Now, level, method, message, Environment.NewLine));
                }
            }
            catch
            {
            }
        }
    }
}
