/*
 * Represents a VM or host for inventory and during a backup run, linking to its center, its host
 * and another VmMachineInfo. Progress and status are written through Interlocked so worker threads
 * can update them while others read. The progress, status, path and date fields are JsonIgnore, so
 * only the inventory data reaches the JSON form.
 */
using System;

namespace WELBELOR.HyperV.Common
{
    public class VmMachineInfo : BaseInfo
    {

        public string VmID { get; set; }

        public CenterInfo ObjCenter { get; set; }

        public HostInfo ObjHost { get; set; }

        public VmMachineInfo ObjMachine { get; set; }

        public long MemoryNum { get; set; }

        /// <summary>
        /// Holds a BackupJobStatus as an int because Interlocked.Exchange has no enum overload;
        /// Status casts in both directions.
        /// </summary>
        private volatile int _status;

        [Newtonsoft.Json.JsonIgnore]
        public int ExportPercentComplete
        {
            get
            {
                return _exportPercentComplete;
            }
            set
            {
                System.Threading.Interlocked.Exchange(ref _exportPercentComplete, value);
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public int TotalPercent
        {
            get
            {
                return _totalPercent;
            }
            set
            {
                System.Threading.Interlocked.Exchange(ref _totalPercent, value);
            }
        }

        public int CPUNum { get; set; }

        public string MacAddress { get; set; }

        public string IpAddress { get; set; }

        public string OSType { get; set; }

        public string EnabledState { get; set; }

        /// <summary>
        /// VMPath
        /// </summary>
        public string VMPath { get; set; }

        /// <summary>
        /// Host or VM
        /// </summary>
        public bool IsHost { get; set; }

        private volatile int _exportPercentComplete;

        private volatile int _totalPercent;

        [Newtonsoft.Json.JsonIgnore]
        public string ExportPath { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public string FullExportPath { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public string FullVhdxPath { get; set; }

        /// <summary>
        /// Any int stored in the field comes back cast to BackupJobStatus, even if it matches no
        /// defined member.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public BackupJobStatus Status
        {
            get
            {
                return (BackupJobStatus)_status;
            }
            set
            {
                System.Threading.Interlocked.Exchange(ref _status, (int)value);
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public DateTime? BackupStartDate { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public DateTime? BackupEndDate { get; set; }

        /// <summary>
        /// Maps "Enabled" to "On" and "Disabled" to "Off" by exact, case-sensitive match; any other
        /// text, or null, is returned unchanged.
        /// </summary>
        public string GetDisplayStatus()
        {
            if (this.EnabledState == "Enabled")
                return "On";
            else if (this.EnabledState == "Disabled")
                return "Off";
            else
                return this.EnabledState;
        }

    }
}
