/*
 * Carries an operation's outcome: an error code and text, a path, a target IQN, disk number and
 * device path, a disk space value and log lines.
 */
using System.Collections.Generic;

namespace WELBELOR.HyperV.Common
{
    public  class ATResponse
    {
        public ATResponse()
        {
            // Logs starts as an empty list, so callers can append without a null check.
            Logs = new List<string>();
        }
        public int IError { get; set; }
        public string ErrText { get; set; }
        public string Path { get; set; }

        public string TargetIQN { get; set; }

        public int DiskNumber { get; set; }

        public string DevicePath { get; set; }

        public double DiskSpace { get; set; }
        public List<string> Logs { get; set; }
    }
}
