// Stand-in for the Utilities library of the iSCSI target the service is built on: the log entry its targets raise.
using System;

namespace Utilities
{
    public enum Severity
    {
        Critical,
        Error,
        Warning,
        Information,
        Verbose,
        Debug,
        Trace,
    }

    public class LogEntry : EventArgs
    {
        public DateTime Time { get; private set; }
        public Severity Severity { get; private set; }
        public string Source { get; private set; }
        public string Message { get; private set; }

        public LogEntry(DateTime time, Severity severity, string source, string message)
        {
            Time = time;
            Severity = severity;
            Source = source;
            Message = message;
        }
    }
}
