/*
 * Wraps WmiHelper calls for one Hyper-V host. Init stores the credentials and builds two WMI
 * scopes, one on root\cimv2 for OS, disk and service queries and one on the V2 virtualization
 * namespace for VM queries, so Init must run before the query methods. Both scopes target
 * localhost, and the IP address passed to Init only reaches the returned HypervisorInfo. Empty VM
 * or hypervisor results start the vmms service and retry once, and progress is appended to the
 * caller's log list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CInvokeHY
{
    class HyperVManager
    {
        private String _ipAddress = String.Empty;
        /// <summary>
        /// Init sets this to "localhost", which GetScope treats as local, so the stored user name
        /// and password are not applied to the WMI connection.
        /// </summary>
        private String _trustAddress = String.Empty;
        private String _userName = String.Empty;
        private String _password = String.Empty;
        /// <summary>
        /// Caller-owned list, also handed to WmiHelper.GetVMSwitches; entries are only appended
        /// here.
        /// </summary>
        private List<string> Logs = null;
        private int port = 0;

        private System.Management.ManagementScope _scope = null;

        private System.Management.ManagementScope _scopeWin32 = null;

        public HyperVManager(List<string> logs)
        {
            this.Logs = logs;
        }

        /// <summary>
        /// Returns true without contacting the host; a scope connects on its first query. The port
        /// is only stored.
        /// </summary>
        public bool Init(string ipaddress, string username, string password, int port = 0)
        {
            _ipAddress = ipaddress;
            _userName = username;
            _password = password;
            this.port = port;
            _trustAddress = "localhost";
            ResetScope();
            return true;
        }

        public Tuple<int, HostInfo, string> GetHostOSInfo()
        {
            var result = WmiHelper.Instance.get_OSVersion(_scopeWin32);
            return result;
        }


        private bool CheckUser(String userName, String password)
        {
            return true;
        }

        public void ResetScope()
        {
            _scopeWin32 = WmiHelper.Instance.GetScope(WmiHelper.Instance.NAMESPACE_CIMV2, _trustAddress, _userName, _password);
            // Fixed to false, so the V2 namespace root\virtualization\v2 is selected.
            bool useV1Default = false;
            _scope = WmiHelper.Instance.GetScope(useV1Default ? WmiHelper.Instance.NAMESPACE_HYPER_V1 : WmiHelper.Instance.NAMESPACE_HYPER_V2, _trustAddress, _userName, _password);
        }

        /// <summary>
        /// Takes the first Msvm_ComputerSystem row as the host and reports its Name property as
        /// both Name and ComputerName. It then reads the UUID from Win32_ComputerSystemProduct and
        /// adds the stored user to four local groups.
        /// </summary>
        public HypervisorInfo GetHypervisor()
        {
            var hypervisor = WmiHelper.Instance.GetHypervisorName(_scope);
            // A null result is treated as the management service being stopped, so the query is
            // repeated once after a start attempt.
            if (hypervisor == null)
            {
                WmiHelper.Instance.StartService("vmms", _scopeWin32);
                hypervisor = WmiHelper.Instance.GetHypervisorName(_scope);
            }
            var ret = new HypervisorInfo() { Name = hypervisor.Properties["Name"].Value.ToString(), ComputerName = hypervisor.Properties["Name"].Value.ToString(), IpAddress = _ipAddress, UserName = _userName,
                HostByOS = true, VirutalCategory = VirutalCategory.HyperV, VirtualCategoryValue = (int)VirutalCategory.HyperV
            };
            string uuid = WmiHelper.Instance.GetHostUUId(_scopeWin32);
            ret.UUID = uuid;
            WmiHelper.Instance.AddUserToHyperVAdminGroup(_scopeWin32, _userName);
            return ret;
        }

        /// <summary>
        /// Lists local and removable volumes, skips any that DiskChecker reports as VHDX, and
        /// converts the double sizes to long; e.g. SumSpace 500 and FreeSpace 200 give SizeUsed
        /// 300.
        /// </summary>
        public List<HostStorage> GetHostStorage()
        {
            List<HostStorage> list = new List<HostStorage>();
            var disks = WmiHelper.Instance.GetDiskListInfo(_scopeWin32);
            foreach (var item in disks)
            {
                var diskInfo = DiskChecker.GetVhdxDiskInfo(item.PartitionName);
                if (diskInfo != null && diskInfo.IsVhdx)
                {
                    continue;
                }
                var storage = new HostStorage()
                {
                    StorageName = item.VolumeName,
                    StoragePath = item.PartitionName,
                    SizeTotal = Convert.ToInt64(item.SumSpace),
                    SizeUsed = Convert.ToInt64(item.SumSpace - item.FreeSpace)
                };

                list.Add(storage);
            }
            return list;
        }



        /// <summary>
        /// Returns true when the first disk drive associated with the logical disk has a model or
        /// interface type containing one of the markers. Returns false when no drive is associated
        /// or the query throws.
        /// </summary>
        private static bool IsVhdxDisk(string driveLetter)
        {
            try
            {
                string query = $@"ASSOCIATORS OF 
                {{Win32_LogicalDisk.DeviceID='{WmiHelper.EscapeWqlString(driveLetter)}'}} 
                WHERE ResultClass = Win32_DiskDrive";

                using (var searcher = new System.Management.ManagementObjectSearcher(query))
                {
                    foreach (System.Management.ManagementObject drv in searcher.Get())
                    {
                        string model = drv["Model"]?.ToString() ?? "";
                        string interfaceType = drv["InterfaceType"]?.ToString() ?? "";

                        // VHDX卷特征检测
                        return model.Contains("Microsoft") ||
                               model.Contains("Virtual Disk") ||
                               model.Contains("VHD") ||
                               interfaceType.Contains("Virtual");
                    }
                }
            }
            catch { }
            return false;
        }



        /// <summary>
        /// With no vmId, lists every VM without details; with a vmId, returns that VM with memory,
        /// CPU, addresses and guest OS.
        /// </summary>
        public List<VmMachineInfo> GetVmMachineList(string vmId = null)
        {
            var start = DateTime.Now;
            try
            {
                Logs.Add("GetVmMachineList:begin Get vm list");
                var vmList = WmiHelper.Instance.GetVirtualMachineList(_scope, vmId);
                // Only the unfiltered list is retried after starting vmms; an empty filtered query
                // means no such VM.
                if ((vmList == null || vmList.Count == 0) && string.IsNullOrEmpty(vmId))
                {
                    WmiHelper.Instance.StartService("vmms", _scopeWin32);
                    vmList = WmiHelper.Instance.GetVirtualMachineList(_scope, vmId);
                }

                if (vmList != null)
                    Logs.Add("GetVmMachineList:" + string.Format("get {0} vm.", vmList.Count));
                else
                    Logs.Add("GetVmMachineList:get null vm.");

                // Drops the first unfiltered row as the host, the same row GetHypervisor reads; a
                // filtered query keeps its rows.
                if (vmList.Count > 0 && string.IsNullOrEmpty(vmId))
                    vmList.RemoveAt(0);

                // Logs only the minutes component of the elapsed time, so 90 seconds logs 1 and 30
                // seconds logs 0.
                var curr = new TimeSpan(DateTime.Now.Ticks - start.Ticks);
                Logs.Add(string.Format("retrieve time:{0}",curr.Minutes));

                return vmList;
            }
            catch (Exception ex)
            {
                Logs.Add("GetVmMachineList:Error=" + ex.Message);
                throw ex;
            }

        }

        /// <summary>
        /// WmiHelper tries PowerShell's Get-VMSwitch first and WMI second, on its own local scope
        /// rather than _scope.
        /// </summary>
        public List<VMSwitch> GetVMSwitches()
        {
            Logs.Add("query host vm switch.");
            var ret = WmiHelper.Instance.GetVMSwitches(Logs);
            return ret;
        }


    }
}
