/*
 * Common state for backup, restore and delete jobs: the VM and task identifiers, a log list, size
 * and progress figures, and the WMI scopes and WS-Management connection used to reach the host.
 * The connection objects are left out of JSON, and the two scopes can only be assigned together,
 * through SetScope.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Management;
using System.Management.Automation.Runspaces;

namespace WELBELOR.HyperV.Common
{
    public class BaseContext
    {
        /// <summary>
        /// Logs starts empty and StoreVersion defaults to Original, so both hold values before any
        /// caller reads them.
        /// </summary>
        public BaseContext()
        {
            Logs = new List<string>();

            StoreVersion = StorageVersion.Original;
        }

        /// <summary>
        /// WMI 
        /// </summary>
        [JsonIgnore]
        public ManagementScope ScopeWMI
        {
            get; private set;
        }

        /// <summary>
        /// WIN32
        /// </summary>
        [JsonIgnore]
        public ManagementScope ScopeWin32
        {
            get; private set;
        }

        [JsonIgnore]
        public WSManConnectionInfo Connect { get; set; }
        public void SetScope(ManagementScope wmi, ManagementScope win32)
        {
            ScopeWin32 = win32;
            ScopeWMI = wmi;

        }


        public int iTaskID { get; set; }

        public string VMId { get; set; }

        public string VmName { get; set; }

        public decimal VmPercent { get; set; }

        public List<string> Logs { get; set; }

        public long TotalSize { get; set; }
        
        public TaskBase CurrentTask { get; set; }  


        public StorageVersion StoreVersion { get; set; }

        public double DiskSpace { get; set; }
    }


}
