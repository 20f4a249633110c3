/*
 * Shared state of one copy run: byte totals and progress, success, cancel and error fields, the
 * current task, a new VM name, a disk path mapping and log lines.
 */
using System.Collections.Generic;

namespace WELBELOR.HyperV.Common
{
    public class CopyContext
    {
        public CopyContext() {
            dicDiskMapping = new Dictionary<string, string>();
            Logs = new List<string>();
        }

        public long TotalSize { get; set; }

        public long NoticeSize { get; set; }

        public long CurrentSize { get; set; }
        /// <summary>
        /// Only CopyPercent is written through Interlocked and read from a volatile field, so a
        /// percent set on a worker thread is seen by a polling thread; the other properties have no
        /// such guard.
        /// </summary>
        private volatile int _copyPercent;
        public int CopyPercent {
            get
            {
                return _copyPercent;
            }
            set
            {
                System.Threading.Interlocked.Exchange(ref _copyPercent, value);
            }
        }
        public bool Success { get; set; }
        public bool Cancel { get; set; }
        public string ErrorMessage { get; set; }
        public TaskBase CurrentTask { get; set; }
        public string NewVmName { get; set; }
        public bool SupportLongPath { get; set; }
        public Dictionary<string, string> dicDiskMapping { get; set; }
        public List<string> Logs { get; set; }
        public long CurrentFileSize { get; set; }
        public string MigrateAction { get; set; }

        public void SetAction(string action)
        {
            MigrateAction = action;
        }
    }
}
