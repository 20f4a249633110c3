/*
 * Progress counters for a task that several threads update. Success, failure, status and percent
 * are written with Interlocked on volatile fields, while total size and percent additions go
 * through locks. CopyFiles starts empty.
 */
using System.Collections.Generic;
using System.Threading;

namespace WELBELOR.HyperV.Common
{
    public class TaskBase
    {
        private volatile int _successCnt;
        private volatile int _failedCnt;
        private volatile int _totalPercent;
        private volatile int _taskStatus;
        private long _totalSize =0;
        public TaskBase()
        {
            CopyFiles = new List<string>();

        }

        public int TaskID { get; set; }


        public int SuccessCount
        {
            get
            {
                return _successCnt;
            }
            set
            {
                Interlocked.Exchange(ref _successCnt, value);
            }
        }

        public int TaskStatus
        {
            get
            {
                return _taskStatus;
            }
            set
            {
                Interlocked.Exchange(ref _taskStatus, value);
            }
        }


        public int FailedCount
        {
            get
            {
                return _failedCnt;
            }
            set
            {
                Interlocked.Exchange(ref _failedCnt, value);
            }
        }


        public decimal VMPercent { get; set; }

        /// <summary>
        /// Static, so one lock guards the size of every TaskBase. Reads, writes and additions of
        /// _totalSize all take it, because a 64-bit read or += is not atomic in a 32-bit process.
        /// </summary>
        private static  object lockBackup = new object();
        public long TotalSize { get {
                lock(lockBackup)
                {
                    return _totalSize;
                }
            }
            set
            {
                lock (lockBackup)
                {
                    _totalSize = value;
                }
            }
        }
        public void AddTotalSize(long size)
        {
            lock (lockBackup)
            {
                _totalSize += size;
            }
        }

        /// <summary>
        /// Also static and shared by all instances. It serializes AddTotalPercent, since += is a
        /// read followed by a write that two threads could interleave.
        /// </summary>
        private static object lockPercent = new object();

      
        public int TotalPercent { get {
                return _totalPercent;
            }
            set
            {
                Interlocked.Exchange(ref _totalPercent, value);
            }
        }


        public void AddTotalPercent(int vmPercent)
        {
            lock (lockPercent)
            {
                _totalPercent += vmPercent;
            }
        }

        public List<string> CopyFiles { get; set; }

    }
}
