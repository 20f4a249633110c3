/*
 * Central WMI access through a lazily created singleton. GetScope builds local scopes under the
 * caller's own identity and remote ones with NTLM credentials, and WmiQuery runs WQL on them and
 * returns a collection that callers dispose in a finally block. VM listing and configuration
 * follow Msvm association chains from a computer system to its settings, memory, processor and
 * network data, while disk, OS and service queries use Win32 classes. Commands such as net user,
 * net localgroup and WinRM setup run as new processes through Win32_Process.Create. Virtual
 * switches come from PowerShell first, with a WMI fallback.
 */
using CInvokeHY;
using System;
using System.Collections.Generic;
using System.Management;
using System.Management.Automation.Runspaces;
using System.Text.RegularExpressions;
using System.Threading;

namespace CInvokeHY
{
    public class WmiHelper
    {
        #region == Singleton ==
        private static object lockObj = new object();
        private static WmiHelper instance = null;
        /// <summary>
        /// The second null check inside the lock stops two threads that both saw null from each
        /// creating an instance.
        /// </summary>
        public static WmiHelper Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (lockObj)
                    {
                        if (instance == null)
                            instance = new WmiHelper();
                    }
                }
                return instance;
            }
        }

        #endregion

        #region  Namespaces

        /// <summary>
        /// WMI namespace names.
        /// </summary>
        internal readonly string NAMESPACE_CIMV2 = "root\\cimv2";

        /// <summary>
        /// Old (V1) virtualization namespace, until pre-RTM Windows 8.
        /// </summary>
        internal readonly string NAMESPACE_HYPER_V1 = "root\\virtualization";

        /// <summary>
        /// New (V2) virtualization namespace, since pre-RTM Windows 8.
        /// </summary>
        internal readonly string NAMESPACE_HYPER_V2 = "root\\virtualization\\v2";

        /// <summary>
        /// Private so that Instance is the only way to get the object.
        /// </summary>
        private WmiHelper()
        {

        }

        #endregion

        /// <summary>
        /// Escapes backslash, single quote and double quote with a backslash, so the value can sit
        /// inside either quote style of a WQL literal. Backslashes are replaced first so the added
        /// ones are not doubled again; e.g. C:\a'b becomes C:\\a\'b. Null passes through as null.
        /// </summary>
        internal static string EscapeWqlString(string value)
        {
            if (value == null)
                return null;
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Quotes a value for a Windows command line. Backslashes before a double quote are doubled
        /// and the quote is escaped, and trailing backslashes are doubled so they do not escape the
        /// closing quote. Examples: a"b gives "a\"b" and dir\ gives "dir\\". Null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            string text = Regex.Replace(value ?? "", @"(\\*)""", @"$1$1\""");
            text = Regex.Replace(text, @"(\\+)$", @"$1$1");
            return "\"" + text + "\"";
        }

        #region scope

        /// <summary>
        /// Local scope with no ConnectionOptions, so queries run as the calling process's identity.
        /// </summary>
        internal static ManagementScope GetScope(string wmiNamespace)
        {
            var scope = new ManagementScope(@"\\localhost\" + wmiNamespace);
            return scope;
        }

        internal ManagementScope GetScope()
        {
            return GetScope(NAMESPACE_CIMV2, "localhost", "", "");
        }

        internal ManagementScope GetScope(string wmiNamespace, string remoteComputer = "localhost", string userName = "", string password = "")
        {
            if (String.IsNullOrEmpty(remoteComputer) || remoteComputer.ToLower() == "localhost" || remoteComputer== "127.0.0.1")
            {
                return GetScope(wmiNamespace);
            }

            var scope = new ManagementScope(@"\\" + remoteComputer + @"\" + wmiNamespace);
            scope.Options = new ConnectionOptions();

            userName = userName.Replace("/", "\\");
            // Only the first two segments are used, so a\b\c gives domain a and user b.
            String[] tmp = userName.Split('\\');
            String domain = "";
            if (tmp.Length == 1)
            {
                domain = "default";
                userName = tmp[0];
            }
            else
            {
                domain = tmp[0];
                userName = tmp[1];
                if (domain == ".")
                    domain = "default";
            }

            scope.Options.Username = userName;
            scope.Options.Password = password;
            // Packet privacy encrypts the traffic, and impersonation with privileges enabled lets
            // invoked methods such as StartService act as the given account.
            scope.Options.Authentication = AuthenticationLevel.PacketPrivacy;
            scope.Options.Impersonation = ImpersonationLevel.Impersonate;
            scope.Options.EnablePrivileges = true;
            scope.Options.Authority = "ntlmdomain:" + domain;
            return scope;
        }

        #endregion

        #region query
        /// <summary>
        /// Reads the first Win32_OperatingSystem row. The integer is 0 with a filled HostInfo on
        /// success, -1 with null when no row comes back, and -2 with the exception text when the
        /// query throws. The collection is disposed on every path.
        /// </summary>
        public Tuple<int, HostInfo, string> get_OSVersion(ManagementScope scope)
        {
            ManagementObjectCollection resManageList = null;
            try
            {
                resManageList = WmiQuery(scope, "Select Name,csname,Caption,Version from Win32_OperatingSystem");
                foreach (ManagementObject manageObj in resManageList)
                {
                    // The as-casts turn a missing or non-string value into null instead of
                    // throwing, leaving that HostInfo field null.
                    object name = manageObj["Name"] as string;
                    object csname = manageObj["csname"] as string;
                    object caption = manageObj["Caption"] as string;
                    object Version = manageObj["Version"] as string;

                    HostInfo info = new HostInfo();
                    info.OSName = (String)name;
                    info.Name = (String)csname;
                    info.OSVersion = (String)Version;
                    info.OSCaption = (String)caption;
                    return new Tuple<int, HostInfo, string>((int)0, info, "success");
                }

                return new Tuple<int, HostInfo, string>((int)-1, null, "NotFound Host information");
            }
            catch (Exception ex)
            {
                return new Tuple<int, HostInfo, string>((int)-2, null, "Get host information failed:" + ex.Message);
            }
            finally
            {
                if (resManageList != null)
                    resManageList.Dispose();
            }
        }

        /// <summary>
        /// Returns the result collection, which the caller owns. A localhost scope is queried
        /// through its path string with a new searcher and no ConnectionOptions; any other server
        /// is connected first so that the scope's credentials apply.
        /// </summary>
        internal ManagementObjectCollection WmiQuery(ManagementScope scope, string query)
        {
            ManagementObjectCollection resManageList = null;
            ObjectQuery objQuery = new ObjectQuery(query);

            if (scope.Path.Server == "localhost")
            {
                using (var searcher = new ManagementObjectSearcher(scope.Path.Path, query))
                {
                    resManageList = searcher.Get();
                    searcher.Dispose();
                }
            }
            else
            {
                scope.Connect();
                using (var searcher = new ManagementObjectSearcher(scope, objQuery))
                {
                    resManageList = searcher.Get();
                    searcher.Dispose();
                }
            }
            return resManageList;
        }

        /// <summary>
        /// Looks up a server feature by exact name on the local cimv2 namespace; returns true when
        /// at least one row matches, and reading Count runs the query.
        /// </summary>
        internal bool IsFeatureInstalled(string featureName)
        {
            string query = "select * from Win32_ServerFeature where Name = '" + EscapeWqlString(featureName) + "'";
            var scope = GetScope(WmiHelper.Instance.NAMESPACE_CIMV2);
            ManagementObjectCollection result = WmiQuery(scope, query);
            return result != null && result.Count > 0;
        }

        /// <summary>
        /// Treats serviceName as a WMI class path, lists the instances of that class and returns
        /// the first, or null if there are none. The local branch uses the default namespace and
        /// ignores the scope.
        /// </summary>
        internal ManagementObject GetServiceObject(ManagementScope scope, string serviceName)
        {
            if (scope.Path.Server == "localhost")
            {

                var path = new ManagementPath(serviceName);
                var mgmtClass = new ManagementClass(path, null);
                ManagementObjectCollection instances = mgmtClass.GetInstances();
                var instance = GetFirstObjectFromCollection(instances);
                return instance;
            }
            else
            {
                scope.Connect();
                var path = new ManagementPath(serviceName);
                var mgmtClass = new ManagementClass(scope, path, null);
                ManagementObjectCollection instances = mgmtClass.GetInstances();
                var instance = GetFirstObjectFromCollection(instances);
                return instance;
            }
        }

        /// <summary>
        /// Null or empty collections give null; otherwise the first enumerated object is returned
        /// and the rest are not read.
        /// </summary>
        internal ManagementObject GetFirstObjectFromCollection(ManagementObjectCollection collection)
        {
            if (collection == null || collection.Count == 0)
                return null;

            foreach (ManagementObject r in collection)
                return r;
            return null;
        }


        /// <summary>
        /// Matches on ElementName, the display name, unless vmId is given; then Name is matched and
        /// name appears only in the error text. Throws instead of returning null when nothing
        /// matches.
        /// </summary>
        internal ManagementObject GetTargetComputer(ManagementScope scope, string name, string vmId = null)
        {
            ManagementObjectCollection vmSystems = null;
            try
            {
                string query = "SELECT * FROM Msvm_ComputerSystem WHERE ElementName = \"" + EscapeWqlString(name) + "\"";
                if (!string.IsNullOrEmpty(vmId))
                    query = "SELECT * FROM Msvm_ComputerSystem WHERE Name = \"" + EscapeWqlString(vmId) + "\"";

                vmSystems = WmiQuery(scope, query);
                ManagementObject vmSystem = (ManagementObject)GetFirstObjectFromCollection(vmSystems);

                if (vmSystem == null)
                    throw new Exception("Could not find virtual machine with name \"" + name + "\"");

                return vmSystem;

            }
            finally
            {
                if (vmSystems != null)
                    vmSystems.Dispose();
            }
        }

        /// <summary>
        /// Follows Msvm_SettingsDefineState from the computer system, in the ManagedElement role,
        /// to its Msvm_VirtualSystemSettingData objects in the SettingData role, returning
        /// instances rather than class definitions.
        /// </summary>
        private ManagementObjectCollection GetRelated(ManagementObject vmSystem)
        {
            ManagementObjectCollection vmSettings = vmSystem.GetRelated(
                "Msvm_VirtualSystemSettingData",
                "Msvm_SettingsDefineState",
                null,
                null,
                "SettingData",
                "ManagedElement",
                false,
                null);
            return vmSettings;
        }


        /// <summary>
        /// Resolves the VM by name or id and reads its configuration; a failed lookup surfaces as
        /// GetTargetComputer's exception.
        /// </summary>
        internal VmConfig GetVirutalMachineConfig(ManagementScope scope,string vmName, string vmID)
        {
            ManagementObject vmSystem = GetTargetComputer(scope, vmName, vmID);
            if (vmSystem == null)
                return null;
            return GetVirutalMachineConfig(vmSystem);
        }


        /// <summary>
        /// Reads only the first settings object that the association yields, and within it the
        /// first memory, processor and synthetic NIC entries; anything not found keeps its default
        /// of 0 or null. MemoryStartup comes from VirtualQuantity and MemoryMaximum from Limit.
        /// </summary>
        private VmConfig GetVirutalMachineConfig(ManagementObject vmSystem)
        {
           
            ManagementObjectCollection vmSettings = GetRelated(vmSystem);
            VmConfig vmConfig = new VmConfig();

          
            foreach (ManagementObject vmSetting in vmSettings)
            {
                foreach (ManagementObject mem in vmSetting.GetRelated("Msvm_MemorySettingData"))
                {
                    vmConfig.MemoryStartup = Convert.ToInt64(mem["VirtualQuantity"]);
                    vmConfig.MemoryMaximum = Convert.ToInt64(mem["Limit"]);
                    break;
                }
                foreach (ManagementObject proc in vmSetting.GetRelated("Msvm_ProcessorSettingData"))
                {
                    vmConfig.ProcessorCount = Convert.ToInt64(proc["VirtualQuantity"]);
                    break;
                }
                foreach (ManagementObject net in vmSetting.GetRelated("Msvm_SyntheticEthernetPortSettingData"))
                {
                    vmConfig.MacAddress = (string)net["Address"];
                    break;
                }
                // Second pass over the NICs for the guest network configuration. Only the first
                // address of the first adapter's first configuration is kept, and a null or empty
                // array leaves IpAddress null.
                foreach (ManagementObject net in vmSetting.GetRelated("Msvm_SyntheticEthernetPortSettingData"))
                {
                    foreach (ManagementObject config in net.GetRelated("Msvm_GuestNetworkAdapterConfiguration"))
                    {

                        var ips = (string[])config["IPAddresses"];
                        if (ips != null && ips.Length>0)
                            vmConfig.IpAddress = ips[0];
                        break;
                    }
                    break;
                }
               
                // The trailing break ends the loop after the first settings object.
                vmSetting.Dispose();
                break;
            }

            if (vmSettings != null)
                vmSettings.Dispose();

            return vmConfig;
        }


        /// <summary>
        /// Returns the first Msvm_ComputerSystem row, which callers treat as the host, or null when
        /// the namespace returns no rows.
        /// </summary>
        internal ManagementObject GetHypervisorName(ManagementScope scope)
        {
            ManagementObjectCollection vmSystems = null;
            try
            {
                string query = "SELECT * FROM Msvm_ComputerSystem";
                vmSystems = WmiQuery(scope, query);
                foreach (ManagementObject obj in vmSystems)
                {
                    return obj;
                }
            }
            finally
            {
                if (vmSystems != null)
                    vmSystems.Dispose();
            }
            return null;
        }

        /// <summary>
        /// Returns the UUID text of the first Win32_ComputerSystemProduct row, or null when there
        /// is none.
        /// </summary>
        internal string GetHostUUId(ManagementScope scope)
        {
            ManagementObjectCollection vmSystems = null;
            try
            {
                string query = "SELECT * FROM Win32_ComputerSystemProduct";
                vmSystems = WmiQuery(scope, query);
                foreach (ManagementObject obj in vmSystems)
                {
                    return obj.Properties["UUID"].Value.ToString();
                }
            }
            finally
            {
                if (vmSystems != null)
                    vmSystems.Dispose();
            }
            return null;
        }


        /// <summary>
        /// Each row becomes a VmMachineInfo with path, id, display name and state name. Memory,
        /// CPU, addresses and guest OS are read only when vmId is given, because each of them needs
        /// further association queries for every VM.
        /// </summary>
        public List<VmMachineInfo> GetVirtualMachineList(ManagementScope scope, string vmId = null)
        {
            List<VmMachineInfo> vmList = new List<VmMachineInfo>();
            ManagementObjectCollection vmSystems = null;
            try
            {
                string query = "SELECT * FROM Msvm_ComputerSystem";
                if (!String.IsNullOrEmpty(vmId))
                    query = "SELECT * FROM Msvm_ComputerSystem WHERE Name=\"" + EscapeWqlString(vmId) + "\"";
                vmSystems = WmiQuery(scope, query);
                foreach (ManagementObject vmSystem in vmSystems)
                {
                    VmMachineInfo vm = new VmMachineInfo() { VMPath = (vmSystem.Path == null) ? "" : vmSystem.Path.Path };
                    vm.VmID = vmSystem.Properties["Name"].Value.ToString();
                    // The numeric EnabledState is mapped to a VMState and stored as the enum name;
                    // e.g. "2" gives "Enabled" and "32768" gives "Paused".
                    vm.EnabledState = ConvertStrToVMState(vmSystem.Properties["EnabledState"].Value.ToString()).ToString();
                    vm.Name = vmSystem.Properties["ElementName"].Value.ToString();

                    vm.OSType = "";

                    if (!String.IsNullOrEmpty(vmId))
                    {
                        var config = GetVirutalMachineConfig(vmSystem);
                        vm.IpAddress = config.IpAddress;
                        vm.MacAddress = config.MacAddress;
                        // Multiplies the startup memory value by 1024 * 1024 in long arithmetic;
                        // e.g. 2048 becomes 2,147,483,648, which would not fit in an int.
                        vm.MemoryNum = config.MemoryStartup * 1024 * 1024;
                        vm.CPUNum = (int)config.ProcessorCount;
                        // The guest OS is looked up by display name, so for VMs with the same name
                        // the first summary row found is used.
                        var os =  GetOS(scope, vm.Name);
                        if (!String.IsNullOrEmpty(os))
                            vm.OSType = os; 

                    }
                  
                    vmList.Add(vm);
                }
            }
            finally
            {

                if (vmSystems != null)
                    vmSystems.Dispose();
            }
            return vmList;
        }



        internal static VMState ConvertStrToVMState(string statusCode)
        {
            VMState state = VMState.Undefined;
            // Code "6" is handled before the switch and mapped to Suspended. Any code not listed
            // gives Undefined.
            if (statusCode=="6")
                return VMState.Suspended;
            switch (statusCode)
            {
                case "0":
                    state = VMState.Unknown;
                    break;
                case "2":
                    state = VMState.Enabled;
                    break;
                case "3":
                    state = VMState.Disabled;
                    break;
                case "9":
                // Both the low code and its 32768-range counterpart give the same state: 9 and
                // 32768 give Paused, as 10 and 32770 give Starting.
                case "32768":
                    state = VMState.Paused;
                    break;
                case "32769":
                    state = VMState.Suspended;
                    break;
                case "10":
                case "32770":
                    state = VMState.Starting;
                    break;
                case "32771":
                    state = VMState.Snapshotting;

                    break;
                case "32773":
                    state = VMState.Saving;
                    break;
                case "32774":
                    state = VMState.Stopping;
                    break;
                case "32776":
                    state = VMState.Pausing;
                    break;
                case "32777":
                    state = VMState.Resuming;

                    break;
            }


            return state;
        }

        /// <summary>
        /// Returns GuestOperatingSystem from the first Msvm_SummaryInformation row with that
        /// display name; an empty string means there was no row or the value was null.
        /// </summary>
        private string GetOS(ManagementScope scope, string vmName)
        {
            ManagementObjectCollection vmSystems = null;
            try
            {
                string query = "SELECT * FROM Msvm_SummaryInformation Where ElementName=\"" + EscapeWqlString(vmName) + "\"";
                vmSystems = WmiQuery(scope, query);

                string os = "";
                foreach (ManagementObject vmSystem in vmSystems)
                {
                    if (vmSystem.Properties["GuestOperatingSystem"].Value!=null)
                        os = vmSystem.Properties["GuestOperatingSystem"].Value.ToString();
                    break;
                }
                return os;
            }
            finally
            {
                if (vmSystems != null)
                    vmSystems.Dispose();
            }
        }

        /// <summary>
        /// Drive types 2 and 3 are always listed and 4 only when includeNetwork is set; any other
        /// type is skipped. A null FreeSpace or Size converts to 0.
        /// </summary>
        public List<HardDiskPartition> GetDiskListInfo(ManagementScope scope, bool includeNetwork=false)
        {
            List<HardDiskPartition> list = new List<HardDiskPartition>();
            ManagementObjectCollection queryCollection=null;
            try
            {
                queryCollection = WmiQuery(scope, "select * from win32_logicaldisk");

                // Reading Count runs the query; an empty result gives an empty list, not null.
                if (queryCollection!=null && queryCollection.Count>0)
                {
                    foreach (ManagementObject mo in queryCollection)
                    {
                        int type = Convert.ToInt32(mo["DriveType"]);
                        switch(type)
                        {
                            case 2:   //可移动的磁盘设备
                            case 3:
                                HardDiskPartition devInfo = new HardDiskPartition();
                                devInfo.FreeSpace = Convert.ToDouble(mo["FreeSpace"]);
                                devInfo.SumSpace = Convert.ToDouble(mo["Size"]);
                                devInfo.PartitionName = (mo["DeviceID"] == null) ? "" : mo["DeviceID"].ToString();
                                devInfo.VolumeName = (mo["VolumeName"] == null) ? "" : mo["VolumeName"].ToString();
                                list.Add(devInfo);
                                break;
                            case 4://网络驱动器
                                if (includeNetwork)
                                {
                                    HardDiskPartition donwLoadInfo = new HardDiskPartition();
                                    donwLoadInfo.FreeSpace = Convert.ToDouble(mo["FreeSpace"]);
                                    donwLoadInfo.SumSpace = Convert.ToDouble(mo["Size"]);
                                    donwLoadInfo.PartitionName = (mo["DeviceID"] == null) ? "" : mo["DeviceID"].ToString();
                                    donwLoadInfo.VolumeName = (mo["VolumeName"] == null) ? "" : mo["VolumeName"].ToString();
                                    list.Add(donwLoadInfo);
                                }
                                break;
                        }
                    }
                }
            }
            finally
            {
                if (queryCollection!=null)
                    queryCollection.Dispose();
            }
            return list;
        }


        /// <summary>
        /// Returns the free bytes of the first matching logical disk, or 0 when no disk matches,
        /// the same value a full disk reports.
        /// </summary>
        public double GetDiskFreeSpace(ManagementScope scope, string deviceID)
        {
            ManagementObjectCollection queryCollection = null;
            try
            {
                queryCollection = WmiQuery(scope, "select * from Win32_LogicalDisk where DeviceID='" + EscapeWqlString(deviceID) + "'");

                if (queryCollection != null && queryCollection.Count > 0)
                {
                    foreach (ManagementObject mo in queryCollection)
                    {
                        return Convert.ToDouble(mo["FreeSpace"]);
                    }
                }
            }
            finally
            {
                if (queryCollection != null)
                    queryCollection.Dispose();
            }
            return 0;
        }
        #endregion

        #region method invoker

        /// <summary>
        /// Launches "cmd.exe /c WinRM quickconfig" through Win32_Process.Create with a 5-second
        /// invoke timeout. A return value of 0 means only that the process was created, not that
        /// the command finished or succeeded.
        /// </summary>
        public bool WinRMConfig(ManagementScope scope)
        {
            var options = new ObjectGetOptions(null, TimeSpan.MaxValue, true);

            var path = new ManagementPath("Win32_Process");
            ManagementClass processClass = null;
            ManagementBaseObject pramIn = null;
            ManagementBaseObject pramOut = null;
            try
            {
                if (scope.Path.Server == "localhost")
                    processClass = new ManagementClass(path, options);
                else
                    processClass = new ManagementClass(scope, path, options);

                pramIn = processClass.GetMethodParameters("Create");

                pramIn["CommandLine"] = "cmd.exe /c WinRM quickconfig";

                InvokeMethodOptions invokeOptions = new System.Management.InvokeMethodOptions();
                invokeOptions.Timeout = new TimeSpan(0, 0, 0, 5);

                pramOut = processClass.InvokeMethod("Create", pramIn, invokeOptions);
                var ret = pramOut["Returnvalue"].ToString();
                // Only "0" gives true; an empty or non-zero return value gives false.
                return String.IsNullOrEmpty(ret) == true ? false : ret == "0" ? true : false;

            }
            finally
            {
                if (pramOut != null)
                    pramOut.Dispose();
                if (pramIn != null)
                    pramIn.Dispose();
                if (processClass != null)
                    processClass.Dispose();
            }

        }

        /// <summary>
        /// Same pattern as WinRMConfig, running powershell enable-psremoting -Force; here pramOut
        /// holds the input parameters and pramIn the returned output.
        /// </summary>
        public bool EnablePSRemote(ManagementScope scope)
        {
            var options = new ObjectGetOptions(null, TimeSpan.MaxValue, true);

            var path = new ManagementPath("Win32_Process");
            ManagementClass processClass = null;
            ManagementBaseObject pramIn = null;
            ManagementBaseObject pramOut = null;
            try
            {
                if (scope.Path.Server == "localhost")
                    processClass = new ManagementClass(path, options);
                else
                    processClass = new ManagementClass(scope, path, options);

                pramOut = processClass.GetMethodParameters("Create");

                pramOut["CommandLine"] = "powershell.exe enable-psremoting -Force";

                InvokeMethodOptions invokeOptions = new System.Management.InvokeMethodOptions();
                invokeOptions.Timeout = new TimeSpan(0, 0, 0, 5);

                pramIn = processClass.InvokeMethod("Create", pramOut, invokeOptions);
                var ret = pramIn["Returnvalue"].ToString();
                return String.IsNullOrEmpty(ret) == true ? false : ret == "0" ? true : false;

            }
            finally
            {
                if (pramIn != null)
                    pramIn.Dispose();
                if (pramOut != null)
                    pramOut.Dispose();
                if (processClass != null)
                    processClass.Dispose();
            }

        }


        /// <summary>
        /// Returns true at once when the service already reports Running. Otherwise calls
        /// Win32_Service.StartService with no arguments and returns true only for return value 0.
        /// </summary>
        public bool StartService(string serviceName, ManagementScope scope)
        {
            var status=GetServiceStatus(serviceName, scope);
            if (status == "Running")
                return true;

                var options = new ObjectGetOptions(null, TimeSpan.MaxValue, true);

                // The service name goes into the object path as given, inside double quotes.
                var path = new ManagementPath("win32_service.Name=\"" + serviceName + "\"");

                ManagementObject serviceClass = null;
                try
                {
                    if (scope.Path.Server == "localhost")
                        serviceClass = new ManagementObject(path, options);
                    else
                        serviceClass = new ManagementObject(scope, path, options);

                    InvokeMethodOptions invokeOptions = new System.Management.InvokeMethodOptions();
                    invokeOptions.Timeout = new TimeSpan(0, 0, 0, 5);

                    ManagementBaseObject objOut = serviceClass.InvokeMethod("StartService", null, invokeOptions);


                    var ret = objOut["Returnvalue"].ToString();
                    objOut.Dispose();
                    return ret == "0";
                }
                finally
                {
                    if (serviceClass != null)
                        serviceClass.Dispose();
                }

    
        }

        /// <summary>
        /// Returns the State text of the first matching service, such as Running or Stopped, or an
        /// empty string when none matches.
        /// </summary>
        public string GetServiceStatus(string serviceName, ManagementScope scope)
        {

            var query = "SELECT * FROM Win32_Service where Name=\"" + EscapeWqlString(serviceName) + "\"";
            ManagementObjectCollection services = WmiQuery(scope,query);

            foreach (ManagementObject service in services)
            {
                string state = service["State"].ToString();
                string started = service["Started"].ToString();

                return state;
            }

            if (services != null)
                services.Dispose();
            return "";
        }

       

        /// <summary>
        /// Runs net user with the name and password quoted by QuoteArgument; e.g. name svc user and
        /// password pw\ give: net user "svc user" "pw\\" /add. True means only that Create returned
        /// without throwing, because the process result is not read.
        /// </summary>
        public bool AddUser(ManagementScope scope, string _NewUserName, string _NewPassWord)
        {
            ManagementClass processClass = null;
            try
            {
                processClass = GetClass(scope, "Win32_Process");
                ManagementBaseObject methodParam = processClass.GetMethodParameters("Create");
                methodParam["CommandLine"] = "net user " + QuoteArgument(_NewUserName) + " " + QuoteArgument(_NewPassWord) + " /add";
                ManagementBaseObject result = processClass.InvokeMethod("Create", methodParam, null);

                if (methodParam != null)
                    methodParam.Dispose();
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (processClass != null)
                    processClass.Dispose();
            }
        }

        /// <summary>
        /// Runs net localgroup in a hidden window, with the user quoted by QuoteArgument and the
        /// group name wrapped in plain quotes. Returns true once Create returns; if anything
        /// throws, it writes a log entry and returns false.
        /// </summary>
        public bool AddUserToGroup(ManagementScope scope, string _UserName,string _GroupName)
        {
         
            ManagementClass processClass = null;
            try
            {
                processClass = GetClass(scope, "Win32_Process");
                string commad = "net localgroup \"" + _GroupName + "\" " + QuoteArgument(_UserName) + " /add ";

                //隐藏窗口
                ManagementObject ProcessStartup = new ManagementClass("Win32_ProcessStartup").CreateInstance();
                // The Win32_ProcessStartup instance comes from the local default namespace, even
                // when the process class is bound to a remote scope.
                ProcessStartup.Properties["ShowWindow"].Value = 0;
                object[] MyArr ={ commad, null, ProcessStartup, null };

                ManagementBaseObject methodParam = processClass.GetMethodParameters("Create");
                methodParam["CommandLine"] = commad;
                methodParam["ProcessStartupInformation"] = ProcessStartup;
                ManagementBaseObject result = processClass.InvokeMethod("Create", methodParam, null);

                if (result != null)
                    result.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                LogManager.Instance.WriteError("add2grp", "add to " + _GroupName +" grp failed:"+ex.Message);
                return false;
            }
            finally
            {
                if (processClass != null)
                    processClass.Dispose();
            }
        }

        /// <summary>
        /// An empty user name returns true without making any call. Otherwise the user is added to
        /// four groups in order, each result is ignored, and true is returned.
        /// </summary>
        public bool AddUserToHyperVAdminGroup(ManagementScope scope, string _UserName)
        {

            if (string.IsNullOrEmpty(_UserName))
                return true;

           AddUserToGroup(scope, _UserName, "Administrators");
           AddUserToGroup(scope, _UserName, "Hyper-V Administrators");
           AddUserToGroup(scope, _UserName, "Distributed COM Users");
           AddUserToGroup(scope, _UserName, "Performance Log Users");

            return true;
        }

        /// <summary>
        /// A null scope or a localhost server gives a class in the local default namespace;
        /// otherwise the class is bound to the scope.
        /// </summary>
        public ManagementClass GetClass(ManagementScope scope,string ClassName, ObjectGetOptions option=null)
        {
            if (scope==null || scope.Path.Server == "localhost")
                return new ManagementClass(new ManagementPath(ClassName), option);
            return new ManagementClass(scope, new ManagementPath(ClassName), option);
        }


        /// <summary>
        /// Runs Get-VMSwitch in a new local runspace and maps each result's Id, Name and SwitchType
        /// to strings. An exception returns the switches collected so far, which may be none, and
        /// the runspace is closed and disposed on every path.
        /// </summary>
        public List<VMSwitch> GetVMSwitchesByPS(List<string> logs)
        {
            var ret = new List<VMSwitch>();
            Runspace runspace = null;
            try
            {
           
                var scriptText = "Get-VMSwitch";
                runspace = RunspaceFactory.CreateRunspace();
                runspace.Open();
                using (var psInstance = System.Management.Automation.PowerShell.Create())
                {
                    psInstance.Runspace = runspace;
                    psInstance.AddScript(scriptText);
                    // A null result returns null rather than an empty list.
                    var result = psInstance.Invoke();
                    if (result == null)
                    {
                        return null;
                    }

                    foreach (var item in result)
                    {
                        var detail = new VMSwitch()
                        {
                            Id = item.Properties["Id"].Value.ToString(),
                            Name = item.Properties["Name"].Value.ToString(),
                            SwitchType = item.Properties["SwitchType"].Value.ToString()
                        };

                        ret.Add(detail);
                    }
                }

            }
            catch(Exception ex)
            {
                return ret;
            }
            finally
            {
                if(runspace!=null)
                {
                    runspace.Close();
                    runspace.Dispose();
                }
            }
            return ret;
        }
        /// <summary>
        /// Uses the PowerShell result whenever it holds at least one switch. Otherwise it queries
        /// the local V2 namespace and drops switches whose settings data cannot be read. A
        /// ManagementException there falls back to V1 and keeps any V2 entries already added.
        /// </summary>
        public List<VMSwitch> GetVMSwitches(List<string> logs)
        {
            var switchesa = GetVMSwitchesByPS(logs);
            if (switchesa.Count > 0)
                return switchesa;

            List<VMSwitch> switches = new List<VMSwitch>();
            ManagementScope scope = null;

            try
            {
                // 1. 优先尝试 V2 命名空间
                scope = GetScope(NAMESPACE_HYPER_V2);
                using (var searcher = new ManagementObjectSearcher(
                    scope,
                    new ObjectQuery("SELECT * FROM Msvm_VirtualEthernetSwitch")))
                {
                    foreach (ManagementObject switchObj in searcher.Get())
                    {
                        var swInfo = ExtractSwitchInfo(switchObj);
                        if (swInfo != null)
                        {
                            switches.Add(swInfo);
                        }
                    }
                }
            }
            catch (ManagementException ex)
            {
                // V2 命名空间不可用时降级 V1
                logs.Add("wmi query v2 ex:" + ex.Message);
                try
                {
                    scope = GetScope(NAMESPACE_HYPER_V1);
                    using (var searcher = new ManagementObjectSearcher(
                        scope,
                        new ObjectQuery("SELECT * FROM Msvm_VirtualEthernetSwitch")))
                    {
                        foreach (ManagementObject switchObj in searcher.Get())
                        {
                           // V1 entries skip the settings lookup: the id is the Name property or a
                           // new GUID, so a missing Name gives a different id on each call, and
                           // SwitchType is set to Unknown.
                           var swInfo = new VMSwitch
                            {
                                Id = switchObj["Name"]?.ToString() ?? Guid.NewGuid().ToString(),
                                Name = switchObj["ElementName"]?.ToString() ?? "Unknown Switch",
                                SwitchType = "Unknown",
                                IsManagementOs = false
                            };
                            switches.Add(swInfo);
                        }
                    }
                }
                catch (Exception v1Ex)
                {
                     logs.Add("wmi query v1 ex:" + v1Ex.Message);
                }
            }

            return switches;
        }

        /// <summary>
        /// Builds a switch from its display name and the InstanceID of its associated settings
        /// data, leaving SwitchType unset. Returns null when no settings object is found or
        /// anything throws, and the caller then drops the switch.
        /// </summary>
        private static VMSwitch ExtractSwitchInfo(ManagementObject switchObj)
        {
            try
            {
                string name = switchObj["ElementName"]?.ToString() ?? "Unknown";
                string path = switchObj["__PATH"]?.ToString() ?? string.Empty;

               
                // 关联查询获取设置数据
                var settingData = GetAssociatedSettingData(switchObj);
                if (settingData == null)
                {
                    return null;
                }

                string instanceId = settingData["InstanceID"]?.ToString() ?? string.Empty;

                // 生成唯一ID（优先使用InstanceId）
                string id = !string.IsNullOrEmpty(instanceId)
                    ? ExtractGuidFromInstanceId(instanceId)
                    : Guid.NewGuid().ToString();

                return new VMSwitch
                {
                    Id = id,
                    Name = name
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        // 从Msvm实例ID中提取GUID
        private static string ExtractGuidFromInstanceId(string instanceId)
        {
            // Returns the third backslash-separated segment when there are at least three,
            // otherwise the whole string; e.g. x\y\z gives z and x\y stays x\y.
            var parts = instanceId.Split('\\');
            return parts.Length > 2 ? parts[2] : instanceId;
        }

        // 关联查询获取交换机设置数据
        private static ManagementObject GetAssociatedSettingData(ManagementObject switchObj)
        {
            try
            {
                // In the interpolated string {{ and }} are literal braces around the interpolated
                // path, giving ASSOCIATORS OF {path} WHERE ResultClass = ...; the search runs in
                // the switch's own scope.
                var relatedQuery = new RelatedObjectQuery($"ASSOCIATORS OF {{{switchObj.Path.Path}}} WHERE ResultClass = Msvm_VirtualEthernetSwitchSettingData");
                using (var searcher = new ManagementObjectSearcher(switchObj.Scope, relatedQuery))
                {
                    foreach (ManagementObject settings in searcher.Get())
                    {
                        return settings; // 返回第一个匹配的设置对象
                    }
                }
                return null;
            }
            catch
            {
                // A failed query also returns null, the same as no match.
                return null;
            }
        }

        #endregion

    }
}
