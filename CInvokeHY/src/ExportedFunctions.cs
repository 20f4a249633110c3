/*
 * Two entry points that return JSON describing the local Hyper-V host and its virtual machines,
 * each as an unmanaged UTF-16 string from StringToHGlobalUni that the caller must release with
 * FreeMemory. Each call builds a fresh HostManager for "localhost" with empty credentials and
 * initializes it before querying, because HostManager only finds managers that a successful init
 * registered. Failures are reported in the Header's IError and StrDescribe and still returned as
 * JSON rather than thrown. Messages gathered in a local list are written as one log block in the
 * finally clause.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace CInvokeHY
{
    /// <summary>
    /// Static functions whose results cross to unmanaged callers as HGlobal pointers; no state is
    /// kept between calls.
    /// </summary>
    public class ExportedFunctions
    {

        /// <summary>
        /// 获取本机Hyper-V主机信息
        /// </summary>
        /// <returns></returns>
        public static IntPtr GetVCenter()
        {
            // The response object is created before the try so that every error path can still
            // serialize it.
            VMCenter vcenter = new VMCenter();
            List<string> logs = new List<string>();
            string strJson = "";
            try
            {
                // Header must exist before any failure branch writes IError into it.
                vcenter.Header = new RpcHeader();

                // The request always targets the local machine with an empty user name and
                // password; IPort stays 0.
                AddVCenterRequest request = new AddVCenterRequest { StrIP = "localhost", StrUserName = "", StrPassword = "" };
                string strIp = request.StrIP;
  
                HostManager mgr = new HostManager(logs);
                // Must succeed before CheckOS, ListCenters and the other queries, which look the
                // manager up by this same IP string.
                bool bInit = mgr.InitHyperVManager(strIp, request.StrUserName, request.StrPassword, request.IPort);
                if (!bInit)
                {
                    // 4071 means the manager failed to initialize.
                    vcenter.Header.IError = 4071;
                    vcenter.Header.StrDescribe = "AddDevice:connect to virtual host failed. user name or password is invalid.";
                    logs.Add(vcenter.Header.StrDescribe);
                    LogManager.Instance.WriteError("AddDevice", vcenter.Header.StrDescribe);
                    strJson = Newtonsoft.Json.JsonConvert.SerializeObject(vcenter);
                    // The JSON is encoded to UTF-16 and decoded back before being copied into
                    // unmanaged memory; every return path ends with this same three-step tail.
                    strJson = Encoding.Unicode.GetString(Encoding.Unicode.GetBytes(strJson));
                    // The caller owns the returned buffer and must pass it to FreeMemory.
                    return Marshal.StringToHGlobalUni(strJson);
                }


                // CheckOS returns null when the OS query produced nothing; the version filter
                // below is then skipped and listing continues.
                HostInfo osInfo = mgr.CheckOS(strIp);
                if (osInfo != null)
                {
                    // OS name fragments that are rejected unless the name also contains "2012 R2".
                    List<string> versions = new List<string>();
                    versions.Add("Windows 7");
                    versions.Add("Windows Server 2008");
                    versions.Add("Windows Server 2012");
                    versions.Add("Server 2012");
                    LogManager.Instance.WriteInfo("AddDevice", "osname:" + osInfo.OSName + ",OSCapion:" + osInfo.OSCaption);
                    logs.Add("AddDevice:osname:" + osInfo.OSName + ",OSCapion:" + osInfo.OSCaption);

                    foreach (string v in versions)
                    {
                        // Matching is case-insensitive against either OSName or OSCaption; for
                        // example, the caption "Microsoft Windows Server 2008 R2 Enterprise"
                        // matches "Windows Server 2008". A null OSName makes ToLower throw, and
                        // the outer catch then returns 4072.
                        if (osInfo.OSName.ToLower().IndexOf(v.ToLower()) >= 0 || osInfo.OSCaption.ToLower().IndexOf(v.ToLower()) >= 0)
                        {
                            // The "2012 R2" exemption is case-sensitive and checked in both
                            // fields. "Windows Server 2012 R2 Standard" passes, "Windows Server
                            // 2012 Datacenter" is rejected with 4032, and "Windows 7 Professional"
                            // is rejected the same way.
                            if (osInfo.OSName.IndexOf("2012 R2") < 0 && (osInfo.OSCaption.IndexOf("2012 R2") < 0))
                            {
                                vcenter.Header.IError = 4032;
                                vcenter.Header.StrDescribe = "AddDevice:Hyper-V does not support operation system:Windows Server 2008,Windows Server 2008 R2,Windows Server 2012.";
                                logs.Add(vcenter.Header.StrDescribe);
                                strJson = Newtonsoft.Json.JsonConvert.SerializeObject(vcenter);
                                strJson = Encoding.Unicode.GetString(Encoding.Unicode.GetBytes(strJson));
                                return Marshal.StringToHGlobalUni(strJson);
                            }
                        }
                    }
                    
                }

                // ListCenters builds exactly one entry, so the loop below runs once.
                List<CenterInfo> infos = null;
                try
                {
                    logs.Add("begin list center info.");
                    infos = mgr.ListCenters(strIp);
                }
                catch (Exception ex)
                {
                    // 4073 means the host summary could not be read.
                    vcenter.Header.IError = 4073;
                    vcenter.Header.StrDescribe = "AddDevice:connect to virtual host failed." + ex.Message;
                    logs.Add(vcenter.Header.StrDescribe);
                    LogManager.Instance.WriteError("AddDevice", vcenter.Header.StrDescribe);
                    strJson = Newtonsoft.Json.JsonConvert.SerializeObject(vcenter);
                    strJson = Encoding.Unicode.GetString(Encoding.Unicode.GetBytes(strJson));
                    return Marshal.StringToHGlobalUni(strJson);
                }
                foreach (var info in infos)
                {
                    List<VmMachineInfo> vms = null;
                    try
                    {
                        logs.Add("begin get vm:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                        // The VM list is queried by host IP rather than per center, so every pass
                        // of the loop gets the same list.
                        vms = mgr.ListVMMachinesByHost(strIp);
                    }
                    catch (Exception ex)
                    {
                        // 4072 means the VM list could not be read; the unexpected-error path
                        // below uses the same code.
                        vcenter.Header.IError = 4072;
                        vcenter.Header.StrDescribe = "AddDevice:Read virtual machine list failed." + ex.Message;
                        logs.Add(vcenter.Header.StrDescribe);
                        LogManager.Instance.WriteError("AddDevice", vcenter.Header.StrDescribe);
                        strJson = Newtonsoft.Json.JsonConvert.SerializeObject(vcenter);
                        strJson = Encoding.Unicode.GetString(Encoding.Unicode.GetBytes(strJson));
                        return Marshal.StringToHGlobalUni(strJson);
                    }
                    // The UUID gets a "_HyperV" suffix, and the same value becomes the center's
                    // StrUuid, so the host and center ids match.
                    VMHost host = new VMHost
                    {
                        StrIP = info.IPAddress,
                        StrName = info.Name,
                        StrUuid = info.UUID + "_HyperV",
                        VecMachines = new List<VMMachine>(),
                        VecStorages = new List<VMHostStorage>(),
                        IDeviceType = 65538,
                        StrVersion = info.OSVersion,
                        StrVersionDisplay = info.OSDescription
                    };
                    // Storage sizes are copied unchanged; a failed storage read in ListCenters
                    // leaves an empty list here.
                    foreach (var store in info.Storages)
                    {
                        host.VecStorages.Add(new VMHostStorage
                        {
                             LlSizeTotal= store.SizeTotal,
                              LlSizeUsed = store.SizeUsed,
                               StrName = store.StorageName,
                                StrPath = store.StoragePath
                        });
                    }
                    logs.Add(string.Format( "find storage cnt:{0}",info.Storages.Count ));

                    // The host list is recreated on each pass, so only the last center's host
                    // would remain; with the single center it holds exactly that host.
                    vcenter.VecHosts = new List<VMHost>();
                    vcenter.VecHosts.Add(host);
                    vcenter.StrUuid = info.UUID + "_HyperV";


                    foreach (var vm in vms)
                    {
                        // Entries flagged IsHost stand for the physical host and are not reported
                        // as machines.
                        if (vm.IsHost) continue;

                        // Only CPU cores, memory, name and id are filled; the size fields stay 0
                        // and the disk list stays empty.
                        VMMachine machine = new VMMachine
                        {
                            ICpuCore = vm.CPUNum,
                             IMemorySize = vm.MemoryNum,
                              LlSizeAlloc  = 0,
                               LlSizeReal = 0,
                                StrName = vm.Name,
                                 StrUuid = vm.VmID,
                                  VecDisks = new List<VMDisk>()
                        };
                        host.VecMachines.Add(machine);

                    }
                    logs.Add(string.Format("find vm cnt:{0}", host.VecMachines.Count));

                    //获取虚拟机网络信息
                    host.VecSwitchs = new List<VMSwitch>();
                    // Switch listing is best-effort: a failure is logged and leaves VecSwitchs
                    // empty instead of failing the whole call.
                    try
                    {
                        List<VMSwitch> vswitchs = mgr.ListVMSwitchs(strIp);
                        // A null result from the manager is treated the same as no switches.
                        if (vswitchs != null)
                        {
                            foreach (var v in vswitchs)
                            {
                                // An id such as "Microsoft:ABC" becomes "ABC". Split keeps only
                                // the second segment, so "Microsoft:A:B" becomes "A". Ids without
                                // the prefix are kept as they are.
                                VMSwitch swtch = new VMSwitch
                                {
                                    Id = v.Id.StartsWith("Microsoft:") ? v.Id.Split(':')[1]:v.Id,
                                     IsManagementOs = v.IsManagementOs,
                                      Name = v.Name,
                                       SwitchType = v.SwitchType
                                };
                                host.VecSwitchs.Add(swtch);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logs.Add("list vm network switch failed:" + ex.Message);
                    }

                }
                   

                // On the success path, IError keeps its default of 0.
                strJson = Newtonsoft.Json.JsonConvert.SerializeObject(vcenter);
                strJson = Encoding.Unicode.GetString(Encoding.Unicode.GetBytes(strJson));
                return Marshal.StringToHGlobalUni(strJson);
            }
            catch (Exception ex)
            {
                // Any exception not caught above, such as a null reference from a missing manager,
                // ends here with 4072.
                vcenter.Header.IError = 4072;
                vcenter.Header.StrDescribe = "AddDevice:add failed,unknow error:." + ex.Message;
                logs.Add(vcenter.Header.StrDescribe);
                LogManager.Instance.WriteError("AddDevice", vcenter.Header.StrDescribe);
                strJson = Newtonsoft.Json.JsonConvert.SerializeObject(vcenter);
                strJson = Encoding.Unicode.GetString(Encoding.Unicode.GetBytes(strJson));
                return Marshal.StringToHGlobalUni(strJson);

             
            }
            finally
            {
                // Runs after the return value is built on every path, so the accumulated messages
                // reach the log even on failure.
                LogManager.Instance.WriteInfos("AddDevice", logs);
            }
        }

        /// <summary>
        /// 释放内存
        /// </summary>
        /// <param name="ptr"></param>
        public static void FreeMemory(IntPtr ptr)
        {
            // The pointer must come from GetVCenter or GetVMDetail, and each returned buffer must
            // be passed here exactly once.
            Marshal.FreeHGlobal(ptr);
        }

        /// <summary>
        /// Returns JSON of a ResponseGetVMDetail for the local machine whose id is theVMStr. It
        /// follows the same error-in-header convention and caller-owned buffer as GetVCenter.
        /// </summary>
        public static IntPtr GetVMDetail(string theVMStr)
        {
            string strError = "";
            List<string> logs = new List<string>();

            ResponseGetVMDetail response = new ResponseGetVMDetail();
            string strJson = "";
            try
            {
                response.Header = new RpcHeader();

                // The id's UTF-8 bytes are reread with the default encoding, so an ASCII id such
                // as a GUID comes through unchanged. A null theVMStr makes GetBytes throw, which
                // the outer catch reports as 4074.
                GetVMDetailFromVHost request = new GetVMDetailFromVHost { StrIP = "localhost", StrUserName = "", StrPassword = "", StrUuidVM = Encoding.Default.GetString(Encoding.UTF8.GetBytes(theVMStr)) };
                // An empty id yields 4075 without touching Hyper-V.
                if (request == null || string.IsNullOrEmpty(request.StrUuidVM))
                {
                    response.Header.IError = 4075;
                    response.Header.StrDescribe = "input parameter can not be null";
                    strJson = Newtonsoft.Json.JsonConvert.SerializeObject(response);
                    strJson = Encoding.Unicode.GetString(Encoding.Unicode.GetBytes(strJson));
                    return Marshal.StringToHGlobalUni(strJson);
                }
                string strIp = request.StrIP;

                
                HostManager mgr = new HostManager(logs);
                bool bInit = mgr.InitHyperVManager(strIp, request.StrUserName, request.StrPassword, request.IPort);
                if (!bInit)
                {
                    strError = "connect to virtual host failed: invalid user name or password.";
                    logs.Add("GetVmDetail:" + strError);
                    LogManager.Instance.WriteError("GetVmDetail", strError);
                    // Same init-failure code as in GetVCenter.
                    response.Header.IError = 4071;
                    response.Header.StrDescribe = strError;
                    strJson = Newtonsoft.Json.JsonConvert.SerializeObject(response);
                    strJson = Encoding.Unicode.GetString(Encoding.Unicode.GetBytes(strJson));
                    return Marshal.StringToHGlobalUni(strJson);
                }


                try
                {
                    // GetVmDetail filters the list by id and returns the first match, or null when
                    // none matches.
                    VmMachineInfo machine = mgr.GetVmDetail(strIp,request.StrUuidVM);
                    if (machine == null)
                    {
                        strError = "The specical virtual machine id:" + request.StrUuidVM + " does not exist.";
                        LogManager.Instance.WriteError("GetVmDetail", strError);
                        logs.Add(strError);
                        // 4005 means no machine has the given id.
                        response.Header.IError = 4005;
                        response.Header.StrDescribe = strError;
                        strJson = Newtonsoft.Json.JsonConvert.SerializeObject(response);
                        strJson = Encoding.Unicode.GetString(Encoding.Unicode.GetBytes(strJson));
                        return Marshal.StringToHGlobalUni(strJson);
                    }

                    // StrName and StrNameFriendly both take the machine name; the disk and size
                    // fields stay empty or 0.
                    response.VmDetail = new VMMachine
                    {
                        ICpuCore = machine.CPUNum,
                        IMemorySize = machine.MemoryNum,
                        LlSizeAlloc = 0,
                        LlSizeReal = 0,
                        StrName = machine.Name,
                        StrNameFriendly = machine.Name,
                        StrNameOS = machine.OSType,
                        StrUuid = machine.VmID,
                        VecDisks = new List<VMDisk>()
                    };
                  

                    strJson = Newtonsoft.Json.JsonConvert.SerializeObject(response);
                    strJson = Encoding.Unicode.GetString(Encoding.Unicode.GetBytes(strJson));
                    return Marshal.StringToHGlobalUni(strJson);
                }
                catch (Exception ex)
                {
                    strError = "Fetch virtual machine:" + request.StrUuidVM + " information error:" + ex.Message;
                    LogManager.Instance.WriteError("GetVmDetail", strError);
                    logs.Add(strError);
                    // 4074 means the lookup failed; the outer catch uses the same code.
                    response.Header.IError = 4074;
                    response.Header.StrDescribe = strError;
                    strJson = Newtonsoft.Json.JsonConvert.SerializeObject(response);
                    strJson = Encoding.Unicode.GetString(Encoding.Unicode.GetBytes(strJson));
                    return Marshal.StringToHGlobalUni(strJson);
                }



            }
            catch (Exception ex)
            {
                strError = "Fetch virtual machine information error:" + ex.Message;
                LogManager.Instance.WriteError("GetVmDetail", strError);

                logs.Add(strError);
                response.Header.IError = 4074;
                response.Header.StrDescribe = strError;
                strJson = Newtonsoft.Json.JsonConvert.SerializeObject(response);
                strJson = Encoding.Unicode.GetString(Encoding.Unicode.GetBytes(strJson));
                return Marshal.StringToHGlobalUni(strJson);
            }
            finally
            {
                // The log block is written under the GetVmDetail name after the result is already
                // built.
                LogManager.Instance.WriteInfos("GetVmDetail", logs);
            }
        }
    }

    /// <summary>
    /// JSON shape of the center returned by GetVCenter; the shown code fills only Header, VecHosts
    /// and StrUuid.
    /// </summary>
    public class VMCenter  
    {
        public string StrName { get; set; }
        public List<VMHost> VecHosts { get; set; }
        public string StrVersion { get; set; }
        public bool BIsVCenter { get; set; }
        public string StrPassword { get; set; }
        public string StrUserName { get; set; }
        public string StrUuid { get; set; }
        public int IPort { get; set; }
        public string StrIP { get; set; }
        public RpcHeader Header { get; set; }
        public string StrLicense { get; set; }
    }

    /// <summary>
    /// Connection parameters for a host; GetVCenter sets only the IP, user name and password, so
    /// IPort stays 0.
    /// </summary>
    public class AddVCenterRequest
    {
        public string StrIP { get; set; }
        public int IPort { get; set; }
        public int IType { get; set; }
        public string StrUserName { get; set; }
        public string StrPassword { get; set; }
        public string StrName { get; set; }
        public string StrComment { get; set; }
    }
}
