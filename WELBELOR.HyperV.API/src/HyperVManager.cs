/*
 * Drives one Hyper-V host through WMI and PowerShell remoting, and also answers simple questions
 * about that host, its VMs, disks, snapshots, network shares and iSCSI storage. Init must run
 * first. It records the address and credentials and decides whether the target is this machine,
 * rewriting the address to "localhost" if so. It then builds the two WMI scopes that most later
 * calls share. PowerShell calls build a fresh WSMan connection from the same trust address and
 * credentials each time. Exporters and restorers created here get the manager's scopes and
 * connection, and their progress notices are re-raised through OperationNotice with the host
 * address attached.
 */
namespace WELBELOR.HyperV.API
{
    using WELBELOR.HyperV.Common;
    using Newtonsoft.Json;
    using NetConnClr;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.DirectoryServices.AccountManagement;
    using System.IO;
    using System.Management;
    using System.Management.Automation.Remoting;
    using System.Management.Automation.Runspaces;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.ServiceProcess;
    using System.Threading;

    /// <summary>
    /// Holds the connection state for a single host. Every method reads the fields set by Init and
    /// ResetScope, so calling anything before Init uses empty addresses and null scopes.
    /// </summary>
    public class HyperVManager
    {
        // Separator of the paths this program builds (a backslash on Windows).
        private static readonly string Sep = System.IO.Path.DirectorySeparatorChar.ToString();
        /// <summary>
        /// Address exactly as the caller passed it to Init; share paths, notices and error texts
        /// use this value rather than the trust address.
        /// </summary>
        private string _ipAddress = string.Empty;
        /// <summary>
        /// Address used to open WMI scopes and WSMan connections: "localhost" when CheckLocalHost
        /// decides the target is this machine, otherwise the same value as _ipAddress.
        /// </summary>
        private string _trustAddress = string.Empty;
        /// <summary>
        /// Account used for WMI scopes, PowerShell connections and default share connections;
        /// GetHypervisor also adds it to the Hyper-V administrators group through WmiHelper.
        /// </summary>
        private string _userName = string.Empty;
        private string _password = string.Empty;
        /// <summary>
        /// Filled only by GetCompterName, and only when the OS query reports success (Item1 == 0).
        /// </summary>
        private string _computerName = string.Empty;
        private string _osVersion = string.Empty;
        /// <summary>
        /// Stored by Init; the code shown here does not read it again.
        /// </summary>
        private int port = 0;
        /// <summary>
        /// Scope on the Hyper-V WMI namespace, used for VM and hypervisor queries; rebuilt by
        /// ResetScope.
        /// </summary>
        private ManagementScope _scope = null;
        /// <summary>
        /// Scope on the CIMV2 namespace, used for OS, disk, share, service and command calls;
        /// rebuilt by ResetScope.
        /// </summary>
        private ManagementScope _scopeWin32 = null;

        /// <summary>
        /// Raised for progress notices from exporters and restorers after
        /// VmExporter_OperationNotice stamps them with this host's address.
        /// </summary>
        public event EventHandler<ExportNoticeEvent> OperationNotice;

