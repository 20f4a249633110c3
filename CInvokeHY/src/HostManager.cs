/*
 * Keeps one HyperVManager per IP address and forwards host, OS, VM and switch queries to it.
 * InitHyperVManager must succeed for an address before any other method is called with that
 * address. GetManager returns null for unknown addresses and the query methods call straight into
 * the result, so a skipped init surfaces as a NullReferenceException. Messages go into the
 * caller's log list, which is shared with every HyperVManager this class creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;


namespace CInvokeHY
{
    /// <summary>
    /// In the shown code an instance lives for one exported call, so its dictionary starts empty
    /// each time.
    /// </summary>
    class HostManager
    {
        private Dictionary<string, HyperVManager> dicHyperVManagers = null;
        List<string> Logs = null;
        public HostManager( List<string> logs)
        {
            Logs = logs;
            dicHyperVManagers = new Dictionary<string, HyperVManager>();
        }
        /// <summary>
        /// Static, so this lock serializes initialization across all instances, even though each
        /// instance has its own dictionary.
        /// </summary>
        private static object lockMgr = new object();

        /// <summary>
        /// The first call for an address creates a manager and stores it only if Init succeeds, so
        /// a failed address is retried from scratch on the next call. A later call for a stored
        /// address runs Init again on the existing manager.
        /// </summary>
        public bool InitHyperVManager(string ipaddress, string userName, string password, int port = 0)
        {
            lock (lockMgr)
            {
                if (!dicHyperVManagers.ContainsKey(ipaddress))
                {
                    LogManager.Instance.WriteInfo("init", "noContains:" + ipaddress);
                    Logs.Add("init,noContains:" + ipaddress);
                    var mgr = new HyperVManager(Logs);
                    // The first Init always receives port 0; the port argument is passed only when
                    // a stored manager is initialized again.
                    bool bInit = mgr.Init(ipaddress, userName, password,0);
                    if (!bInit) return false;//初始化失败
                    dicHyperVManagers.Add(ipaddress, mgr);
                    return true;
                }
                LogManager.Instance.WriteInfo("init", "hasContains:" + ipaddress);
                Logs.Add("init,hasContains:" + ipaddress);
                return dicHyperVManagers[ipaddress].Init(ipaddress, userName, password, port);
            }

        }

        /// <summary>
        /// Returns null when the OS query produced no info, after logging the message carried in
        /// the tuple's third item.
        /// </summary>
        public HostInfo CheckOS(string ipAddress)
        {
            HyperVManager mgr = GetManager(ipAddress);
            var t = mgr.GetHostOSInfo();
            if (t.Item2 == null)
            {
                Logs.Add("CheckOS:null," + t.Item3);
                LogManager.Instance.WriteInfo("CheckOS", t.Item3);
            }
            return t.Item2;
        }

        /// <summary>
        /// Removing an unknown address does nothing; this method does not take lockMgr.
        /// </summary>
        public void DeinitHyperVManager(string iPAddress)
        {
            if (dicHyperVManagers.ContainsKey(iPAddress))
            {
                dicHyperVManagers.Remove(iPAddress);
            }
        }

        public HyperVManager GetManager(string ip)
        {
            if (dicHyperVManagers.ContainsKey(ip)) return dicHyperVManagers[ip];
            else return null;
        }

        /// <summary>
        /// Always returns a one-element list built from the hypervisor description, the OS info and
        /// the storage volumes.
        /// </summary>
        public List<CenterInfo> ListCenters(string hypervisorIP)
        {
            List<CenterInfo> infos = new List<CenterInfo>();
            HyperVManager mgr = GetManager(hypervisorIP);
            HypervisorInfo hypervisor = mgr.GetHypervisor();

            // UserName is copied from the hypervisor but the password is not.
            CenterInfo object1 = new CenterInfo { Name = hypervisor.Name, IPAddress = hypervisor.IpAddress , UserName = hypervisor.UserName,  UUID = hypervisor.UUID };

            var t = mgr.GetHostOSInfo();
            // The OS fields are filled only when the status item is 0; otherwise they stay null.
            if (t.Item1 == 0)
            {
                object1.OSVersion = t.Item2.OSVersion;
                object1.OSDescription = t.Item2.OSCaption;
            }

            try
            {
                
                    // A storage read failure is not fatal: it is logged and replaced with an empty
                    // list.
                    object1.Storages = mgr.GetHostStorage();
                    Logs.Add(string.Format("GetHostStorage:host:{0},cnt:{1}", hypervisorIP, object1.Storages.Count));
                    LogManager.Instance.WriteInfo("GetHostStorage", string.Format("host:{0},cnt:{1}", hypervisorIP, object1.Storages.Count));
                
      
            }
            catch(Exception ex)
            {
                Logs.Add("GetHostStorage:Get host storage info error:" + ex.Message);
                LogManager.Instance.WriteError("GetHostStorage", "get host storage info failed:" + ex.Message);
                object1.Storages = new List<HostStorage>();
            }

            infos.Add(object1);
            return infos;
        }

        /// <summary>
        /// Unlike GetVmDetail, this passes null instead of a VM id; entries flagged IsHost are
        /// dropped by the caller.
        /// </summary>
        public List<VmMachineInfo> ListVMMachinesByHost(string hostIP , bool returnHost = false)
        {

            HyperVManager mgr = GetManager(hostIP);
            List<VmMachineInfo> machines = mgr.GetVmMachineList(null);
            
            return machines;
        }

        /// <summary>
        /// Returns the first entry of the id-filtered list, or null when the list is empty.
        /// </summary>
        public  VmMachineInfo GetVmDetail(string hostIP, string strUuidVM)
        {
            HyperVManager mgr = GetManager(hostIP);
            List<VmMachineInfo> list = mgr.GetVmMachineList(strUuidVM);
            if (list.Count == 0) return null;
            return list[0];
        }

        /// <summary>
        /// The result may be null, and ExportedFunctions checks for that.
        /// </summary>
        public List<VMSwitch> ListVMSwitchs(string hostIP)
        {
            HyperVManager mgr = GetManager(hostIP);
            List<VMSwitch> list = mgr.GetVMSwitches();
            return list;
        }
    }

    /// <summary>
    /// OS and network details for a host; OSName and OSCaption are the values the version check
    /// matches against.
    /// </summary>
    public class HostInfo
    {
        public string Name { get; set; }
        public string UUID { get; set; }
        public CenterInfo ObjCenter { get; set; }
        public HostInfo ObjHost { get; set; }
        public string IPAddress { get; set; }
        public bool dhcp { get; set; }
        public string SubnetMask { get; set; }
        public string OSVersion { get; set; }
        public string OSName { get; set; }

        public string OSCaption { get; set; }
    }

    /// <summary>
    /// One VM entry as read from Hyper-V; IsHost marks the entry that stands for the host itself,
    /// which listing skips.
    /// </summary>
    public class VmMachineInfo
    {
        public string Name { get; set; }
        public string UUID { get; set; }
        public string VmID { get; set; }
        public CenterInfo ObjCenter { get; set; }
        public HostInfo ObjHost { get; set; }
        public VmMachineInfo ObjMachine { get; set; }
        public long MemoryNum { get; set; }
        public int CPUNum { get; set; }
        public string MacAddress { get; set; }
        public string IpAddress { get; set; }
        public string OSType { get; set; }
        public string EnabledState { get; set; }
        public string VMPath { get; set; }


        public bool IsHost { get; set; }
    }
    /// <summary>
    /// Host record serialized inside VMCenter.VecHosts.
    /// </summary>
    public class VMHost
    {

        public string StrUuid { get; set; }
        public string StrName { get; set; }
        public string StrIP { get; set; }
        public int IDeviceType { get; set; }
        public string StrVersion { get; set; }
        public string StrVersionDisplay { get; set; }
        public string StrLicense { get; set; }
        public List<VMMachine> VecMachines { get; set; }
        public List<VMHostStorage> VecStorages { get; set; }
        public List<VMSwitch> VecSwitchs { get; set; }
    }

    /// <summary>
    /// Machine record serialized by both exported calls; the shown code fills only core count,
    /// memory, names and id.
    /// </summary>
    public class VMMachine
    {
        public string StrUuid { get; set; }
        public string StrName { get; set; }
        public string StrNameFriendly { get; set; }
        public string StrNameOS { get; set; }
        public int ICpu { get; set; }
        public int ICpuCore { get; set; }
        public long IMemorySize { get; set; }
        public long LlSizeAlloc { get; set; }
        public long LlSizeReal { get; set; }
        public List<VMDisk> VecDisks { get; set; }
    }

    /// <summary>
    /// Switch record; when it is copied, a "Microsoft:" prefix is removed from Id.
    /// </summary>
    public class VMSwitch
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SwitchType { get; set; }

        public bool IsManagementOs { get; set; }
    }

    /// <summary>
    /// Status carried by every response: IError 0 means success, and any other value is an error
    /// code described by StrDescribe.
    /// </summary>
    public class RpcHeader
    {
        public int IError { get; set; }
        public int IErrorNative { get; set; }
        public string StrDescribe { get; set; }
    }
}
