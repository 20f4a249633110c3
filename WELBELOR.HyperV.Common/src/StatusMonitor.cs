/*
 * Tracks one task's finish flag, start time and error text, and reports a five-minute timeout.
 */
using System;
using System.Threading;

namespace WELBELOR.HyperV.Common
{
    public class StatusMonitor
    {
        private volatile int isFinish;
        public StatusMonitor()
        {
        }

        public int TaskID { get; set; }

        public int IsFinish
        {
            get
            {
                return isFinish;
            }
            set
            {
                Interlocked.Exchange(ref isFinish, value);
            }
        }

        public DateTime StartTime { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// True only once StartTime plus five minutes is earlier than the local clock. For example,
        /// with a start of 10:00 it is false at 10:05:00 and true at 10:05:01. A default StartTime
        /// makes it true at once.
        /// </summary>
        public bool TimeOut()
        {
            return StartTime.AddMinutes(5).CompareTo(DateTime.Now) < 0;
        }


    }
}