        public HyperVManager()
        { 
            
        }
        /// <summary>
        /// Order matters here. CheckLocalHost must set _trustAddress before ResetScope builds the
        /// scopes from it. The account is checked only when the target resolved to "localhost" and
        /// checkAccount is set; otherwise the method returns true without any check.
        /// </summary>
        public bool Init(string ipaddress, string username, string password, int port = 0, bool checkAccount = false)
        {
            _ipAddress = ipaddress;
            _userName = username;
            _password = password;
            this.port = port;
            CheckLocalHost();

            LogManager.Instance.WriteInfo("init1", "_trust:" + this._trustAddress);

            ResetScope();
            if (this._trustAddress.ToLower() == "localhost" & checkAccount)
                return this.CheckUser(username, password);
            return true;
        }
        public void GetCompterName()
        {
            // Builds a new CIMV2 scope on each call instead of reusing _scopeWin32, so it uses
            // whatever credentials are current at call time.
            ManagementScope scope = WmiHelper.Instance.GetScope(WmiHelper.NAMESPACE_CIMV2, this._trustAddress, this._userName, this._password);
            Tuple<int, HostInfo, string> tuple = WmiHelper.Instance.get_OSVersion(scope);
            if (tuple.Item1 == 0)
            {
                this._osVersion = tuple.Item2.OSVersion;
                this._computerName = tuple.Item2.Name;
            }
        }
        public void ExecuteWmiCommand(string commandLine)
        {
            WmiHelper.Instance.ExecuteCmd(this._scopeWin32, commandLine);
        }
        public Tuple<int, HostInfo, string> GetHostOSInfo()
        {
            // Returns the WMI result unchanged. A status of -2 only adds a WSMan connectivity test
            // whose steps are written to the log, which may also start services and change
            // TrustedHosts as TestPSConnect does.
            Tuple<int, HostInfo, string> ret = WmiHelper.Instance.get_OSVersion(_scopeWin32);
            if (ret.Item1 == -2)
            {
                List<string> logs = new List<string>();
                try
                {
                    logs.Add("begin test wsman.");
                    TestPSConnect(logs);
                }
                catch (Exception ex)
                {
                    logs.Add("test ps connnect ex:" + ex.Message);
                }

                LogManager.Instance.WriteInfos("GetHostOSInfo", logs);
            }
            return ret;
        }
        /// <summary>
        /// Returns true if any of three LogonUser attempts succeeds, or else if the account can be
        /// found through a directory or machine principal context opened with the same credentials.
        /// It returns false on any exception.
        /// </summary>
        private bool CheckUser(string userName, string password)
        {
            PrincipalContext principalContext = null;
            UserPrincipal principalUser = null;
            userName = userName.Replace("/", @"\");
            string domain = "";
            string[] sa = userName.Split(new char[] { '\\' });
            if (sa.Length > 1)
            {
                domain = sa[0];
                userName = sa[1];
                if (domain == ".")
                    domain = "";
            }
            try
            {
                IntPtr token = IntPtr.Zero;
                // The logon types are tried in turn, stopping at the first that succeeds; a token
                // handle is closed only when one was issued.
                bool rcheck = WinAPI.LogonUser(userName, domain, password, 2, 0, ref token);
                if (!rcheck)
                    rcheck = WinAPI.LogonUser(userName, domain, password, 5, 0, ref token);
                if (!rcheck)
                    rcheck = WinAPI.LogonUser(userName, domain, password, 3, 0, ref token);
                if (rcheck)
                {
                    if (token!= IntPtr.Zero)
                        WinAPI.CloseHandle(token);
                    return true;
                }
                // With a domain, a domain context on the default domain is opened and the user is
                // looked up by SAM account name. Without one, the machine context is used and the
                // user is looked up by name.
                if (!string.IsNullOrEmpty(domain))
                {
                    principalContext = new PrincipalContext(ContextType.Domain, null, null, userName, password);
                    principalUser = UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, userName);

                }
                else
                {
                    principalContext = new PrincipalContext(ContextType.Machine, null, null, userName, password);
                    principalUser = UserPrincipal.FindByIdentity(principalContext, IdentityType.Name, userName);
                }
                if (principalUser != null)
                {
                    principalUser.Dispose();
                    principalContext.Dispose();
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                LogManager.Instance.WriteError("CheckLocalUser", "User:" + userName + ",Error:" + ex.Message);
                if (principalUser != null)
                    principalUser.Dispose();
                if (principalContext != null)
                    principalContext.Dispose();
                return false;
            }
        }
        private void CheckLocalHost()
        {
            _trustAddress = _ipAddress;
            if (_ipAddress == "127.0.0.1")
            {
                _trustAddress = "localhost";
            }
            else if (_ipAddress.ToLower() != "localhost" && _ipAddress.ToLower() != "127.0.0.1")
            {
                string hostName = "";
                try
                {
                    hostName = Dns.GetHostName();
                    var machineName = hostName;
                    // When DNS gives an empty name or one containing "?", Environment.MachineName
                    // is used instead, and the reason is logged.
                    if (string.IsNullOrEmpty(hostName) || hostName.IndexOf("?") >= 0)
                    {
                        machineName = string.IsNullOrEmpty(hostName) ? "name is null." : "name contains ?";
                        hostName = Environment.MachineName;
                        machineName = machineName + "=> machineName:" + hostName;
                        LogManager.Instance.WriteInfo("checkLocalHost", "getComputerNameSuccess:" + machineName);
                    }
                }
                catch (Exception ex)
                {
                    LogManager.Instance.WriteInfo("checkLocalHost", "getComputerNameException:" + ex.Message);
                    try
                    {
                        hostName = Environment.MachineName;
                    }
                    catch (Exception ex1)
                    {
                        LogManager.Instance.WriteInfo("checkLocalHost1", "getComputerNameException:" + ex1.Message);
                    }
                }

                // Matches either the whole name or just the first dot-separated label,
                // case-insensitively. For example, "srv01.corp.local" against host name "SRV01"
                // compares "srv01" with "srv01" and counts as local.
                if (_ipAddress.ToLower() == hostName.ToLower() || _ipAddress.Split(new char[] { '.' })[0].ToLower() == hostName.Split(new char[] { '.' })[0].ToLower())
                {
                    _trustAddress = "localhost";
                }
                else
                {
                    // Only IPv4 addresses are compared, as text, against the address given to
                    // Init.
                    IPAddress[] ipAddresses = Dns.GetHostAddresses(hostName);
                    foreach (IPAddress ipAddress in ipAddresses)
                    {
                        if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                        {
                            if (ipAddress.ToString() == _ipAddress)
                            {
                                _trustAddress = "localhost";
                                break;
                            }
                        }
                    }
                    // BaseDirectory can end with a backslash, which Sep would double. For example,
                    // "C:\App\" + "\" + "Data" becomes "C:\App\\Data", and the Replace collapses
                    // it to "C:\App\Data".
                    var dataPath = AppDomain.CurrentDomain.BaseDirectory + Sep + "Data";
                    dataPath = dataPath.Replace("\\\\", "\\");

                    try
                    {

                        if (!Directory.Exists(dataPath))
                            Directory.CreateDirectory(dataPath);
                    }
                    catch (Exception ex)
                    {
                        LogManager.Instance.WriteInfo("checkLocalHost", "create data dir error:" + ex.Message);
                        // If the Data folder cannot be created, the method returns and keeps
                        // whatever trust address the name and IP checks produced.
                        return;
                    }

                    var configPath = dataPath + Sep + "host.txt";

                    // host.txt holds this machine's IPv4 addresses as last written. A non-local
                    // address that appears in it is still treated as local, so a match survives
                    // even when DNS no longer lists that address.
                    if (_trustAddress != "localhost")
                    {
                        if (!File.Exists(configPath))
                            return;
                        var content = File.ReadAllText(configPath);
                        var list = JsonConvert.DeserializeObject<List<OwnerMachine>>(content);
                        var machine = list.Find(c => c.IpAddress.ToLower() == _ipAddress.ToLower());
                        if (machine != null)
                        {
                            _trustAddress = "localhost";
                        }
                    }
                    else
                    {
                        // When the target is local, host.txt is replaced with every IPv4 address
                        // DNS currently returns for this machine, all under the current host name.
                        if (File.Exists(configPath))
                            File.Delete(configPath);

                        List<OwnerMachine> list = new List<OwnerMachine>();
                        foreach (IPAddress ipAddress in ipAddresses)
                        {
                            if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                            {
                                OwnerMachine om = new OwnerMachine() { ComputerName = hostName, IpAddress = ipAddress.ToString(), isIPV6 = ipAddress.IsIPv6LinkLocal };
                                list.Add(om);
                            }

                        }
                        var txtContent = JsonConvert.SerializeObject(list);
                        try
                        {
                            System.IO.StreamWriter writer = new System.IO.StreamWriter(configPath);
                            writer.Write(txtContent);
                            writer.Close();
                        }
                        catch (Exception ex)
                        {
                            LogManager.Instance.WriteError("CheckLocalHost", "  create config file failed: ErrorCode:4030, Message:" + ex.Message);
                        }
                    }

                }

            }
        }
        /// <summary>
        /// Returns the first IPv4 address DNS gives for this machine's host name, or the host name
        /// itself when DNS lists no IPv4 address.
        /// </summary>
        internal string GetLocalhostIP()
        {

            string hostName = Dns.GetHostName();
            IPAddress[] ipAddresses = Dns.GetHostAddresses(hostName);
            foreach (IPAddress ipAddress in ipAddresses)
            {
                if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ipAddress.ToString();
                }

            }
            return hostName;
           
        }
        /// <summary>
        /// Raises OperationNotice with this manager as sender, and only when a handler is attached.
        /// </summary>
        private void OnOperationNoice(ExportNoticeEvent e)
        {
            if (OperationNotice != null)
                OperationNotice(this, e);
        }
        /// <summary>
        /// ishv1 is fixed at false, so _scope always uses NAMESPACE_HYPER_V2. Both scopes use
        /// _trustAddress, so this must run after CheckLocalHost whenever the address or credentials
        /// change.
        /// </summary>
        public void ResetScope()
        {
            _scopeWin32 = WmiHelper.Instance.GetScope(WmiHelper.NAMESPACE_CIMV2, _trustAddress, _userName, _password);
            bool ishv1 = false;
            _scope = WmiHelper.Instance.GetScope(ishv1 ? WmiHelper.NAMESPACE_HYPER_V1 : WmiHelper.NAMESPACE_HYPER_V2, _trustAddress, _userName, _password);

        }
        /// <summary>
        /// Hands both shared scopes to the context, so the context works on the same host and
        /// namespaces as this manager.
        /// </summary>
        public void SetSope(BaseContext ctx)
        {
            ctx.SetScope(_scope, _scopeWin32);
        }
        /// <summary>
        /// With a user name, the share is created through a new CIMV2 scope on the given address
        /// and account; otherwise _scopeWin32 of the managed host is used. The share name is also
        /// passed as its description. The result is the helper's code, and -1 stays only if the
        /// helper is never reached.
        /// </summary>
        public int CreateNetShare(string path, string shareName, string ipAddress = null, string userName = null, string password = null, List<string> logs = null)
        {
            int ret = -1;
            if (!string.IsNullOrEmpty(userName))
            {
                ManagementScope scope = WmiHelper.Instance.GetScope(WmiHelper.NAMESPACE_CIMV2, ipAddress, userName, password);
                ret = WmiHelper.Instance.CreateShareNetFolder(scope, path, shareName, shareName, logs);
            }
            else
            {
                ret = WmiHelper.Instance.CreateShareNetFolder(this._scopeWin32, path, shareName, shareName, logs);
            }
            return ret;
        }
        /// <summary>
        /// Any exception from the helper becomes -1.
        /// </summary>
        public int RemoveNetShare(string ShareName)
        {
            try
            {
                return WmiHelper.Instance.RemoveShareNetFolder(this._scopeWin32, ShareName);
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// Maps a connection code of 0 to true and anything else to false, with the code written to
        /// logs. A successful path is appended to sharePaths, which the caller owns; exceptions are
        /// logged and give false.
        /// </summary>
        public bool ConnectNetShare(CNetConnectMgr cnet, string shareName, List<string> sharePaths, string userName = null, string password = null, List<string> logs = null, bool needAccount = false)
        {
                try
                {
                    if (logs == null)
                        logs = new List<string>();

                    uint retResult = 0;
                    // Only when no user is given and needAccount is set does shareName act as a
                    // bare share name. The UNC path is then built from _ipAddress and connected
                    // with the manager's own account.
                    if (string.IsNullOrEmpty(userName) & needAccount)
                    {
                        string str = @"\\" + _ipAddress + @"\" + shareName;
                        logs.Add("net path : " + str);
                        retResult = cnet.Connect(str, _userName, _password);

                        if (retResult == 0)
                            sharePaths.Add(str);
                    }
                    else
                    {
                        if (shareName.EndsWith("\\"))
                            shareName = shareName.Substring(0, shareName.Length - 1);
                        logs.Add("net path1 : " + shareName);
                        retResult = cnet.Connect(shareName, userName, password);

                        if (retResult == 0 && !sharePaths.Contains(shareName))
                            sharePaths.Add(shareName);
                    }
                    logs.Add("code:" + retResult.ToString());
                    if (retResult == 0)
                        return true;
                    return retResult == 0;
                }
                catch (Exception ex)
                {
                    if (logs != null)
                    {

                        if (string.IsNullOrEmpty(userName))
                            logs.Add("Connect to net share failed, ip:" + this._ipAddress + ",ShareName:" + shareName + ", Error:" + ex.Message);
                        else
                            logs.Add("Connect to net share failed, ShareName:" + shareName + ", Error:" + ex.Message);
                    }
                    return false;
                }
        }
        /// <summary>
        /// A missing CNetConnectMgr is created here. Unless isFullPath is set, the path is built as
        /// \\_ipAddress\shareName, and true means the disconnect returned code 0.
        /// </summary>
        public bool DisconnectNetShare(CNetConnectMgr cnet, string shareName, bool isFullPath = false)
        {
            if (cnet == null)
                cnet = new CNetConnectMgr();
            uint retResult = cnet.Disconnect(isFullPath ? shareName : @"\\" + _ipAddress + @"\" + shareName);
            return retResult == 0;
        }
        /// <summary>
        /// Runs "net use &lt;path&gt; /delete" and waits for it to exit; net.exe's exit code is not
        /// read, so the result is true whenever the process starts and ends. A caller-supplied
        /// process keeps its own FileName, and only Arguments and Verb are overwritten.
        /// </summary>
        public bool DisconnectNetShare(Process process, string shareName, bool isFullPath = false)
        {
            if (process == null)
            {
                process = new Process();
                process.StartInfo.FileName = "net.exe";
            }
            if (isFullPath)
                process.StartInfo.Arguments = "use \"" + shareName + "\" /delete";
            else
                process.StartInfo.Arguments = "use \"\\\\" + _ipAddress + "\\" + shareName + "\" /delete";
            process.StartInfo.Verb = "RunAs";
            process.Start();
            process.WaitForExit();
            process.Close();
            // Kill after Close is wrapped in an empty catch, so any error from it does not affect
            // the result.
            try
            {
                process.Kill();
            }
            catch
            {

            }
            return true;
            
        }
       
        public string GetFullNetSharePath(string shareName)
        {
            return "\\\\" + _ipAddress + "\\" + shareName + "\\";
        }
        /// <summary>
        /// True when the trust address is "localhost" in any letter case, which also covers an Init
        /// address of "LocalHost" that CheckLocalHost leaves unchanged.
        /// </summary>
        public bool IsLocal
        {
            get
            {
                return this._trustAddress.ToLower().Equals("localhost");
            }
        }
        public bool RunWinRMConfig()
        {
            Process process = null;
            try
            {
                process = new Process();
                process.StartInfo.FileName = "cmd.exe";
                // Runs winrm quickconfig through cmd.exe; its outcome is not checked. True means only
                // that the process started and exited.
                process.StartInfo.Arguments = "/c winrm quickconfig -quiet";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.Start();
                process.WaitForExit();
                process.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Kill runs after Close inside an empty catch, so nothing in this block can change
                // the returned value.
                try
                {
                    if (process != null)
                        process.Kill();
                }
                catch
                {

                }

            }
        }
        public HypervisorInfo GetHypervisor()
        {
            // If the hypervisor query finds nothing, the "vmms" service is started through the
            // CIMV2 scope and the query is run once more.
            ManagementObject mo = WmiHelper.Instance.GetHypervisorName(this._scope);
            if (mo == null)
            {
                WmiHelper.Instance.StartService("vmms", _scopeWin32);
                mo = WmiHelper.Instance.GetHypervisorName(this._scope);
            }
            // The hypervisor's Name property fills both Name and ComputerName, and the result is
            // tagged as a Hyper-V host with category value 2.
            HypervisorInfo item = new HypervisorInfo()
            {
                Name = mo.Properties["Name"].Value.ToString(),
                ComputerName = mo.Properties["Name"].Value.ToString(),
                IpAddress = this._ipAddress,
                UserName = this._userName,
                HostByOS = true,
                VirutalCategory = WELBELOR.HyperV.Common.VirutalCategory.HyperV,
                VirtualCategoryValue = 2
            };
            string str = WmiHelper.Instance.GetHostUUId(this._scopeWin32);
            item.UUID = str;
            // Side effect: the manager's account is added to the Hyper-V administrators group on
            // the host each time this runs.
            WmiHelper.Instance.AddUserToHyperVAdminGroup(_scopeWin32, _userName);
            return item;
        }
        public List<HostStorage> GetHostStorage()
        {
            List<HostStorage> list = new List<HostStorage>();
            // Produces one HostStorage per partition reported by the helper; used size is total
            // minus free, for example 500 total and 120 free gives 380 used, in the helper's
            // units.
            List<HardDiskPartition> list2 = WmiHelper.Instance.GetDiskListInfo(_scopeWin32, false);
            foreach (HardDiskPartition diskPartition in list2)
            {
                HostStorage item = new HostStorage()
                {
                    StorageName = diskPartition.VolumeName,
                    StoragePath = diskPartition.PartitionName,
                    SizeTotal = Convert.ToInt64(diskPartition.SumSpace),
                    SizeUsed = Convert.ToInt64(diskPartition.SumSpace - diskPartition.FreeSpace)
                };
                list.Add(item);
            }
            return list;
        }
        public List<VmMachineInfo> GetVmMachineList(string vmId = null)
        {
            DateTime dDate = DateTime.Now;
            List<string> logs = new List<string>();

            try
            {
                logs.Add("GetVmMachineList:begin Get vm list");
                // Listing all VMs and getting nothing triggers a start of "vmms" and a second
                // query. In every other case the method waits one second and queries again, and
                // the second result is the one returned.
                List<VmMachineInfo> list = WmiHelper.Instance.GetVirtualMachineList(this._scope, vmId);
                if ((list == null || list.Count == 0) && string.IsNullOrEmpty(vmId))
                {
                    WmiHelper.Instance.StartService("vmms", _scopeWin32);
                    list = WmiHelper.Instance.GetVirtualMachineList(this._scope, vmId);
                }
                else
                {
                    Thread.Sleep(1000);
                    list = WmiHelper.Instance.GetVirtualMachineList(this._scope, vmId);
                }
                if (list != null)
                    logs.Add("GetVmMachineList:" + string.Format("get {0} vm.", list.Count));
                else
                    logs.Add("GetVmMachineList:get null vm.");
                // When listing all VMs, the first entry of the list is removed before returning; a
                // lookup by vmId keeps every entry.
                if (list.Count > 0 && string.IsNullOrEmpty(vmId))
                    list.RemoveAt(0);
                TimeSpan span = new TimeSpan(DateTime.Now.Ticks - dDate.Ticks);
                // span.Minutes logs only the whole-minute part of the elapsed time, so a call of
                // 90 seconds logs 1.
                logs.Add(string.Format("retrieve time:{0}", span.Minutes));
            
                return list;
            }
            catch (Exception ex)
            {
                logs.Add("GetVmMachineList:Error=" + ex.Message);
                throw ex;
            }
            finally
            {
                // The collected log lines are written in finally, so they are written on both
                // success and exception.
                LogManager.Instance.WriteInfos("GetVmMachineList", logs);
            }
        }
        /// <summary>
        /// The first WMI entry is treated as the host: it is returned as an IsHost item carrying
        /// its InstanceID only when returnHost is set, and otherwise skipped. Every later entry
        /// becomes a VM, enriched with PowerShell queries for its settings and network adapter.
        /// </summary>
        public List<VmMachineInfo> GetVmMachineListByPS(bool returnHost = false)
        {
            DateTime dDate = DateTime.Now;
            List<string> logs = new List<string>();
            try
            {
                logs.Add("GetVmMachineList:begin Get vm list");
                List<WMIVmInfo> list = WmiHelper.Instance.GetVMList(this._scope);
                if (list != null)
                    logs.Add("GetVmMachineList:" + string.Format("get {0} vm.", list.Count));
                else
                    logs.Add("GetVmMachineList:get null vm.");
                List<VmMachineInfo> ret = new List<VmMachineInfo>();
                int index = 0;
                foreach (WMIVmInfo wmi in list)
                {
                    if (index == 0)
                    {
                        if (returnHost)
                        {
                            var host = new VmMachineInfo() { IsHost = true };
                            host.UUID = wmi.InstanceID;
                            ret.Add(host);
                        }
                        index++;
                    }
                    else
                    {
                        index++;
                        logs.Add(string.Format("GetVmMachineList: begin read {0} vm information. Name={1}", index, wmi.ElementName));
                        // Issues two PowerShell calls per VM, one for Get-VM by id and one for
                        // network adapters, so the time taken grows with the number of VMs.
                        PSVmSampleInfo psVmInfo = GetVMSampleViaPS(wmi.InstanceID, true);

                        PSNetworkAdapter adapter = GetVMNetwork(wmi.ElementName, logs, wmi.InstanceID);
                        VmMachineInfo vmInfo = new VmMachineInfo() { VmID = wmi.InstanceID, VMPath = wmi.VMPath };
                        vmInfo.EnabledState = WMIVmInfo.ConvertStrToVMState(wmi.EnabledState.ToString()).ToString();
                        // IPs from the matched adapter are joined with commas. A missing adapter
                        // or missing address list gives an empty string.
                        vmInfo.IpAddress = adapter == null ? "" : adapter.IPAddresses == null ? "" : string.Join(",", adapter.IPAddresses);
                        vmInfo.MacAddress = adapter == null ? "" : adapter.MacAddress;
                        vmInfo.Name = wmi.ElementName;
                        vmInfo.OSType = "";

                        if (psVmInfo != null)
                        {
                            // Startup memory is divided by 1024 twice, so 2147483648 becomes 2048;
                            // CPU count is copied as is. Both stay unset when the Get-VM call
                            // returned no data.
                            vmInfo.MemoryNum = Convert.ToInt32(psVmInfo.MemoryStartup / 1024 / 1024);
                            vmInfo.CPUNum = Convert.ToInt32(psVmInfo.ProcessorCount);
                        }
                        // A MAC with neither "-" nor ":" is split into two-character pairs joined
                        // by "-", for example "AABBCCDDEEFF" becomes "AA-BB-CC-DD-EE-FF".
                        if (vmInfo.MacAddress.IndexOf("-") < 0 && vmInfo.MacAddress.IndexOf(":") < 0)
                        {
                            List<string> strParts = new List<string>();
                            for (int i = 0; i < vmInfo.MacAddress.Length; i += 2)
                            {
                                strParts.Add(vmInfo.MacAddress.Substring(i, 2));
                            }
                            vmInfo.MacAddress = string.Join("-", strParts.ToArray());
                        }
                        ret.Add(vmInfo);
                    }

                }
                TimeSpan span = new TimeSpan(DateTime.Now.Ticks - dDate.Ticks);
                logs.Add(string.Format("retrieve time:{0}", span.Minutes));
                return ret;
            }
            catch (Exception ex)
            {
                logs.Add("GetVmMachineList:Error=" + ex.Message);
                throw ex;
            }
            finally
            {
                LogManager.Instance.WriteInfos("GetVmMachineList", logs);
            }
        }

        public object TestRemoveWin32()
        {
            return WmiHelper.Instance.GetDiskListInfo(_scopeWin32, false);
        }

        /// <summary>
        /// Returns null whenever the Get-VMHost call is not reported as succeeded.
        /// </summary>
        public PSHost GetVMHost()
        {
            PSResult<PSHost> psr = PSHelper.ExecuteCommand<PSHost>(this.GetConnect(false), "get-vmhost ", null);
 
            if (!psr.Succeeded)
                return null;
            return psr.Data;
        }
        /// <summary>
        /// A remote listing runs "ls" through PowerShell and retries up to 10 times, 500 ms apart,
        /// until a call succeeds with at least one entry; after the tenth try the last result is
        /// returned as is. A local listing reads the file system directly and always reports
        /// success.
        /// </summary>
        public PSResult<PSFileInfo> ListDirectory(string backupPath, bool isLocal = false, List<string> logs = null, string filter = null)
        {
            if (logs == null)
                logs = new List<string>();
            if (!isLocal)
            {
                logs.Add(" list dir ,is not local");
                WSManConnectionInfo connInfo = this.GetConnect(false);
                int retry = 0;
                do
                {
                    var cmd = "ls -path \"" + EscapeDoubleQuoted(backupPath) + "\"";
                    // With a filter the pattern becomes "<path>\<filter>*.*". For example, path
                    // "D:\bk" and filter "vm1" list "D:\bk\vm1*.*".
                    if (!string.IsNullOrEmpty(filter))
                        cmd = "ls -path \"" + EscapeDoubleQuoted(backupPath) + @"\" + EscapeDoubleQuoted(filter) + "*.*\"";

                    var ret = PSHelper.ExecuteCommands<PSFileInfo>(connInfo, cmd);
                    if (ret.Succeeded && (ret.Datas != null && ret.Datas.Count > 0))
                    {
                        return ret;
                    }
                    retry++;
                    if (retry < 10)
                        Thread.Sleep(500);
                    else
                        return ret;
                } while (true);
            }
            else
            {
                logs.Add(" list dir: is local");
                List<PSFileInfo> files = new List<PSFileInfo>();
               
                if (Directory.Exists(backupPath))
                {
                    logs.Add(" list dir: " + backupPath);
                    // Directories are listed before files. Each entry's Name is the text after the
                    // last separator, and Mode is "d----" for directories and "f----" for files.
                    var dirs = string.IsNullOrEmpty(filter) ? Directory.GetDirectories(backupPath) : Directory.GetDirectories(backupPath, filter + "*");
                    foreach (var dir in dirs)
                    {
                        DirectoryInfo dirInfo = new DirectoryInfo(dir);
                        PSFileInfo file1 = new PSFileInfo() { LastWriteTime = dirInfo.LastWriteTime, Length = dir.Length, Mode = "d----", Name = dir.Substring(dir.LastIndexOf(Sep) + 1) };
                        files.Add(file1);
                    }
                    var fs = string.IsNullOrEmpty(filter) ? Directory.GetFiles(backupPath) : Directory.GetFiles(backupPath, filter + "*.*");
                    foreach (var f in fs)
                    {
                        FileInfo fInfo = new FileInfo(f);
                        PSFileInfo file1 = new PSFileInfo() { LastWriteTime = fInfo.LastWriteTime, Length = fInfo.Length, Mode = "f----", Name = f.Substring(f.LastIndexOf(Sep) + 1) };
                        files.Add(file1);
                    }
                  
                }
                else if (File.Exists(backupPath))
                {
                    logs.Add(" list file: " + backupPath);
                    FileInfo fInfo = new FileInfo(backupPath);
                    PSFileInfo file1 = new PSFileInfo() { LastWriteTime = fInfo.LastWriteTime, Length = fInfo.Length, Mode = "f----", Name = backupPath.Substring(backupPath.LastIndexOf(Sep) + 1) };
                    files.Add(file1);
                }
                PSResult<PSFileInfo> ret = new PSResult<PSFileInfo>();
                ret.Datas.AddRange(files);
                ret.Succeeded = true;
                return ret;
            }
           
        }
        /// <summary>
        /// Runs MD through the PowerShell connection, so the folder is created on the managed host,
        /// not on the machine running this code.
        /// </summary>
        public PSResult<PSFileInfo> CreateDirectory(string backupPath)
        {
            var conn = this.GetConnect(false);
            var ret1 = PSHelper.ExecuteCommands<PSFileInfo>(conn, "MD \"" + EscapeDoubleQuoted(backupPath) + "\"");
            return ret1;
        }
        /// <summary>
        /// Looks up the VM through the Hyper-V scope by name, or by id when isId is set, and
        /// returns its state converted to the VM-state text.
        /// </summary>
        public string GetVmMachineStatus(string vmName, bool isId)
        {
            WMIVmInfo wmi = WmiHelper.Instance.GetVirutalMachineStatus(this._scope, vmName, isId);
            return WMIVmInfo.ConvertStrToVMState(wmi.EnabledState.ToString()).ToString();
        }
        /// <summary>
        /// A vmid takes precedence over vmName. The result code is 4074 on a lookup failure and 0
        /// otherwise; a VM that was not found gives code 0 with a null VmMachineInfo.
        /// </summary>
        public Tuple<int, VmMachineInfo, string> GetVmMachine(string vmName,string vmid, List<string> logs = null)
        {
            if (logs == null)
                logs = new List<string>();
            bool isid = !string.IsNullOrEmpty(vmid);
            var vmname = isid ? vmid : vmName;
            WMIVmInfo wmi = null;
            LogManager.Instance.WriteInfo("TT", "begin getvm.");
            try
            {
                wmi = WmiHelper.Instance.GetVirutalMachine(this._scope, vmname, isid, logs);
                LogManager.Instance.WriteInfo("TT", "  getvm finish.");
            }
            catch (Exception ex)
            {
                logs.Add("get vm exception:" + ex.Message);
                LogManager.Instance.WriteInfo("TT", "get vm exception:" + ex.Message);
                // When the id lookup throws and a name was also given, a second lookup by name is
                // tried. The error returned only if that also throws carries both exception
                // messages.
                if(isid && !string.IsNullOrEmpty(vmName))
                {
                    logs.Add("");
                    logs.Add(">>>>>>>>>>>>>>");
                    logs.Add("get vm by name:" + ex.Message);
                    try
                    {
                        wmi = WmiHelper.Instance.GetVirutalMachine(this._scope, vmName, false, logs);

                    }
                    catch (Exception ex1)
                    {
                        logs.Add("get vm by name exception:" + ex1.Message);
                        return new Tuple<int, VmMachineInfo, string>(4074, null, "Fetch virtual machine information error,please check destination host:" + this._ipAddress + " weather install hyper-V module: " + ex1.Message + ",," + ex.Message);
                        
                    }
                }
                else
                {
                    return new Tuple<int, VmMachineInfo, string>(4074, null, "Fetch virtual machine information error,please check destination host:" + this._ipAddress + " weather install hyper-V module: " + ex.Message);
                }
            }
            logs.Add("complete get vm.");
            if (wmi == null)
                return new Tuple<int, VmMachineInfo, string>(0, null, "");
            else
            {
                // With no name supplied, the VM's ElementName is used as the display name.
                if (string.IsNullOrEmpty(vmName))
                    vmName = wmi.ElementName;
                VmMachineInfo vmInfo = new VmMachineInfo() { VmID = wmi.Name, VMPath = wmi.VMPath };
                // The raw EnabledState value "6" is shown as "Disabled"; every other value goes
                // through ConvertStrToVMState.
                if (wmi.EnabledState.ToString() == "6")
                    vmInfo.EnabledState = "Disabled";
                else
                    vmInfo.EnabledState = WMIVmInfo.ConvertStrToVMState(wmi.EnabledState.ToString()).ToString();
                vmInfo.Name = vmName;
                vmInfo.OSType = "";
                return new Tuple<int, VmMachineInfo, string>(0, vmInfo, "success.");
            }
        }
        public PSVmInfo GetVM(string vmName, bool isId = false, List<string> logs = null, bool newSession = false)
        {
            return GetVMViaPowershell(vmName, isId, newSession, logs);
        }
        /// <summary>
        /// Selects the VM by vmId only, then turns it off with force. OperationTimeout is set to
        /// 300000 ms, five minutes, for this connection, and the command's output text is returned.
        /// </summary>
        public string StopVm(string vmName, string vmId)
        {
            WSManConnectionInfo conn = this.GetConnect(false);
            conn.OperationTimeout = 300000;
            return PSHelper.ExecuteCommandWithProcess(conn, "Get-VM -ID \"" + EscapeDoubleQuoted(vmId) + "\" | Stop-VM -TurnOff -Force");
        }

        /// <summary>
        /// Builds a new WSMan connection to the trust address on every call. With newSession, a
        /// default PSSessionOption is attached to it.
        /// </summary>
        private WSManConnectionInfo GetConnect(bool newSession = false)
        {
            WSManConnectionInfo connectionInfo = PSHelper.GetConnect(this._trustAddress, this._userName, this._password);
            if (newSession)
            {
                PSSessionOption option = new PSSessionOption();
                connectionInfo.SetSessionOptions(option);
            }
            return connectionInfo;
        }

        private PSMemory GetVMMemory(string elementName, List<string> logs, string vmId)
        {
            // Queries by VM name, which can match several VMs. A given vmId then picks the match
            // by case-insensitive VMId; otherwise the first result is taken.
            string cmd = string.Format("Get-VMMemory -VMName \"" + EscapeDoubleQuoted(elementName) + "\"");
            WSManConnectionInfo connectionInfo = GetConnect();
            PSResult<PSMemory> psr = PSHelper.ExecuteCommands<PSMemory>(connectionInfo, cmd);
            if (psr.Succeeded)
                logs.Add("GetvmMemory:get vm memory success.");
            else
            {
                logs.Add("GetvmMemory:get vm memory error." + psr.ErrorMessage);
                return null;
            }

            if (string.IsNullOrEmpty(vmId))
                return psr.Datas[0];
            else
                return psr.Datas.Find(m => m.VMId.ToString().ToLower() == vmId.ToLower());
        }
        /// <summary>
        /// Returns "" once the stop command has run, even when it printed an error, which goes only
        /// to logs; an exception's message is returned instead.
        /// </summary>
        internal string CloseVM(string vmID, List<string> logs = null)
        {
            if (logs == null)
                logs = new List<string>();
            logs.Add("  begin close vm \"" + vmID + "\"");
            try
            {
                var script = "$vm=Get-VM -ID \"" + EscapeDoubleQuoted(vmID) + "\"; Stop-VM -VM $vm";
               
                //    get execute resut
                WSManConnectionInfo connectionInfo = GetConnect();
                var ret = PSHelper.ExecuteCommandWithProcess(connectionInfo, script);

                if (!string.IsNullOrEmpty(ret))
                    logs.Add(" close result:" + ret);
                return "";
            }
            catch (Exception ex)
            {
                logs.Add("  close failed: error=>" + ex.Message);
                return ex.Message;
            }

        }
        /// <summary>
        /// Filters the VM's snapshots by name and removes those that match; true means the command
        /// printed nothing.
        /// </summary>
        public bool RemoveSnapshots(string vmName, string[] snapshotNames, List<string> logs = null)
        {
            if (logs == null)
                logs = new List<string>();
            logs.Add("begin remove VM snapshot. vmname:" + vmName + ", snapshot names:" + string.Join(", ", snapshotNames));

            try
            {
                var script = "$vm=Get-VM -ID '" + EscapeSingleQuoted(vmName) + "';Get-VMSnapshot -VM $vm | Where-Object {$_.Name -in @('" + string.Join(",", Array.ConvertAll(snapshotNames, EscapeSingleQuoted)) + "') } | Remove-VMSnapshot";
                // Names are escaped, joined with "," and then each comma becomes "','", so names a
                // and b turn @('a,b') into @('a','b'). Note that vmName is passed to Get-VM -ID.
                script = script.Replace(",", "','");
                WSManConnectionInfo connectionInfo = GetConnect();
                var ret = PSHelper.ExecuteCommandWithProcess(connectionInfo, script);
                logs.Add("Remove Snapshot:" + string.Join(",", snapshotNames) + " " + (string.IsNullOrEmpty(ret) ? "success." : "failed.") + ", Error:" + ret);
                return string.IsNullOrEmpty(ret);
            }
            catch (Exception ex)
            {
                logs.Add("Remove Snapshot:" + string.Join(",", snapshotNames) + " failed, Error:" + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Returns null on failure or when nothing is returned. Otherwise vmId, when given, picks
        /// the processor entry whose VMId matches case-insensitively, and without it the first
        /// entry is used.
        /// </summary>
        private PSCpu GetVMCpu(string elementName, List<string> logs, string vmId)
        {
            string cmd = string.Format("Get-VMProcessor -VMName \"" + EscapeDoubleQuoted(elementName) + "\"");
            WSManConnectionInfo connectionInfo = GetConnect();
            PSResult<PSCpu> psr = PSHelper.ExecuteCommands<PSCpu>(connectionInfo, cmd);
            logs.Add("GetVMCpu:get vm CPU " + (psr.Succeeded ? "success" : "error." + psr.ErrorMessage));
            if (!psr.Succeeded || (psr.Succeeded && psr.Datas.Count == 0))
                return null;
            else if (string.IsNullOrEmpty(vmId))
                return psr.Datas[0];
            else
                return psr.Datas.Find(c => c.VMId.ToString().ToLower() == vmId.ToLower());
        }
        /// <summary>
        /// The VM name is preferred and the id is used only when no name is given. A vmId still
        /// filters the results, which matters when several VMs share a name.
        /// </summary>
        public PSNetworkAdapter GetVMNetwork(string elementName, List<string> logs, string vmId)
        {
            string cmd = "";

            if (!string.IsNullOrEmpty(elementName))
                cmd = string.Format("Get-VMNetworkAdapter -VMName \"" + EscapeDoubleQuoted(elementName) + ("\""));
            else if (!string.IsNullOrEmpty(vmId))
                cmd = string.Format("$vm=Get-Vm -Id \"" + EscapeDoubleQuoted(vmId) + "\";Get-VMNetworkAdapter -VM $vm");
            WSManConnectionInfo connectionInfo = GetConnect();
            PSResult<PSNetworkAdapter> psr = PSHelper.ExecuteCommands<PSNetworkAdapter>(connectionInfo, cmd);
            logs.Add("GetVMNetwork:get vm network " + (psr.Succeeded ? "success" : "error." + psr.ErrorMessage));
            if (!psr.Succeeded || (psr.Succeeded && psr.Datas.Count == 0))
                return null;
            else if (string.IsNullOrEmpty(vmId))
                return psr.Datas[0];
            else
                return psr.Datas.Find(c => c.VMId.ToString().ToLower() == vmId.ToLower());
        }

        /// <summary>
        /// Never returns null: a failed or empty query gives a new empty list.
        /// </summary>
        public List<PSwitch> GetVMSwitch(List<string> logs)
        {
            string cmd = string.Format("Get-VMSwitch");
            WSManConnectionInfo connectionInfo = GetConnect();
            PSResult<PSwitch> psr = PSHelper.ExecuteCommands<PSwitch>(connectionInfo, cmd);
            logs.Add("Get-VMSwitch:get vm network " + (psr.Succeeded ? "success" : "error." + psr.ErrorMessage));
            if (!psr.Succeeded || (psr.Succeeded && psr.Datas.Count == 0))
                return new List<PSwitch>();
            else
                return psr.Datas;
        }
        /// <summary>
        /// Returns the single parsed VM, or null when the call yields no result or no data; a
        /// failure message is logged only when logs is supplied.
        /// </summary>
        private PSVmInfo GetVMViaPowershell(string elementName, bool isId = false, bool newSession = false, List<string> logs = null)
        {
            string script = string.Format("Get-VM -VMName \"" + EscapeDoubleQuoted(elementName) + "\"");
            if (isId)
                script = string.Format("Get-VM -Id \"" + EscapeDoubleQuoted(elementName) + "\"");
            if (logs != null)
                logs.Add(script);
            WSManConnectionInfo connectionInfo = GetConnect(newSession);
            PSResult<PSVmInfo> psr = PSHelper.ExecuteCommand<PSVmInfo>(connectionInfo, script, logs);
            if (psr == null)
            {
                if (logs != null)
                    logs.Add("ret is null");
                return null;
            }

            else
            {
                if (logs != null)
                {
                    if (!psr.Succeeded)
                        logs.Add("get vm failed:" + psr.ErrorMessage);
                }
                if (psr.Data != null)
                {
                   
                    return psr.Data;
                }
            }

            return null;
        }
        public PSVmInfo GetVMForUnregister(string elementName, bool isId = false, bool newSession = false, List<string> logs = null)
        {
            string script = string.Format("Get-VM -VMName \"" + EscapeDoubleQuoted(elementName) + "\"");
            if (isId)
                script = string.Format("Get-VM -Id \"" + EscapeDoubleQuoted(elementName) + "\"");
            if (logs != null)
                logs.Add(script);
            // Makes up to three attempts and returns the first VM data found. Between attempts it
            // forces a new session for the next connection, waits one second and runs a Get-VM
            // that uses the other selector, name instead of id or the reverse.
            int retry = 0;
            while(retry<3)
            {
                WSManConnectionInfo connectionInfo = GetConnect(newSession);
                PSResult<PSVmInfo> psr = PSHelper.ExecuteCommand<PSVmInfo>(connectionInfo, script, logs);
                if (logs != null)
                {
                    if (!psr.Succeeded)
                        logs.Add("get vm failed:" + psr.ErrorMessage);
                }
                if (psr.Data != null)
                {
                    return psr.Data;
                }
               
                //after deldete vm sometimes,the result is error because of not found vm.so must connect(maybe)
                newSession = true;
                System.Threading.Thread.Sleep(1000);
                string script1 = "";
                if (isId)
                    script1 = string.Format("Get-VM -VMName \"" + EscapeDoubleQuoted(elementName) + "\"");
                else
                    script1 = string.Format("Get-VM -Id \"" + EscapeDoubleQuoted(elementName) + "\"");
                psr = PSHelper.ExecuteCommand<PSVmInfo>(connectionInfo, script1, logs);
                retry++;
            }
           
            return null;
        }
        /// <summary>
        /// Lightweight Get-VM used per VM by GetVmMachineListByPS; it passes no log list and
        /// returns whatever data the call produced, possibly null.
        /// </summary>
        private PSVmSampleInfo GetVMSampleViaPS(string elementName, bool isId = false)
        {

            string script = string.Format("Get-VM -VMName \"" + EscapeDoubleQuoted(elementName) + "\"");
            if (isId)
                script = string.Format("Get-VM -Id \"" + EscapeDoubleQuoted(elementName) + "\"");
            WSManConnectionInfo connectionInfo = GetConnect();
            PSResult<PSVmSampleInfo> psr = PSHelper.ExecuteCommand<PSVmSampleInfo>(connectionInfo, script, null);
            return psr.Data;
        }

        public bool TestPSConnect(List<string> logs)
        {

            // Local hosts are reported as reachable without any WSMan test or service changes.
            if (IsLocal)
            {
                logs.Add("host is local");
                return true;
            }
            // A PowerShell connection is tested only for remote hosts. If the local WSMan test
            // fails, WinRM is started and remoting is enabled. In both branches the tested host is
            // added to TrustedHosts, so the client can reach it outside its domain.
            string ret = PSHelper.TestWSMan("test-wsman localhost");
            string[] svrs = new string[] { "WinRM" };
            if (string.IsNullOrEmpty(ret))
            {
                logs.Add("test wsman locak return null.");
                try
                {
                    System.ServiceProcess.ServiceController svr = new System.ServiceProcess.ServiceController(svrs[0]);
                    if (svr.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Stopped))
                    {
                        svr.Start();
                    }
                }
                catch (Exception ex)
                {
                    logs.Add("start service:" + svrs[0] + " failed:" + ex.Message);
                }
                var ret1 = PSHelper.ExecuteCommand(null, "enable-psremoting -Force");
                if (!string.IsNullOrEmpty(ret1))
                    logs.Add("enablep:" + ret1);
                ret1 = PSHelper.ExecuteCommand(null, "winrm quickconfig");
                if (!string.IsNullOrEmpty(ret1))
                    logs.Add("Winrm:" + ret1);
                ret1 = PSHelper.ExecuteCommand(null, "Set-Item -Path WSMan:\\localhost\\client\\trustedhosts -Value \"" + EscapeDoubleQuoted(_trustAddress) + "\" -Concatenate -Force");
                if (!string.IsNullOrEmpty(ret1))
                    logs.Add("setitem:" + ret1);

                logs.Add("test result:null");

            }
            else
            {
                //  run force
                logs.Add("test wsman locak return:." + ret);
                var ret2 = PSHelper.ExecuteCommand(null, "Set-Item -Path WSMan:\\localhost\\client\\trustedhosts -Value \"" + EscapeDoubleQuoted(_trustAddress) + "\" -Concatenate -Force");
                if (!string.IsNullOrEmpty(ret2))
                    logs.Add("setitem:" + ret2);
                logs.Add("test local result:pass");
            }
            

            // Whichever branch ran, local Winmgmt and WinRM are started if stopped, and a failure
            // to start is only logged.
            List<string> allSvrs = new List<string> { "Winmgmt", "WinRM" };
            foreach (string s in allSvrs)
            {
                try
                {

                    System.ServiceProcess.ServiceController svr = new System.ServiceProcess.ServiceController(s);
                    if (svr.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Stopped))
                    {
                        svr.Start();
                    }
                }
                catch (Exception ex)
                {
                    logs.Add("start service:" + s + " failed:" + ex.Message);
                }
            }
            // For a remote host, an empty test-wsman result starts Winmgmt, WinRM and LanmanServer
            // on that host through WMI, enables PowerShell remoting and configures WinRM there,
            // then tests once more. The method returns false only when that second test is also
            // empty.
            if (_trustAddress != "localhost")
            {
                string ret1 = PSHelper.TestWSMan("test-wsman " + _trustAddress);
                if (string.IsNullOrEmpty(ret1))
                {
                    logs.Add("test remote result:null");
                    // start service
                    WmiHelper.Instance.StartService("winmgmt", _scopeWin32);
                    logs.Add("winrm srv");

                    WmiHelper.Instance.StartService("WinRM", _scopeWin32);

                    logs.Add("lanmanserver srv");
                    WmiHelper.Instance.StartService("LanmanServer", _scopeWin32);

                    logs.Add("enable ps");

                    WmiHelper.Instance.EnablePSRemote(_scopeWin32);

                    logs.Add("winrm cfg");
                    WmiHelper.Instance.WinRMConfig(_scopeWin32);

                    // retest
                    ret1 = PSHelper.ExecuteCommand(null, "test-wsman " + _trustAddress);
                    if (string.IsNullOrEmpty(ret1))
                    {
                        logs.Add("test remote ps two:false");
                        return false;
                    }
                    logs.Add("test remote ps two:pass");
                    return true;
                }
            }
            return true;
        }
        /// <summary>
        /// Get-VHD can report the path in lower case. When the reported path is empty or equals the
        /// lowered input, the caller's spelling is restored, so "D:\VMs\a.vhdx" stays as given.
        /// </summary>
        public PSResult<PSVhdFilecs> GetVhdInfo(string vhdPath)
        {
            string script = string.Format("Get-VHD -Path \"" + EscapeDoubleQuoted(vhdPath) + "\"");
            WSManConnectionInfo connectionInfo = GetConnect();
            var result1 = PSHelper.ExecuteCommand<PSVhdFilecs>(connectionInfo, script, null);
            if(result1.Succeeded && result1.Data != null)
            {
                if (string.IsNullOrEmpty(result1.Data.Path) || result1.Data.Path == vhdPath.ToLower())
                    result1.Data.Path = vhdPath;
            }

            return result1;
        }
        /// <summary>
        /// File.Exists runs on the machine executing this code, not on the managed host, and null
        /// is returned when the file is not visible there.
        /// </summary>
        public string GetVhdParent(string vhdPath)
        {
            if (!File.Exists(vhdPath))
                return null;
            string script = string.Format("Get-VHD -Path \"" + EscapeDoubleQuoted(vhdPath) + "\" | select parentPath");
            WSManConnectionInfo connectionInfo = GetConnect();
            var result1 = PSHelper.ExecuteCommand(connectionInfo, script);
            if(!string.IsNullOrEmpty(result1) && !result1.StartsWith("Error:"))
            {
                // The select output has the form "@{ParentPath=...}". The prefix is cut and then
                // the final "}", so "@{ParentPath=D:\p.vhdx}" gives "D:\p.vhdx" and a disk with no
                // parent gives "". Output starting with "Error:" is returned unchanged.
                result1 = result1.Substring("@{ParentPath=".Length);
                if (!string.IsNullOrEmpty(result1))
                    result1 = result1.Substring(0, result1.Length - 1);
            }
           
            return result1;
        }

        public List<SnapshotInfo> GetVMSnapshotList(string elementName, List<string> logs = null, string vmId = "")
        {
            if (logs == null)
                logs = new List<string>();

            try
            {
                logs.Add("  wmi:get vm snapshot list, vmname:'" + elementName + "'");
                string script = string.Format("Get-VMSnapshot -VMName \"" + EscapeDoubleQuoted(elementName) + "\"");
                // Queries by name unless only a vmId is given. A vmId is then lowered and used to
                // keep only snapshots of that VM, so same-named VMs do not mix.
                if (string.IsNullOrEmpty(elementName) && !string.IsNullOrEmpty(vmId))
                    script = string.Format("$vm=get-vm -Id \"" + EscapeDoubleQuoted(vmId) + "\";Get-VMSnapshot -VM $vm");
                WSManConnectionInfo connectionInfo = GetConnect();
                var psr = PSHelper.ExecuteCommands<PSSnapShot>(connectionInfo, script);
                logs.Add(string.Format("  result:{0},ss qty:{1}", psr.Succeeded ? "true" : "false", psr.Succeeded ? psr.Datas.Count : 0));
                if(!string.IsNullOrEmpty(vmId))
                    vmId = vmId.ToLower();
                List<SnapshotInfo> rets = new List<SnapshotInfo>();
                psr.Datas.ForEach(d => {
                    if (!string.IsNullOrEmpty(vmId))
                    {
                        if (d.VMId.ToString().ToLower() != vmId)
                            return;
                    }
                    SnapshotInfo ss = new SnapshotInfo()
                    {
                        SnapshotID = d.Id.ToString(),
                        CreationTime = d.CreationTime,
                        Name = d.Name == null ? "" : d.Name,
						Notes = d.Notes,
                        ParentSnapshotId = d.ParentSnapshotId.ToString(),
                        Path = d.Path + Sep + "Snapshots",
                        IsDeleted = d.IsDeleted,
                        ParentSnapshotName = d.ParentSnapshotName
                    };
                    rets.Add(ss);
                });
                logs.Add("  wmi:get success.");
                return rets;
            }
            catch (Exception ex)
            {
                logs.Add("  wmi: get vm snapshot failed:" + ex.Message);
                return null;
            }

        }
        /// <summary>
        /// Lists the snapshots that are direct children of the given snapshot id; the method
        /// returns null on an exception, otherwise whatever Datas holds.
        /// </summary>
        internal List<PSSnapShot> GetChildSnapshots(string snapshotID, List<string> logs)
        {
            logs.Add("  begin get child snapshot ssid:" + snapshotID);
            try
            {
                var script = "$snapshot=Get-VMSnapshot -Id \"" + EscapeDoubleQuoted(snapshotID) + "\";"
                     + "Get-VMSnapshot -ChildOf $snapshot;";
                WSManConnectionInfo connectionInfo = GetConnect();
                var result = PSHelper.ExecuteCommands<PSSnapShot>(connectionInfo, script);
                logs.Add(result.Succeeded ? "  list success." : "  List failed:" + result.ErrorMessage);
                return result.Datas;
            }
            catch (Exception ex)
            {
                logs.Add("  execute failed: error=>" + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Note that elementName is used as the VM id for Get-VM -ID. Success means the command
        /// printed nothing; any output is returned as the failure text.
        /// </summary>
        public Tuple<bool, string> RenameSnapshot(string elementName, string oldName, string newName, List<string> logs)
        {
            logs.Add("begin rename VM snapshot name:-VMName \"" + elementName + "\" -Name \"" + oldName + "\" -NewName \"" + newName + "\"");
            try
            {
                string script = string.Format("$vm=Get-VM -ID \"" + EscapeDoubleQuoted(elementName) + "\";Rename-VMSnapshot -VM $vm -Name \"" + EscapeDoubleQuoted(oldName) + "\" -NewName \"" + EscapeDoubleQuoted(newName) + "\"");
                WSManConnectionInfo connectionInfo = GetConnect();
                var ret = PSHelper.ExecuteCommandWithProcess(connectionInfo, script);
                logs.Add(string.IsNullOrEmpty(ret) ? "Rename success." : ret);
                if (string.IsNullOrEmpty(ret))
                    return new Tuple<bool, string>(true, "");
                return new Tuple<bool, string>(false, ret);
            }
            catch (Exception ex)
            {
                logs.Add("execute failed: error=>" + ex.Message);
                return new Tuple<bool, string>(false, ex.Message);
            }
        }

        /// <summary>
        /// With clearCache, the VM's snapshots are first listed and discarded before the removal
        /// runs. Selection prefers the VM id, and falls back to a name query filtered by VMId.
        /// Command output is only logged, and the method returns true in every case.
        /// </summary>
        public bool RemoveAllSnapshots(string elementName, string vmId, List<string> logs = null, bool clearCache = false)
        {
            string snapshot = "";

            WSManConnectionInfo connectionInfo = GetConnect();

            if (logs == null)
                logs = new List<string>();
            if (clearCache)
            {
                snapshot = "Get-VMSnapshot -VMName \"" + EscapeDoubleQuoted(elementName) + "\" | Where-Object {$_.VMId -in @('" + EscapeSingleQuoted(vmId) + "') } | Out-Null";
                if (!string.IsNullOrEmpty(vmId))
                    snapshot = "$vm=Get-VM -Id \"" + EscapeDoubleQuoted(vmId) + "\";Get-VMSnapshot -VM $vm | Out-Null";

                var ret3 = PSHelper.ExecuteCommandWithProcess(connectionInfo, snapshot);
                if (!string.IsNullOrEmpty(ret3))
                    logs.Add("clear:" + ret3);
            }
            snapshot = "Get-VMSnapshot -VMName \"" + EscapeDoubleQuoted(elementName) + "\" | Where-Object {$_.VMId -in @('" + EscapeSingleQuoted(vmId) + "') } | Remove-VMSnapshot";
            if (!string.IsNullOrEmpty(vmId))
                snapshot = "$vm=Get-VM -Id \"" + EscapeDoubleQuoted(vmId) + "\";Get-VMSnapshot -VM $vm | Remove-VMSnapshot";

            if (logs != null)
                logs.Add(snapshot);
            var ret1 = PSHelper.ExecuteCommandWithProcess(connectionInfo, snapshot);
            if (!string.IsNullOrEmpty(ret1) && logs != null)
                logs.Add("rm sn:" + ret1);
            return true;
        }
        /// <summary>
        /// The vm argument is used only in the log line; the disks come from the snapshot id alone.
        /// </summary>
        internal List<PSnapshotDisk> GetSnapshotDisk(VmMachineInfo vm, string snapshotID, List<string> logs)
        {
            logs.Add("  begin get snapshot disk: -VMName \"" + vm.Name + "\" ssid:" + snapshotID);
            try
            {
                var script = "Get-VMSnapshot -Id \"" + EscapeDoubleQuoted(snapshotID) + "\" | get-vmharddiskdrive | select-object *";
                WSManConnectionInfo connectionInfo = GetConnect();
                var result = PSHelper.ExecuteCommands<PSnapshotDisk>(connectionInfo, script);
                logs.Add(result.Succeeded ? "  list success." : "  List failed:" + result.ErrorMessage);
                return result.Datas;
            }
            catch (Exception ex)
            {
                logs.Add("  execute failed: error=>" + ex.Message);
                return null;
            }
        }


        /// <summary>
        /// Tries WMI first. PowerShell replaces the WMI result when WMI fails, returns no disks, or
        /// returns any disk with controller number or location of -1. Otherwise the WMI disks are
        /// enriched with controller data from a second PowerShell query. elementName appears only
        /// in the log.
        /// </summary>
        public List<PSHardDiskDrive> GetVMHardDrive(string elementName, string vmId, List<string> logs = null, bool newSession = false)
        {
            if (logs == null)
                logs = new List<string>();
            logs.Add("  begin list VM hard disk: -VMName \"" + elementName + "\"");
            try
            {
                WSManConnectionInfo connectionInfo = GetConnect(newSession);


                var script1 = "$vm=Get-VM -ID \"" + EscapeDoubleQuoted(vmId) + "\"; Get-VMHardDiskDrive -VM $vm | Select-Object *";
                var result = WmiHelper.GetVMDiskInfoComplete(vmId);

                //    get resut
                logs.Add(result.Succeeded ? "  list success." : "  List failed:" + result.ErrorMessage);

                // get result is true. and query again .so need building.
                if (result.Succeeded)
                {
                    if (result.Datas == null || result.Datas.Count == 0 || result.Datas.Exists(di => di.ControllerNumber == -1 || di.ControllerLocation == -1))
                    {
                        logs.Add("wmi query return data ex. query vir ps.");

                        var result0 = PSHelper.ExecuteCommands<PSHardDiskDrive>(connectionInfo, script1);

                        logs.Add(result0.Succeeded ? "  list success." : "  List failed:" + result0.ErrorMessage);
                        return result0.Datas;
                    }
                    logs.Add("wmi query return success.");
                    // get dic info via ps.
                    var result2 = PSHelper.ExecuteCommands<PSHardDiskDrive>(connectionInfo, "$vm=Get-VM -Id \"" + EscapeDoubleQuoted(vmId) + "\";Get-vmharddiskdrive -vm $vm | select  Path,ControllerNumber,ControllerLocation,ControllerType");

                    if (result2.Succeeded && result2.Datas != null)
                    {
                        // Each WMI disk takes type, number and location from the PowerShell disk
                        // with the same path, ignoring case. Without a path match, a disk on the
                        // same controller number and location supplies only the type.
                        foreach (var di in result.Datas)
                        {
                            var hd = result2.Datas.Find(d => d.Path.ToLower() == di.Path.ToLower());
                            if (hd != null)
                            {
                                di.ControllerType = hd.ControllerType;
                                di.ControllerNumber = hd.ControllerNumber;
                                di.ControllerLocation = hd.ControllerLocation;
                            }
                            else
                            {
                                var hd1 = result2.Datas.Find(hd2 => hd2.ControllerNumber == di.ControllerNumber && hd2.ControllerLocation == di.ControllerLocation);
                                if (hd1 != null)
                                    di.ControllerType = hd1.ControllerType;
                            }

                        }
                    }
                    return result.Datas;
                }
                logs.Add("wmi query failed. query vir ps.");


                // use power shell query .
                var result1 = PSHelper.ExecuteCommands<PSHardDiskDrive>(connectionInfo, script1);

                logs.Add(result1.Succeeded ? "  list success." : "  List failed:" + result1.ErrorMessage);
                return result1.Datas;
            }
            catch (Exception ex)
            {
                logs.Add("  execute failed: error=>" + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Renames the VM selected by vmId to the given name; output and exceptions go only to
        /// logs.
        /// </summary>
        internal void RenameVm(string name, string vmId, List<string> logs)
        {
            if (logs == null)
                logs = new List<string>();
            logs.Add("  begin rename vm -VMName \"" + name + "\"");
            try
            {
                var script = "$vm=Get-VM -ID \"" + EscapeDoubleQuoted(vmId) + "\"; Rename-VM -VM $vm -NewName \"" + EscapeDoubleQuoted(name) + "\"";
                WSManConnectionInfo connectionInfo = GetConnect();
                var ret = PSHelper.ExecuteCommandWithProcess(connectionInfo, script);

                if (!string.IsNullOrEmpty(ret))
                    logs.Add(" rename result:" + ret);
            }
            catch (Exception ex)
            {
                logs.Add("  rename failed: error=>" + ex.Message);
            }
        }
        /// <summary>
        /// Returns the folder of the VM's first hard disk, for example "D:\VMs\web\disk.vhdx" gives
        /// "D:\VMs\web", or "" when no disk is found.
        /// </summary>
        public string GetVirtualMachineHardDiskPath(VmMachineInfo vm, List<string> logs = null)
        {
            if (logs == null)
                logs = new List<string>();
            List<PSHardDiskDrive> psDisk = GetVMHardDrive(vm.Name, vm.VmID, logs);
            if (psDisk == null || psDisk.Count == 0)
            {
                logs.Add("读取虚拟机磁盘位置信息失败!");
                return "";
            }
            var path = psDisk[0].Path;
            int pos = path.ToLower().LastIndexOf(Sep);
            return path.Substring(0, pos);
        }
        /// <summary>
        /// Runs rm on the managed host with a single-quoted path. The outcome is the call's
        /// Succeeded flag, and the log lines are written in finally.
        /// </summary>
        public bool RemoveFile(string filePath)
        {
            List<string> logs = new List<string>();
            logs.Add("begin remove file name: '" + filePath + "'");
            try
            {
                var cmd = "rm '" + EscapeSingleQuoted(filePath) + "'";
                WSManConnectionInfo connectionInfo = GetConnect();

                PSResult<bool> ret = PSHelper.ExecuteCommand<bool>(connectionInfo, cmd, null);
                logs.Add(ret.Succeeded ? "remove file success." : "remove file failed:" + ret.ErrorMessage);
                return ret.Succeeded;

            }
            catch (Exception ex)
            {
                logs.Add("execute failed: error=>" + ex.Message);
                return false;
            }
            finally
            {
                LogManager.Instance.WriteInfos("RemoveFile", logs);
            }
        }
        /// <summary>
        /// Every exporter shares this manager's scopes, and gets a new connection when passConnect
        /// is set. StorageVersion.V1 selects VmExporterV3, a shadow store selects VmExporterV5, and
        /// anything else selects VmExporterV4. Each subscribes to the notice relay, which
        /// DistroyExporter detaches again.
        /// </summary>
        public IVmExporter GetExporter(bool passConnect, BackupContext context, bool canRCT = false)
        {
            IVmExporter ret = null;
            if (passConnect)
                context.Connect = GetConnect();
            context.SetScope(this._scope, this._scopeWin32);
            if (context.StoreVersion == StorageVersion.V1)
            {
                // used for export old windows server vm.
                ret = new VmExporterV3(context, this);
                ret.OperationNotice += new EventHandler<ExportNoticeEvent>(VmExporter_OperationNotice);
                return ret;
            }
            else
            {
                if (context.StoreType == StoreType.Shadow)
                {
                    ret = new VmExporterV5(context, this);
                    ret.OperationNotice += new EventHandler<ExportNoticeEvent>(VmExporter_OperationNotice);
                    return ret;

                }
                else { 
                    ret = new VmExporterV4(context, this);
                    ret.OperationNotice += new EventHandler<ExportNoticeEvent>(VmExporter_OperationNotice);
                    return ret;
                }
            }
        }
        /// <summary>
        /// Stamps each notice with the address given to Init before re-raising it, so listeners can
        /// tell which host sent it.
        /// </summary>
        void VmExporter_OperationNotice(object sender, ExportNoticeEvent e)
        {
            e.SetHostIP(_ipAddress);
            OnOperationNoice(e);
        }
        public void SetContext(RestoreContext context)
        {
            context.SetScope(this._scope, this._scopeWin32);
        }
        /// <summary>
        /// The subtype of the context wins over its settings. FastRestoreContext gives
        /// InstantRecovery and MigrateContext gives VmMigrateV2. For other contexts,
        /// StorageVersion.V1 selects VmRestorerV4, a shadow location selects VmRestorerV5, and the
        /// rest VmRestorerVhd.
        /// </summary>
        public IVmRestorer GetRestorer(RestoreContext context)
        {
            context.Connect = GetConnect();
            context.SetScope(this._scope, this._scopeWin32);
            LogManager.Instance.WriteInfo("restorer", "debug");
            if (context is FastRestoreContext)
            {
                FastRestoreContext fc = context as FastRestoreContext;
                if (fc != null)
                {
                    InstantRecovery instant = new InstantRecovery(fc, this);
                    instant.OperationNotice += new EventHandler<ExportNoticeEvent>(VmExporter_OperationNotice);
                    return instant;
                }
            }
            else if (context is MigrateContext)
            {
                MigrateContext mc = context as MigrateContext;
                if (mc != null)
                {
                    // migrate 
                    VmMigrateV2 mig = new VmMigrateV2(mc, this);
                    mig.OperationNotice += new EventHandler<ExportNoticeEvent>(VmExporter_OperationNotice);
                    return mig;
                }
            }
            else
            {
                if(context.StoreVersion == StorageVersion.V1)
                {
                    // used for restore old windows server vm. (for version v1)
                    var restorer = new VmRestorerV4(context, this);
                    restorer.OperationNotice += new EventHandler<ExportNoticeEvent>(VmExporter_OperationNotice);
                    return restorer;
                }
                else if(context.LocationType == BackupLocationType.Shadow)
                {
                    VmRestorerV5 restorer = new VmRestorerV5(context, this);
                    restorer.OperationNotice += new EventHandler<ExportNoticeEvent>(VmExporter_OperationNotice);
                    return restorer;
                }
                else
                {
                    var restorer = new VmRestorerVhd(context, this);
                    restorer.OperationNotice += new EventHandler<ExportNoticeEvent>(VmExporter_OperationNotice);
                    return restorer;
                }

            }
            return null;
        }
        /// <summary>
        /// Detaches the notice relay from any restorer type this manager can hand out, plus
        /// VmMigrate. Errors are swallowed, and the caller's reference is left as it was.
        /// </summary>
        public void DistroyRestorer(IVmRestorer restorer)
        {
            try
            {
                VmRestorerV4 vr = restorer as VmRestorerV4;
                if (vr != null)
                {
                    vr.OperationNotice -= VmExporter_OperationNotice;
                    restorer = null;
                    return;
                }
                VmRestorerV5 v5 = restorer as VmRestorerV5;
                if (v5 != null)
                {
                    v5.OperationNotice -= VmExporter_OperationNotice;
                    restorer = null;
                    return;
                }
                VmRestorerVhd vhd = restorer as VmRestorerVhd;
                if(vhd != null)
                {
                    vhd.OperationNotice -= VmExporter_OperationNotice;
                    restorer = null;
                    return;
                }
                VmMigrate vm = restorer as VmMigrate;
                if (vm != null)
                {
                    vm.OperationNotice -= VmExporter_OperationNotice;
                    restorer = null;
                    return;
                }
                VmMigrateV2 vm2 = restorer as VmMigrateV2;
                if (vm2 != null)
                {
                    vm2.OperationNotice -= VmExporter_OperationNotice;
                    restorer = null;
                    return;
                }
                InstantRecovery instant = restorer as InstantRecovery;
                if (instant != null)
                {
                    instant.OperationNotice -= VmExporter_OperationNotice;
                    restorer = null;
                    return;

                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Detaches the notice relay from the three exporter types GetExporter creates; any other
        /// type is left untouched, and errors are swallowed.
        /// </summary>
        public void DistroyExporter(IVmExporter exporter)
        {
            try
            {
                VmExporterV3 vr = exporter as VmExporterV3;
                if (vr != null)
                {
                    vr.OperationNotice -= VmExporter_OperationNotice;
                    vr = null;
                    return;
                }
                VmExporterV4 expV4 = exporter as VmExporterV4;
                if (expV4 != null)
                {
                    expV4.OperationNotice -= VmExporter_OperationNotice;
                    expV4 = null;
                    return;
                }
                VmExporterV5 expV5 = exporter as VmExporterV5;
                if(expV5 != null)
                {
                    expV5.OperationNotice -= VmExporter_OperationNotice;
                    expV5 = null;
                    return;
                }
            }
            catch
            {

            }
        }

        internal IscsiEntity ParseIscsiAddress(string backupPath)
        {
            if (! backupPath.ToLower().StartsWith("iscsi:"))
                return null;
            if (backupPath.ToLower().StartsWith("iscsi:"))
                backupPath = backupPath.Substring(6);
            if (backupPath.StartsWith(@"\\"))
                backupPath = backupPath.Substring(2);
            if (backupPath.StartsWith(@"\"))
                backupPath = backupPath.Substring(1);
            string[] ss = backupPath.Split(new char[] {'\\' });
            string ip = ss[0];
            string port = "3260";
            if(ip.IndexOf(":") > 0)
            {
                string[] ctx = ip.Split(new char[] { ':' });
                ip = ctx[0];
                port = ctx[1];
            }
            string tagetIQN = "";
            if (ss.Length > 1)
                tagetIQN = ss[1];
            IscsiEntity ret = new IscsiEntity() { ServerIP = ip, ServerPort = port, TargetIQN = tagetIQN };

            return ret;
        }
        internal PSResult<IscsiTargetPortal> GetIscsiTargetPortal(string localIp, string port)
        {

            var cmd = "Get-IscsiTargetPortal";
            var filter = "";
            if (!string.IsNullOrEmpty(localIp))
                filter = "$_.TargetPortalAddress -eq \"" + EscapeDoubleQuoted(localIp) + "\"";
            if (!string.IsNullOrEmpty(port) && port != "0" && port != "3260")
                filter += " -and $_.TargetPortalPortNumber -eq \"" + EscapeDoubleQuoted(port) + "\"";
            if (!string.IsNullOrEmpty(filter))
                cmd += " | where-object {" + filter + "}";
            var ret = PSHelper.ExecuteCommands<IscsiTargetPortal>(GetConnect(), cmd);
            return ret;

        }
        /// <summary>
        /// An error from the portal update is returned at once. Otherwise targets under the
        /// matching portal are refreshed, that second command's output is ignored, and "" is
        /// returned.
        /// </summary>
        internal string UpdateIscsiTargetPortal(string localIP, string port, bool uptPortal = true)
        {
            var updateCmd = "Update-IscsiTargetPortal -TargetPortalAddress @(\"" + EscapeDoubleQuoted(localIP) + "\")";
            if ( port != "0" && port != "3260")
                updateCmd += " -TargetPortalPortNumber \"" + EscapeDoubleQuoted(port) + "\"";

            var ret4 = PSHelper.ExecuteCommandWithProcess(GetConnect(), updateCmd);
            if (!string.IsNullOrEmpty(ret4))
                return ret4;
            var filter = "";
            if (!string.IsNullOrEmpty(localIP))
                filter = "$_.TargetPortalAddress -eq \"" + EscapeDoubleQuoted(localIP) + "\"";
            if (!string.IsNullOrEmpty(port) && port != "0" && port != "3260")
                filter += " -and $_.TargetPortalPortNumber -eq \"" + EscapeDoubleQuoted(port) + "\"";
            PSHelper.ExecuteCommandWithProcess(GetConnect(), "get-IscsiTargetPortal | where-object {" + filter + "} | Update-IscsiTarget -IscsiTargetPortal");
            return "";
        }


        /// <summary>
        /// Returns a disk number, -1 when disks cannot be listed or none exist, or -2 when no disk
        /// matches. The quick path maps the iSCSI session with this IQN to its disk; the fallback
        /// checks each disk in turn.
        /// </summary>
        internal Tuple<int, string> FindDiskNumberByTargetIQN(string targetIqn, List<string> logs = null)
        {
            if (logs == null)
                logs = new List<string>();


            // get connected disks which connect iqn .
            var ro1 = "Get-iSCSISession | where-object {$_.TargetNodeAddress -eq \"" + EscapeDoubleQuoted(targetIqn) + "\"} | get-disk ";
            var r1 = PSHelper.ExecuteCommands<PSDiskInfo>(GetConnect(), ro1);
            if (r1.Succeeded && r1.Datas != null && r1.Datas.Count > 0)
            {
                logs.Add(" find dn by targetIqn:" + targetIqn + " ok");
                return new Tuple<int, string>(r1.Datas[0].Number, "success..");
            }

            logs.Add(" find dn by targetIqn:" + targetIqn + " failed:" + r1.ErrorMessage);

            var ro = "get-disk";
            var r = PSHelper.ExecuteCommands<PSDiskInfo>(GetConnect(), ro);
            if (!r.Succeeded)
            {
                logs.Add(" get disk list failed:" + r.ErrorMessage);
                return new Tuple<int, string>(-1, "get disk list failed:" + r.ErrorMessage);
            }
            else
            {
                if (r.Datas == null || r.Datas.Count == 0)
                    return new Tuple<int, string>(-1, "not found iscsi disk");

                foreach (PSDiskInfo di in r.Datas)
                {
                    // Using powershell check TargetIQN. "Get-IscsiSession"
                    var result = PSHelper.GetIscsiSessionByDiskNumber(GetConnect(), di.Number, targetIqn);
                    // An empty result from GetIscsiSessionByDiskNumber counts as a match, and the
                    // first such disk wins.
                    if (string.IsNullOrEmpty(result))
                    {
                        return new Tuple<int, string>(di.Number, "success.");
                    }
                }
                return new Tuple<int, string>(-2, "not found equils disk.");
            }


        }

        /// <summary>
        /// Adds -IsPersistent $true by default. It returns the command's output as the error text,
        /// or "" when the command printed nothing.
        /// </summary>
        internal string ConnectToIscsiTarget(string targetIqn, bool isPersist = true)
        {


            var cmd = "Connect-IscsiTarget -NodeAddress \"" + EscapeDoubleQuoted(targetIqn) + "\"";
            if (isPersist)
                cmd += " -IsPersistent $true";
            var ret5 = PSHelper.ExecuteCommandWithProcess(GetConnect(), cmd);
            if (!string.IsNullOrEmpty(ret5))
                return ret5;
            return "";
           
        }

        /// <summary>
        /// Always returns ""; outcomes appear only in logs. It unregisters the first matching
        /// session, disconnects the target by IQN, falling back to the session id, and finally
        /// queues a target refresh on the thread pool.
        /// </summary>
        public string DisconnectToIscsiTarget(string targetIqn, List<string> logs = null)
        {
            if (logs == null)
                logs = new List<string>();

            try
            {
                // Runs a session listing whose output is discarded and whose errors are ignored,
                // before the filtered query below.
                PSHelper.ExecuteCommand(GetConnect(), "Get-IscsiSession | Out-Null");
            }
            catch { }
            var ret = "";
            // disconnect session. and get result.
            var cmd = "Get-IscsiSession | where-object TargetNodeAddress -eq \"" + EscapeDoubleQuoted(targetIqn) + "\"";
            logs.Add(cmd);
            var sessionEntitys = PSHelper.ExecuteCommands<IscsiSession>(GetConnect(), cmd);
            if (!sessionEntitys.Succeeded)
            {
                logs.Add("query session failed:" + targetIqn + "." + sessionEntitys.ErrorMessage);
            }
            else
            {
                if (sessionEntitys.Datas == null || sessionEntitys.Datas.Count == 0)
                {
                    logs.Add("the special session not found by target iqn:" + targetIqn);
                }
                else
                {
                    var dt = DateTime.Now;
                    // Only the first session found for the IQN is unregistered.
                    var uncmd = "Unregister-IscsiSession -SessionIdentifier @(\"" + EscapeDoubleQuoted(sessionEntitys.Datas[0].SessionIdentifier) + "\")";
                    logs.Add("un:");
                    try
                    {
                        ret = PSHelper.ExecuteCommandWithProcess(GetConnect(), uncmd);
                        logs.Add("unreg session:" + new TimeSpan(DateTime.Now.Ticks - dt.Ticks).ToString() + "," + ret);

                    }
                    catch (Exception ex)
                    {
                        logs.Add("unreg session ex:" + new TimeSpan(DateTime.Now.Ticks - dt.Ticks).ToString() + "," + ex.Message);
                    }
                }
            }
            logs.Add("un1");
            var dt1 = DateTime.Now;
            try
            {
                var uncmd_disconnect_iscsitarget = "Disconnect-IscsiTarget -NodeAddress @(\"" + EscapeDoubleQuoted(targetIqn) + "\") -Confirm:$false";
                // The target disconnect runs on the target host. If it fails,
                // the session id is used instead, but that id exists only when the session query
                // above found one; otherwise the index throws and the catch logs it.
                ret = PSHelper.ExecuteCommandWithProcess(GetConnect(), uncmd_disconnect_iscsitarget);
                logs.Add("dis tar :" + new TimeSpan(DateTime.Now.Ticks - dt1.Ticks).ToString() + "," + ret);
                if (!string.IsNullOrEmpty(ret))
                {
                    uncmd_disconnect_iscsitarget = "Disconnect-IscsiTarget -SessionIdentifier \"" + EscapeDoubleQuoted(sessionEntitys.Datas[0].SessionIdentifier) + "\" -Confirm:$false";
                    ret = PSHelper.ExecuteCommandWithProcess(GetConnect(), uncmd_disconnect_iscsitarget);
                    if (!string.IsNullOrEmpty(ret))
                        logs.Add("dis tar1 :" + ret);
                }
            }
            catch (Exception ex)
            {
                logs.Add("dis tar ex:" + new TimeSpan(DateTime.Now.Ticks - dt1.Ticks).ToString() + "," + ex.Message);
            }
            // here must update iscsitarget. otherwise lastexception not work . and will not be update. 
            logs.Add("un3");
            // The refresh runs on a thread-pool thread, so this method returns before
            // Update-IscsiTarget finishes.
            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(UpdateIscsiTarget), null);
            return "";
        }
        /// <summary>
        /// Runs on a thread-pool thread with a new connection built from the fields at that moment,
        /// and its output is discarded.
        /// </summary>
        private void UpdateIscsiTarget(object state)
        {
            PSHelper.ExecuteCommandWithProcess(GetConnect(), "Update-IscsiTarget");
        }

      

        /// <summary>
        /// Mounts the partition at the given folder through Add-PartitionAccessPath and returns the
        /// command's output text, which is empty on success.
        /// </summary>
        internal string MountDiskToDirectory(int diskNumber, int partitionNumber, string mntDir)
        {
            var cmd = string.Format("Get-Partition -DiskNumber {0} -PartitionNumber {1} | Add-PartitionAccessPath -AccessPath '{2}'", diskNumber, partitionNumber, EscapeSingleQuoted(mntDir));
            return PSHelper.ExecuteCommandWithProcess(GetConnect(), cmd);
        }
        /// <summary>
        /// When the first removal prints anything, it logs the command, runs a partition lookup
        /// with discarded output, and retries the removal once, returning that retry's output.
        /// Otherwise it returns "".
        /// </summary>
        public string UMountDiskFromDirectory(int diskNumber, int partitionNumber, string mntDir, List<string> logs=null)
        {
            var cmd = string.Format("Get-Partition -DiskNumber {0} -PartitionNumber {1} | Remove-PartitionAccessPath -AccessPath \"{2}\"", diskNumber, partitionNumber, EscapeDoubleQuoted(mntDir));
            var ret6 = PSHelper.ExecuteCommandWithProcess(GetConnect(), cmd);
            if (!string.IsNullOrEmpty(ret6))
            {
                if (logs != null)
                    logs.Add(cmd);

                var cmd0 = string.Format("Get-Partition -DiskNumber {0} -PartitionNumber {1}  | Out-Null", diskNumber, partitionNumber);
                PSHelper.ExecuteCommandWithProcess(GetConnect(), cmd0);
                return PSHelper.ExecuteCommandWithProcess(GetConnect(), cmd);
            }
            else
                return "";
        }

        /// <summary>
        /// With needWait and a named IQN, an empty but successful result is polled up to 16 more
        /// times, one second apart, which allows about 16 s for the target to appear.
        /// </summary>
        internal PSResult<IscsiTarget> GetIscsiTarget(string targetIqn, bool needWait = false)
        {

            var cmd = "get-iscsitarget";
            if (!string.IsNullOrEmpty(targetIqn))
                cmd += " | where-object NodeAddress -eq '" + EscapeSingleQuoted(targetIqn) + "'";
            var ret = PSHelper.ExecuteCommands<IscsiTarget>(GetConnect(), cmd);
            if(needWait && !string.IsNullOrEmpty(targetIqn) && ret.Succeeded && ret.Datas.Count == 0)
            {
                // wait iscsi target .
                for(var i =0;i<=15;i++)
                {
                    Thread.Sleep(1000);
                    ret = PSHelper.ExecuteCommands<IscsiTarget>(GetConnect(), cmd);
                    if (ret.Succeeded && ret.Datas.Count > 0)
                        break;
                }
            }
            return ret;
        }
        /// <summary>
        /// The port is passed only when it is neither "0" nor "3260". The method returns the
        /// command's output as the error text, or "".
        /// </summary>
        internal string AddIscsiTargetPortal(string localIP, string port)
        {

            var cmd = "New-IscsiTargetPortal -TargetPortalAddress \"" + EscapeDoubleQuoted(localIP) + "\"";
            if (port != "0" && port != "3260")
                cmd = "New-IscsiTargetPortal -TargetPortalAddress \"" + EscapeDoubleQuoted(localIP) + "\" -TargetPortalPortNumber \"" + EscapeDoubleQuoted(port) + "\"";
            var ret = PSHelper.ExecuteCommandWithProcess(GetConnect(), cmd);
            if (!string.IsNullOrEmpty(ret))
                return ret;
            return "";
        }

        /// <summary>
        /// Selects the VM by vmID only, and true means Set-VM printed nothing.
        /// </summary>
        public bool DisableAutoCheckpoint(string vmName ,string vmID, List<string> logs = null)
        {
            string cmd = "$vm=Get-VM -ID '" + EscapeSingleQuoted(vmID) + "';Set-VM -VM $vm -AutomaticCheckpointsEnabled $False";
            string ret = PSHelper.ExecuteCommandWithProcess(GetConnect(), cmd);
            if (!string.IsNullOrEmpty(ret))
            {
                if (logs != null)
                    logs.Add(" Disble auto checkpoint failed:" + ret);
                return false;
            }
                
            else
                return true;

        }
        /// <summary>
        /// Sets the checkpoint type to Standard for the VM selected by vmID, and true means the
        /// command printed nothing.
        /// </summary>
        public bool EnableCheckpoint(string vmName, string vmID, List<string> logs = null)
        {
            string cmd = "$vm=Get-VM -ID '" + EscapeSingleQuoted(vmID) + "';Set-VM -VM $vm -CheckpointType Standard";
            string ret = PSHelper.ExecuteCommandWithProcess(GetConnect(), cmd);
            if (!string.IsNullOrEmpty(ret))
            {
                if (logs != null)
                    logs.Add(" enabled checkpoint failed:" + ret);
                return false;
            }
            else
                return true;

        }

        /// <summary>
        /// Escapes text for a PowerShell double-quoted string with backticks. Backticks are doubled
        /// first so the escapes added later are not doubled again; for example, a"b$c becomes
        /// a`"b`$c. Null and empty values are returned unchanged.
        /// </summary>
        private static string EscapeDoubleQuoted(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            return value.Replace("`", "``").Replace("\"", "`\"").Replace("$", "`$");
        }

        /// <summary>
        /// Escapes text for a PowerShell single-quoted string by doubling quotes, so O'Neil becomes
        /// O''Neil; null and empty values are returned unchanged.
        /// </summary>
        private static string EscapeSingleQuoted(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            return value.Replace("'", "''");
        }

    }
}
