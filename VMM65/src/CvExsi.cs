/*
 * Wraps one ESXi host, addressed by a managed object reference, and builds a local picture of it
 * from vSphere property reads: name, runtime, hardware, config, datastores and virtual machines,
 * stored in public fields and two ArrayLists that each loader clears and refills. Restore code
 * uses the same object to find the datacenter, compute resource, resource pool and VM folder
 * around the host, turn a backup's VirtualMachineConfigInfo into a VirtualMachineConfigSpec,
 * submit CreateVM_Task, wait on it and record what was built in RestoreContext. Most failures are
 * reported as integer EnumError codes, with details in the shared m_ErrorInfo; helpers write a
 * code there before throwing, so outer catch blocks can tell whether to keep it or use a generic
 * one. Datastore files are checked or read with plain HTTP requests to a URL built from the
 * connection's address, port and a resolved placement. VMs created by failed restores are removed
 * with Destroy_Task, and the result is mapped to a cleanup outcome.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GARVEVAN.SshIns;
using VMHelper.Logging;
using VMHelper.Restore;

namespace VMM65
{
    /// <summary>
    /// Holds the state of one host. The loaders Initiliaze, InitiliazeNoInit,
    /// InitlliazePartialInit, FastGetVirtualMachine and UpdateDevice each empty m_lstVMachine and
    /// some also m_lstDatastores before filling them again, so a caller that holds one of these
    /// list objects sees it change on every reload.
    /// </summary>
    public class CvExsi : CvEsxiExtention
    {
        /********************************************/
        /*******变量******************/
        /********************************************/
        private ServiceUtil m_svrUtil;//server server
        /// <summary>
        /// Host reference passed to every property read. A null value makes the loaders stop at
        /// once with ErrorVMInitiliazeExsi (ErrorVMExsiUpdata in UpdateDevice).
        /// </summary>
        private Vim25Api.ManagedObjectReference m_host;//host moref    
        /*物理设备对象*/
        public String m_strUuid;
        public String m_strName;
        /// <summary>
        /// Starts as the connection's address and is replaced by the management network IP found in
        /// the host config; this can become "" when GetHostIp finds no matching vmkernel NIC.
        /// </summary>
        public String m_strIpAddr;
        /// <summary>
        /// Filled by LoadDatastores and by the loaders that read the "datastore" property; each
        /// loader clears it first, so after a failure it holds only the datastores loaded before
        /// the error.
        /// </summary>
        public ArrayList m_lstDatastores;//datastore list,每个元素是CvDatastore
        public ArrayList m_lstVMachine;//virtrual machine list，每个元素是CvVMachine
        /// <summary>
        /// apiVersion string from the host's AboutInfo, such as "6.7"; GetVersion parses its first
        /// number separately instead of reading this field.
        /// </summary>
        public String m_Version;//version
        /// <summary>
        /// Product name, one space, then apiVersion: a name "X" with apiVersion "6.7" gives "X
        /// 6.7".
        /// </summary>
        public String m_VersionStr;
        /// <summary>
        /// Physical core count (numCpuCores), not threads; the thread count is only written to the
        /// log.
        /// </summary>
        public int m_cpus;//cpu count
        /// <summary>
        /// Host memory from HostHardwareInfo.memorySize, which vSphere reports in bytes.
        /// </summary>
        public long m_memories;//all memories

        /// <summary>
        /// Shared error record. Several paths replace it with the error object of a CvDatastore or
        /// CVirtualMachine that failed, so after such a failure GetErrorInfo returns that other
        /// object.
        /// </summary>
        private CErrorInfo m_ErrorInfo;//ErrInfo
        public bool m_bFree;
        /// <summary>
        /// Set from the constructor argument. It decides whether uuids get the host moref suffix
        /// and whether QueryRestoreConfigOption passes the host to QueryConfigOption.
        /// </summary>
        public bool m_bIsInVCenter = false;

        //items
        public Dictionary<Vim25Api.ManagedObjectReference, Dictionary<string,object> > AllVms = null;  //esxi 上的所有虚拟机  
        /// <summary>
        /// Raw host properties keyed by vSphere property name ("runtime", "hardware", "config",
        /// "summary", "datastore", "vm"); the typed properties below cast these entries.
        /// </summary>
        public Dictionary<string, object> Properties = new Dictionary<string, object>();
        public bool m_noResponse = false;
        /// <summary>
        /// Restore bookkeeping: CreateNewVirtualMachine replaces it with a fresh object at the
        /// start of each attempt, and CreateVmConfigSpec adds the chosen network, the disk device
        /// records and vmx-style network and firmware lines to it.
        /// </summary>
        public CvDeviceContext RestoreContext = new CvDeviceContext();
        /// <summary>
        /// Keeps the service and host reference and starts with empty lists and a clean error
        /// record; no remote call is made here.
        /// </summary>
        public CvExsi(ServiceUtil serUtil, Vim25Api.ManagedObjectReference host, bool bIsInVCenter)
            : base(serUtil, host, bIsInVCenter)
        {
            m_svrUtil = serUtil;
            m_host = host;
            // Provisional address taken from the connection; the loaders overwrite it once the
            // host config has been read.
            m_strIpAddr = m_svrUtil.GetIpAddr();
            m_lstDatastores = new ArrayList();
            m_lstVMachine = new ArrayList();
            m_ErrorInfo = new CErrorInfo();
            m_bFree = false;
            m_bIsInVCenter = bIsInVCenter;
            // Hands these same list and error instances to SetVariable on the base class.
            SetVariable(m_lstDatastores, m_lstVMachine, m_ErrorInfo);
        }
        //析构
        ~CvExsi()
        {
            // Finalizer: empties both lists when the object is collected.
            m_lstDatastores.Clear();
            m_lstVMachine.Clear();
        }

        /// <summary>
        /// Returns whatever error object m_ErrorInfo refers to now, which after some failures is
        /// the object taken from a datastore or VM wrapper.
        /// </summary>
        public CErrorInfo GetErrorInfo()
        {
            return m_ErrorInfo;
        }

        public ServiceUtil GetService()
        {
            return m_svrUtil;
        }

        //returns ESXi moref
        public Vim25Api.ManagedObjectReference GetHostMoref()
        {
            return m_host;
        }

        /// <summary>
        /// Checks whether a datastore file exists with an HTTP HEAD request. Yes means a 2xx or 3xx
        /// status, No means a 404, and Unknown covers invalid paths, other HTTP errors and any
        /// other exception, with the reason in error.
        /// </summary>
        internal ProbeFact ProbeRestoreDatastoreFile(string datastoreFilePath, VsphereDsPlacement placement, out string error)
        {
            error = string.Empty;
            string relativePath;
            // An invalid or foreign path stops here with Unknown and no request sent; error holds
            // the reason, or stays empty when only the relative part was empty.
            if (!TryGetPlacementRelativePath(datastoreFilePath, placement, out relativePath, out error))
                return ProbeFact.Unknown;

            // The URL combines the connection's IP and port with the placement and the relative
            // path checked above.
            string url = VsphereDatastoreUrl.Build(m_svrUtil.GetIpAddr(), m_svrUtil.GetPort(), placement, relativePath);
            try
            {
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                // HEAD fetches only the status and headers; the 30000 ms limits apply to both
                // connecting and reading.
                request.Method = "HEAD";
                request.Timeout = 30000;
                request.ReadWriteTimeout = 30000;
                // Sends the connection's user name and password as network credentials.
                request.Credentials = new System.Net.NetworkCredential(m_svrUtil.GetUserName(), m_svrUtil.GetPassword());
                using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse())
                {
                    int status = (int)response.StatusCode;
                    // Error statuses normally reach the WebException handler instead, because
                    // GetResponse throws for them; this range test sorts whatever status does come
                    // back here.
                    return status >= 200 && status < 400 ? ProbeFact.Yes : ProbeFact.Unknown;
                }
            }
            catch (System.Net.WebException ex)
            {
                // A 404 is the one HTTP failure read as "file absent". The response is disposed on
                // both branches because the exception owns it.
                System.Net.HttpWebResponse response = ex.Response as System.Net.HttpWebResponse;
                if (response != null && response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    response.Dispose();
                    return ProbeFact.No;
                }
                if (response != null)
                    response.Dispose();
                // Timeouts, DNS failures, 401, 500 and similar end here as Unknown with the
                // exception text.
                error = ex.Message;
                return ProbeFact.Unknown;
            }
            catch (System.Exception ex)
            {
                // Failures that are not WebException, for example an invalid URL from the builder,
                // are also reported as Unknown.
                error = ex.Message;
                return ProbeFact.Unknown;
            }
        }

        /// <summary>
        /// Downloads a datastore text file into contents as UTF-8. The path goes through the same
        /// checks as ProbeRestoreDatastoreFile; any failure returns false with a message in error
        /// and contents left empty.
        /// </summary>
        internal bool TryReadRestoreDatastoreText(string datastoreFilePath, VsphereDsPlacement placement, out string contents, out string error)
        {
            contents = string.Empty;
            error = string.Empty;
            string relativePath;
            // Rejected paths return false before any request; error may be empty when only the
            // relative part was empty.
            if (!TryGetPlacementRelativePath(datastoreFilePath, placement, out relativePath, out error))
                return false;

            string url = VsphereDatastoreUrl.Build(m_svrUtil.GetIpAddr(), m_svrUtil.GetPort(), placement, relativePath);
            try
            {
                // WebClient.DownloadData reads the whole body into memory before the size test
                // below.
                using (System.Net.WebClient client = new System.Net.WebClient())
                {
                    client.Credentials = new System.Net.NetworkCredential(m_svrUtil.GetUserName(), m_svrUtil.GetPassword());
                    byte[] bytes = client.DownloadData(url);
                    // 4194304 bytes is 4 MiB. A larger body is rejected after download; a
                    // zero-length body passes this test and yields empty contents with true.
                    if (bytes == null || bytes.Length > 4194304)
                    {
                        error = "datastore text file is empty or exceeds the safety limit";
                        return false;
                    }
                    // A leading U+FEFF byte-order mark left by the decoder is trimmed so callers
                    // see the text from its first real character.
                    contents = System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Turns a datastore file path into a path relative to placement's datastore. Example:
        /// "[ds1] vm\\a.vmx" with DatastoreName "DS1" becomes "vm/a.vmx". A path without a bracket
        /// prefix is taken as already relative.
        /// </summary>
        private static bool TryGetPlacementRelativePath(string datastoreFilePath, VsphereDsPlacement placement, out string relativePath, out string error)
        {
            relativePath = string.Empty;
            error = string.Empty;
            // Both a placement and a non-blank path are required; otherwise false with an error.
            if (placement == null || string.IsNullOrWhiteSpace(datastoreFilePath))
            {
                error = "target datastore placement or file path is unavailable";
                return false;
            }
            // Trimmed and switched to forward slashes first, so the checks below see one separator
            // form.
            string path = datastoreFilePath.Trim().Replace('\\', '/');
            if (path.StartsWith("[", StringComparison.Ordinal))
            {
                // IndexOf returns -1 when there is no ']', and 1 for "[]"; both fail the close <=
                // 1 test, so a bracket prefix must name at least one character.
                int close = path.IndexOf(']');
                // The bracketed name is compared to placement.DatastoreName ignoring case; "[ds2]
                // x" against a placement for "ds1" is refused.
                if (close <= 1 || !string.Equals(path.Substring(1, close - 1), placement.DatastoreName, StringComparison.OrdinalIgnoreCase))
                {
                    error = "datastore file path does not belong to the resolved datastore";
                    return false;
                }
                // Keeps the text after ']' and drops the space that usually follows it, so "[ds1]
                // a/b" gives "a/b".
                path = path.Substring(close + 1).TrimStart();
            }
            // Refuses a leading "/", any "..", even inside a name such as "a..b", and embedded NUL
            // characters.
            if (path.StartsWith("/", StringComparison.Ordinal) || path.Contains("..") || path.IndexOf('\0') >= 0)
            {
                error = "datastore file path is unsafe";
                return false;
            }
            relativePath = path;
            // An empty remainder, as from "[ds1]", returns false while error stays empty.
            return relativePath.Length > 0;
        }

        /// <summary>
        /// The typed views below cast entries of Properties; a missing key throws
        /// KeyNotFoundException and an entry of another type throws InvalidCastException.
        /// </summary>
        public Vim25Api.HostRuntimeInfo RuntimeInfo
        {
            get { return (Vim25Api.HostRuntimeInfo)Properties["runtime"]; }
            set { }
        }
        public Vim25Api.HostHardwareInfo HardwareInfo
        {
            get { return (Vim25Api.HostHardwareInfo)Properties["hardware"]; }
            set { }
        }
        /// <summary>
        /// Unlike HardwareInfo, this reads "hardware" only when present and returns "" when the
        /// entry, its systemInfo or its uuid is missing.
        /// </summary>
        public string HostHardwareUuid
        {
            get { return GetHostUuid(Properties != null && Properties.ContainsKey("hardware") ? Properties["hardware"] as Vim25Api.HostHardwareInfo : null) ?? string.Empty; }
        }
        public Vim25Api.HostConfigInfo ConfigInfo
        {
            get { return (Vim25Api.HostConfigInfo)Properties["config"]; }
            set { }
        }
        public Vim25Api.HostListSummary Summary
        {
            get { return (Vim25Api.HostListSummary)Properties["summary"]; }
            set { }
        }
        public Vim25Api.ManagedObjectReference[] DataStoreMorefs
        {
            // Uses "as", so an entry of another type yields null instead of throwing; a missing
            // key still throws.
            get { return Properties["datastore"] as Vim25Api.ManagedObjectReference[]; }

            internal set
            {
                // Nothing
            }
        }
        public Vim25Api.ManagedObjectReference[] VirtualMachineMorefs
        {
            get { return Properties["vm"] as Vim25Api.ManagedObjectReference[]; }
            internal set
            {
                //nothing
            }
        }
        /// <summary>
        /// Rebuilds m_lstDatastores from DataStoreMorefs, one CvDatastore per reference. Returns ""
        /// on success or the exception message; after a failure the list keeps the datastores added
        /// before it.
        /// </summary>
        public string LoadDatastores(bool retrieveDeviceInfo = false)
        {
            m_lstDatastores.Clear();
            try
            {
                // A missing "datastore" entry throws here and comes back as its message; a null
                // array fails in the same way.
                foreach (var dsMor in DataStoreMorefs)
                {
                    var ds = new CvDatastore(dsMor, m_svrUtil);
                    // The result of Update is not checked, so a datastore that failed to refresh
                    // is still added.
                    ds.Update(retrieveDeviceInfo);
                    m_lstDatastores.Add(ds);
                }
            }
            catch (Exception ex)
            {
                // The exception text is the only failure signal; m_ErrorInfo is not touched.
                return ex.Message;
            }
            return "";
        }

        /// <summary>
        /// Rebuilds m_lstVMachine from VirtualMachineMorefs using the prefetched AllVms data
        /// instead of new per-VM reads. Returns (ErrorSuccess, "") or (VMCommon_FailedToGetVm,
        /// message) if anything throws.
        /// </summary>
        public Tuple<int, string> LoadVirtualMachines()
        {
            m_lstVMachine.Clear();
            try
            {
                foreach (var vmMore in VirtualMachineMorefs)
                {
                    // Matches by moref Value string; if several keys share the Value the first one
                    // listed is used, and a VM with no prefetched entry is skipped.
                    var vmmorlst = AllVms.Keys.Where(k => k.Value == vmMore.Value).ToList();
                    if (vmmorlst.Count == 0) continue;
                    var vmProperties = AllVms[vmmorlst[0]];
                    var runtime = (Vim25Api.VirtualMachineRuntimeInfo)vmProperties["runtime"];
                    // Any connection state other than connected, orphaned included, skips the VM.
                    if (runtime.connectionState == Vim25Api.VirtualMachineConnectionState.orphaned || runtime.connectionState != Vim25Api.VirtualMachineConnectionState.connected) continue;

                    var vm = new CVirtualMachine(vmMore, m_svrUtil, m_host);
                    // A VM whose Initilize does not return ErrorSuccess is logged and left out;
                    // the loop goes on with the rest.
                    var result = vm.Initilize(vmProperties);
                    if (result != (int)EnumError.ErrorSuccess)
                    {
                        CLog.WriteLine(string.Format("init VMMoref {0} failed: {1}", vmMore.Value, result));
                    }
                    else
                    {
                        // The composite id is the VM's real uuid, "_" and its moref Value, for
                        // example "abc" and "vm-42" give "abc_vm-42"; GetSpecificVirtualMachine
                        // matches against this same form.
                        var newUuid = vm.m_strRealUuid + "_" + vm.GetSelf().Value;
                        CLog.WriteLine("VMachine: " + newUuid + ",name:" + vm.m_strName);
                        vm.m_strRealUuid = newUuid;
                        m_lstVMachine.Add(vm);
                    }
                }
            }
            catch (Exception ex)
            {
                return new Tuple<int, string>((int)EnumError.VMCommon_FailedToGetVm, ex.Message);
            }
            return new Tuple<int, string>((int)EnumError.ErrorSuccess, "");
        }
        /// <summary>
        /// Fills the identity fields from the cached Properties entries; "hardware" and "config"
        /// must be present, or the typed accessors throw. isFree at the end still makes live
        /// property reads.
        /// </summary>
        internal void InitProperties()
        {
            Vim25Api.HostHardwareInfo hwInfo = HardwareInfo;
            m_strUuid = hwInfo.systemInfo.uuid;
            // Same vCenter suffix rule as the full loader, so both paths produce identical
            // m_strUuid values for one host.
            if (m_bIsInVCenter)
            {
                m_strUuid += '_';
                m_strUuid += m_host.Value;
            }

            m_cpus = hwInfo.cpuInfo.numCpuCores;
            m_memories = hwInfo.memorySize;

            Vim25Api.AboutInfo version = ConfigInfo.product;
            m_Version = version.apiVersion;
            m_VersionStr = version.name;
            m_VersionStr += ' ';
            m_VersionStr += m_Version;
            // The license check is remote and runs even though the other values here come from the
            // cache.
            m_bFree = isFree();
        }
        /// <summary>
        /// Full load: host identity, datastores with device info, and fully initialized VMs.
        /// </summary>
        public int Initiliaze()
        {
            return GetHostConfigInfo();
        }
        /// <summary>
        /// Host identity and datastores only; the VM list is cleared and left empty.
        /// </summary>
        public int InitiliazeNoInit()
        {
            return GetHostConfigNoInit();
        }
        /// <summary>
        /// Like the full load, but each VM is initialized with InitilizeTiny.
        /// </summary>
        public int InitlliazePartialInit()
        {
            return GetHostConfigPartialInfo();
        }

        /// <summary>
        /// Reads the host's properties one at a time in a fixed order (name, runtime, hardware,
        /// config, datastore, vm), so the first missing one decides the error. Each check sets er
        /// before throwing, and the catch keeps that code. Returns an EnumError value, 0 meaning
        /// success.
        /// </summary>
        private int GetHostConfigInfo()
        {
            EnumError er = EnumError.ErrorSuccess;
            // Both lists are emptied first, so after a failure they hold only the items loaded
            // before it.
            m_lstVMachine.Clear();
            m_lstDatastores.Clear();
            try
            {
                // The outer catch sees er already set and stores ErrorVMInitiliazeExsi with no
                // detail text.
                if (m_host == null)
                {
                    er = EnumError.ErrorVMInitiliazeExsi;
                    throw new Exception("Invaild ManagedObjectReference!");
                }

                //refresh 
                try
                {
                    // Reload asks the server to refresh the host; a failure here is only logged
                    // and the load goes on with whatever the server returns.
                    m_svrUtil.GetSrvConnection()._service.Reload(m_host);
                }
                catch (Exception ex)
                {
                    string stException = "Type: " + ex.GetType().ToString() + ";Message: " + ex.Message.ToString() + ";";
                    CLog.WriteLine("Initialize Exsi error! HResult: " + ex.HResult + "; " + stException);
                }

                //get host name
                Hashtable properties = new Hashtable();
                // Each read asks for one property of one object and uses element 0 of the result.
                var resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "name" });
                Vim25Api.ObjectContent resvm = resVmObjs[0];
                // An empty or missing property set is treated as a failed read of that property,
                // with its own error code.
                if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                {
                    er = EnumError.ErrorVMGetExsiName;
                    throw new Exception("Get Exsi name Faild!");
                }
                Vim25Api.DynamicProperty resporp = resvm.propSet[0];
                m_strName = (string)resporp.val;

                //get host run time
                resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "runtime" });
                resvm = resVmObjs[0];
                if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                {
                    er = EnumError.ErrorVMGetExsiRuntime;
                    throw new Exception("Get Exsi runtime Faild!");
                }
                resporp = resvm.propSet[0];
                Vim25Api.HostRuntimeInfo resourceVmInfo = (Vim25Api.HostRuntimeInfo)resporp.val;
                // A host in maintenance mode fails the whole load with ErrorVmMaintenanceMode,
                // before hardware, datastores or VMs are read.
                if (resourceVmInfo.inMaintenanceMode)
                {
                    er = EnumError.ErrorVmMaintenanceMode;
                    throw new Exception("This Exsi is Maintenance Mode!");
                }

                //get host mapping list
                resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "hardware" });
                resvm = resVmObjs[0];
                if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                {
                    er = EnumError.ErrorVMGetExsiHardware;
                    throw new Exception("Get Exsi hardware Faild!");
                }
                resporp = resvm.propSet[0];
                Vim25Api.HostHardwareInfo envHardwareInfo = (Vim25Api.HostHardwareInfo)resporp.val;
                // The uuid is set here before later steps, so it stays set even if a later read
                // fails.
                m_strUuid = envHardwareInfo.systemInfo.uuid;
                if (m_bIsInVCenter)
                {
                    m_strUuid += '_';
                    m_strUuid += m_host.Value;
                }
                m_cpus = envHardwareInfo.cpuInfo.numCpuCores;
                m_memories = envHardwareInfo.memorySize;
                CLog.WriteLine("Exsi: " + m_strName + ", Cpus: " + m_cpus + ", MemorySize: " + m_memories + ';');
                // CPU speed, package and thread counts and BIOS data are only logged, not stored.
                CLog.WriteLine("Cpus, Speed: " + envHardwareInfo.cpuInfo.hz + ", Packages: " + envHardwareInfo.cpuInfo.numCpuPackages + ", Threads: " + envHardwareInfo.cpuInfo.numCpuThreads + ';');
                CLog.WriteLine("Bios, vendor: " + envHardwareInfo.biosInfo.vendor + ", biosVersion: " + envHardwareInfo.biosInfo.biosVersion + ';');

                resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "config" });
                resvm = resVmObjs[0];
                if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                {
                    // A failed config read reports ErrorVMGetExsiHardware, the same code as a
                    // failed hardware read.
                    er = EnumError.ErrorVMGetExsiHardware;
                    throw new Exception("Get Exsi config Faild!");
                }
                resporp = resvm.propSet[0];
                Vim25Api.HostConfigInfo resourceVmCofg = (Vim25Api.HostConfigInfo)resporp.val;
                // Replaces the connection address with the management network IP; the result may
                // be "".
                m_strIpAddr = GetHostIp(resourceVmCofg);
                CLog.WriteLine("VMESxi Addr:" + m_strIpAddr);

                Vim25Api.AboutInfo version = resourceVmCofg.product;
                m_Version = version.apiVersion;
                m_VersionStr = version.name;
                m_VersionStr += ' ';
                m_VersionStr += m_Version;
                // isFree makes two more property reads; if they throw, er is still ErrorSuccess
                // and the catch takes its generic branch.
                m_bFree = isFree();
                CLog.WriteLine("ESXi Server is Free License? " + m_bFree.ToString());

                resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "datastore" });
                resvm = resVmObjs[0];
                if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                {
                    er = EnumError.ErrorVMGetExsiDatastore;
                    throw new Exception("Get Datastore Faild!");
                }
                resporp = resvm.propSet[0];
                // The property value is cast straight to a moref array.
                Vim25Api.ManagedObjectReference[] datastoreRVal = (Vim25Api.ManagedObjectReference[])resporp.val;
                foreach (Vim25Api.ManagedObjectReference dr in datastoreRVal)
                {
                    CvDatastore ds = new CvDatastore(dr, m_svrUtil);
                    // A datastore that fails Update aborts the load. Its error object becomes
                    // m_ErrorInfo, and since er is still ErrorSuccess, the catch takes the middle
                    // branch and returns that object's code.
                    if (ds.Update(true) != (int)EnumError.ErrorSuccess)
                    {
                        m_ErrorInfo = ds.GetErrorInfo();
                        throw new Exception("init Datastore Faild!");
                    }
                    m_lstDatastores.Add(ds);

                }
                resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "vm" });
                resvm = resVmObjs[0];
                if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                {
                    er = EnumError.ErrorVMGetExsiVMachine;
                    throw new Exception("Get Virtual Machine Faild!");
                }
                resporp = resvm.propSet[0];
                // VM references are read only after every datastore loaded successfully.
                Vim25Api.ManagedObjectReference[] machineRVal = (Vim25Api.ManagedObjectReference[])resporp.val;
                //set VMList
                foreach (Vim25Api.ManagedObjectReference mr in machineRVal)
                {
                    CVirtualMachine vm = new CVirtualMachine(mr, m_svrUtil, m_host);
                    // Unlike datastores, a VM that fails to initialize is skipped without failing
                    // the load.
                    if (vm.Initilize() == (int)EnumError.ErrorSuccess)
                    {
                        // Gives the VM the composite uuid, real uuid plus "_" plus moref Value,
                        // before it is listed.
                        var newUuid = vm.m_strRealUuid + "_" + vm.GetSelf().Value;
                        CLog.WriteLine("VMachine: " + newUuid + ",name:" + vm.m_strName);
                        vm.m_strRealUuid = newUuid;
                        m_lstVMachine.Add(vm);
                    }
                }
            }
            catch (Exception e)
            {
                // Picks the result code in priority order: a code set before the throw, then a
                // nonzero code already in m_ErrorInfo (for example from a datastore), then
                // ErrorVMInitiliazeExsi with the exception type, message and HResult.
                if (er != EnumError.ErrorSuccess)
                {
                    m_ErrorInfo.SetErrorInfo((int)er, 0, "");
                    CLog.WriteLine("Initialize Exsi error! Message: " + e.Message.ToString());
                }
                else if (m_ErrorInfo.m_nErrorCode != 0)
                {
                    er = (EnumError)m_ErrorInfo.m_nErrorCode;
                    CLog.WriteLine("Initialize Exsi error! Message: " + m_ErrorInfo.GetErrorInfo());
                }
                else
                {
                    er = EnumError.ErrorVMInitiliazeExsi;
                    string stException = "Type: " + e.GetType().ToString() + ";Message: " + e.Message.ToString() + ";";
                    m_ErrorInfo.SetErrorInfo((int)er, e.HResult, stException);
                    CLog.WriteLine("Initialize Exsi error! HResult: " + e.HResult + "; " + stException);
                }
            }
            // Forces a full collection and blocks until pending finalizers have run before
            // returning.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return (int)er;
        }

        /// <summary>
        /// Quicker variant that clears and refills only m_lstVMachine; m_lstDatastores, the IP,
        /// version and license fields are left as they were. VMs use FastInitilize; the error
        /// handling is the same as the full loader.
        /// </summary>
        public int FastGetVirtualMachine()
        {
            EnumError er = EnumError.ErrorSuccess;

            CLog.WriteLine("FastGetVirtualMachine: start");
            // Only the VM list is cleared; datastores loaded earlier stay available.
            m_lstVMachine.Clear();
            try
            {
                if (m_host == null)
                {
                    er = EnumError.ErrorVMInitiliazeExsi;
                    throw new Exception("Invaild ManagedObjectReference!");
                }

                //refresh 
                try
                {
                    m_svrUtil.GetSrvConnection()._service.Reload(m_host);
                }
                catch (Exception ex)
                {
                    string stException = "Type: " + ex.GetType().ToString() + ";Message: " + ex.Message.ToString() + ";";
                    CLog.WriteLine("Initialize Exsi error! HResult: " + ex.HResult + "; " + stException);
                }

                //get host name
                Hashtable properties = new Hashtable();
                // Name, runtime and hardware are still read, so maintenance mode and the uuid and
                // CPU fields are refreshed the same way as in the full load.
                var resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "name" });
                Vim25Api.ObjectContent resvm = resVmObjs[0];
                if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                {
                    er = EnumError.ErrorVMGetExsiName;
                    throw new Exception("Get Exsi name Faild!");
                }
                Vim25Api.DynamicProperty resporp = resvm.propSet[0];
                m_strName = (string)resporp.val;

                //get host run time
                resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "runtime" });
                resvm = resVmObjs[0];
                if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                {
                    er = EnumError.ErrorVMGetExsiRuntime;
                    throw new Exception("Get Exsi runtime Faild!");
                }
                resporp = resvm.propSet[0];
                Vim25Api.HostRuntimeInfo resourceVmInfo = (Vim25Api.HostRuntimeInfo)resporp.val;
                if (resourceVmInfo.inMaintenanceMode)
                {
                    er = EnumError.ErrorVmMaintenanceMode;
                    throw new Exception("This Exsi is Maintenance Mode!");
                }

                //get host mapping list
                resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "hardware" });
                resvm = resVmObjs[0];
                if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                {
                    er = EnumError.ErrorVMGetExsiHardware;
                    throw new Exception("Get Exsi hardware Faild!");
                }
                resporp = resvm.propSet[0];
                Vim25Api.HostHardwareInfo envHardwareInfo = (Vim25Api.HostHardwareInfo)resporp.val;
                // Same uuid and vCenter suffix rule as the full loader.
                m_strUuid = envHardwareInfo.systemInfo.uuid;
                if (m_bIsInVCenter)
                {
                    m_strUuid += '_';
                    m_strUuid += m_host.Value;
                }
                m_cpus = envHardwareInfo.cpuInfo.numCpuCores;
                m_memories = envHardwareInfo.memorySize;

                // Goes straight from hardware to the VM list; config and datastores are not read
                // here.
                resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "vm" });
                resvm = resVmObjs[0];
                if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                {
                    er = EnumError.ErrorVMGetExsiVMachine;
                    throw new Exception("Get Virtual Machine Faild!");
                }
                resporp = resvm.propSet[0];
                Vim25Api.ManagedObjectReference[] machineRVal = (Vim25Api.ManagedObjectReference[])resporp.val;
                //set VMList
                foreach (Vim25Api.ManagedObjectReference mr in machineRVal)
                {
                    CVirtualMachine vm = new CVirtualMachine(mr, m_svrUtil, m_host);
                    // FastInitilize must return ErrorSuccess for the VM to be listed; failures are
                    // skipped silently.
                    if (vm.FastInitilize() == (int)EnumError.ErrorSuccess)
                    {
                        var newUuid = vm.m_strRealUuid + "_" + vm.GetSelf().Value;
                        CLog.WriteLine("VMachine: " + newUuid + ",name:" + vm.m_strName);
                        vm.m_strRealUuid = newUuid;
                        m_lstVMachine.Add(vm);
                    }
                }
            }
            catch (Exception e)
            {
                // Same three-way choice of result code as GetHostConfigInfo.
                if (er != EnumError.ErrorSuccess)
                {
                    m_ErrorInfo.SetErrorInfo((int)er, 0, "");
                    CLog.WriteLine("Initialize Exsi error! Message: " + e.Message.ToString());
                }
                else if (m_ErrorInfo.m_nErrorCode != 0)
                {
                    er = (EnumError)m_ErrorInfo.m_nErrorCode;
                    CLog.WriteLine("Initialize Exsi error! Message: " + m_ErrorInfo.GetErrorInfo());
                }
                else
                {
                    er = EnumError.ErrorVMInitiliazeExsi;
                    string stException = "Type: " + e.GetType().ToString() + ";Message: " + e.Message.ToString() + ";";
                    m_ErrorInfo.SetErrorInfo((int)er, e.HResult, stException);
                    CLog.WriteLine("Initialize Exsi error! HResult: " + e.HResult + "; " + stException);
                }
            }
            // Same forced collection as the full loader, then logs the end marker.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            CLog.WriteLine("FastGetVirtualMachine: end");
            return (int)er;
        }

        /// <summary>
        /// Raises the host's NFS.MaxVolumes advanced option to 256 through the host profile
        /// manager. Returns early when the config read is empty or the value already shows "256";
        /// any failure from the apply call is only logged.
        /// </summary>
        public void UpdateOptions()
        {
            // Reads the whole host config to get the current advanced option list.
            var resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "config" });
            Vim25Api.ObjectContent resvm = resVmObjs[0];
            if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
            {
                return;
            }
            var resporp = resvm.propSet[0];
            var resourceVmCofg = (Vim25Api.HostConfigInfo)resporp.val;

            // Finds the option by exact key.
            var maxVolumn = resourceVmCofg.option.ToList().Find(o => o.key == "NFS.MaxVolumes");
            // The value is compared as text, so any value whose string form is "256" counts as
            // already set.
            if (maxVolumn != null && maxVolumn.value.ToString() == "256")
                return;

            // The changed entry is edited in place, and the whole option array, not only this
            // entry, is sent back in the spec.
            maxVolumn.value = 256;
            var hostConfigSpec = new Vim25Api.HostConfigSpec()
            {
                option = resourceVmCofg.option
            };

            // An empty userInput array goes with the request.
            var propDefs = new List<Vim25Api.ProfileDeferredPolicyOptionParameter>();

            var profileDeferredPolicyOptionParameter = new Vim25Api.ProfileDeferredPolicyOptionParameter();

            // ApplyHostConfig_Task is sent to the host profile manager for this host.
            var request = new Vim25Api.ApplyHostConfig_TaskRequest()
            {
                _this = m_svrUtil.GetSrvConnection().ServiceContent.hostProfileManager,
                configSpec = hostConfigSpec,
                host = m_host,
                userInput = propDefs.ToArray()
            };


            try
            {
                // The returned task is not waited on, so this method returns before the host has
                // applied the change.
                m_svrUtil.GetSrvConnection().Service.ApplyHostConfig_Task(request);
            }
            catch (Exception ex)
            {
                CLog.WriteLine("update op failed." + ex.Message);
                return;
            }

        }

        /// <summary>
        /// Loads host identity and datastores only; the VM list is cleared and stays empty.
        /// Differences from the full loader: m_strUuid is the bare hardware uuid with no vCenter
        /// suffix, nothing is logged on success, and the middle catch branch does not log.
        /// </summary>
        private int GetHostConfigNoInit()
        {
            EnumError er = EnumError.ErrorSuccess;
            // Both lists are emptied even though only datastores are refilled.
            m_lstVMachine.Clear();
            m_lstDatastores.Clear();
            try
            {
                if (m_host == null)
                {
                    er = EnumError.ErrorVMInitiliazeExsi;
                    throw new Exception("Invaild ManagedObjectReference!");
                }

                //refresh 
                try
                {
                    m_svrUtil.GetSrvConnection()._service.Reload(m_host);
                }
                catch (Exception ex)
                {
                    string stException = "Type: " + ex.GetType().ToString() + ";Message: " + ex.Message.ToString() + ";";
                    CLog.WriteLine("Initialize Exsi error! HResult: " + ex.HResult + "; " + stException);
                }

                //get host name
                Hashtable properties = new Hashtable();
                var resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "name" });
                Vim25Api.ObjectContent resvm = resVmObjs[0];
                if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                {
                    er = EnumError.ErrorVMGetExsiName;
                    throw new Exception("Get Exsi name Faild!");
                }
                Vim25Api.DynamicProperty resporp = resvm.propSet[0];
                m_strName = (string)resporp.val;

                //get host run time
                resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "runtime" });
                resvm = resVmObjs[0];
                if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                {
                    er = EnumError.ErrorVMGetExsiRuntime;
                    throw new Exception("Get Exsi runtime Faild!");
                }
                resporp = resvm.propSet[0];
                Vim25Api.HostRuntimeInfo resourceVmInfo = (Vim25Api.HostRuntimeInfo)resporp.val;
                if (resourceVmInfo.inMaintenanceMode)
                {
                    er = EnumError.ErrorVmMaintenanceMode;
                    throw new Exception("This Exsi is Maintenance Mode!");
                }

                //get host mapping list
                resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "hardware" });
                resvm = resVmObjs[0];
                if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                {
                    er = EnumError.ErrorVMGetExsiHardware;
                    throw new Exception("Get Exsi hardware Faild!");
                }
                resporp = resvm.propSet[0];
                Vim25Api.HostHardwareInfo envHardwareInfo = (Vim25Api.HostHardwareInfo)resporp.val;
                // Bare hardware uuid: no "_" and host moref suffix is added here, even in vCenter
                // mode.
                m_strUuid = envHardwareInfo.systemInfo.uuid;
                m_cpus = envHardwareInfo.cpuInfo.numCpuCores;
                m_memories = envHardwareInfo.memorySize;

                resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "config" });
                resvm = resVmObjs[0];
                if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                {
                    // As in the full loader, a failed config read reports ErrorVMGetExsiHardware.
                    er = EnumError.ErrorVMGetExsiHardware;
                    throw new Exception("Get Exsi config Faild!");
                }
                resporp = resvm.propSet[0];
                Vim25Api.HostConfigInfo resourceVmCofg = (Vim25Api.HostConfigInfo)resporp.val;
                m_strIpAddr = GetHostIp(resourceVmCofg);

                Vim25Api.AboutInfo version = resourceVmCofg.product;
                m_Version = version.apiVersion;
                m_VersionStr = version.name;
                m_VersionStr += ' ';
                m_VersionStr += m_Version;
                m_bFree = isFree();

                resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "datastore" });
                resvm = resVmObjs[0];
                if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                {
                    er = EnumError.ErrorVMGetExsiDatastore;
                    throw new Exception("Get Datastore Faild!");
                }
                resporp = resvm.propSet[0];
                Vim25Api.ManagedObjectReference[] datastoreRVal = (Vim25Api.ManagedObjectReference[])resporp.val;
                foreach (Vim25Api.ManagedObjectReference dr in datastoreRVal)
                {
                    CvDatastore ds = new CvDatastore(dr, m_svrUtil);
                    // A datastore failure aborts the load and its error object becomes
                    // m_ErrorInfo, as in the full loader.
                    if (ds.Update(true) != (int)EnumError.ErrorSuccess)
                    {
                        m_ErrorInfo = ds.GetErrorInfo();
                        throw new Exception("init Datastore Faild!");
                    }
                    m_lstDatastores.Add(ds);

                }
            }
            catch (Exception e)
            {
                // Same priority of result codes as the full loader; when a datastore supplied the
                // code, nothing is logged.
                if (er != EnumError.ErrorSuccess)
                {
                    m_ErrorInfo.SetErrorInfo((int)er, 0, "");
                    CLog.WriteLine("Initialize Exsi error! Message: " + e.Message.ToString());
                }
                else if (m_ErrorInfo.m_nErrorCode != 0)
                {
                    er = (EnumError)m_ErrorInfo.m_nErrorCode;
                }
                else
                {
                    er = EnumError.ErrorVMInitiliazeExsi;
                    string stException = "Type: " + e.GetType().ToString() + ";Message: " + e.Message.ToString() + ";";
                    m_ErrorInfo.SetErrorInfo((int)er, e.HResult, stException);
                    CLog.WriteLine("Initialize Exsi error! HResult: " + e.HResult + "; " + stException);
                }
            }
            // No forced garbage collection in this variant.
            return (int)er;

        }

        /// <summary>
        /// Same steps and checks as the full loader, including the vCenter uuid suffix, but VMs go
        /// through InitilizeTiny; VMs that fail it are left out.
        /// </summary>
        private int GetHostConfigPartialInfo()
        {
            EnumError er = EnumError.ErrorSuccess;
            m_lstVMachine.Clear();
            m_lstDatastores.Clear();
            try
            {
                if (m_host == null)
                {
                    er = EnumError.ErrorVMInitiliazeExsi;
                    throw new Exception("Invaild ManagedObjectReference!");
                }

                //refresh 
                try
                {
                    m_svrUtil.GetSrvConnection()._service.Reload(m_host);
                }
                catch (Exception ex)
                {
                    string stException = "Type: " + ex.GetType().ToString() + ";Message: " + ex.Message.ToString() + ";";
                    CLog.WriteLine("Initialize Exsi error! HResult: " + ex.HResult + "; " + stException);
                }

                //get host name
                Hashtable properties = new Hashtable();
                var resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "name" });
                Vim25Api.ObjectContent resvm = resVmObjs[0];
                if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                {
                    er = EnumError.ErrorVMGetExsiName;
                    throw new Exception("Get Exsi name Faild!");
                }
                Vim25Api.DynamicProperty resporp = resvm.propSet[0];
                m_strName = (string)resporp.val;

                //get host run time
                resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "runtime" });
                resvm = resVmObjs[0];
                if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                {
                    er = EnumError.ErrorVMGetExsiRuntime;
                    throw new Exception("Get Exsi runtime Faild!");
                }
                resporp = resvm.propSet[0];
                Vim25Api.HostRuntimeInfo resourceVmInfo = (Vim25Api.HostRuntimeInfo)resporp.val;
                if (resourceVmInfo.inMaintenanceMode)
                {
                    er = EnumError.ErrorVmMaintenanceMode;
                    throw new Exception("This Exsi is Maintenance Mode!");
                }

                //get host mapping list
                resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "hardware" });
                resvm = resVmObjs[0];
                if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                {
                    er = EnumError.ErrorVMGetExsiHardware;
                    throw new Exception("Get Exsi hardware Faild!");
                }
                resporp = resvm.propSet[0];
                Vim25Api.HostHardwareInfo envHardwareInfo = (Vim25Api.HostHardwareInfo)resporp.val;
                // Identity is handled exactly as in GetHostConfigInfo.
                m_strUuid = envHardwareInfo.systemInfo.uuid;
                if (m_bIsInVCenter)
                {
                    m_strUuid += '_';
                    m_strUuid += m_host.Value;
                }
                m_cpus = envHardwareInfo.cpuInfo.numCpuCores;
                m_memories = envHardwareInfo.memorySize;

                resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "config" });
                resvm = resVmObjs[0];
                if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                {
                    er = EnumError.ErrorVMGetExsiHardware;
                    throw new Exception("Get Exsi config Faild!");
                }
                resporp = resvm.propSet[0];
                Vim25Api.HostConfigInfo resourceVmCofg = (Vim25Api.HostConfigInfo)resporp.val;
                m_strIpAddr = GetHostIp(resourceVmCofg);
                CLog.WriteLine("VMESxi Addr:" + m_strIpAddr);

                Vim25Api.AboutInfo version = resourceVmCofg.product;
                m_Version = version.apiVersion;
                m_VersionStr = version.name;
                m_VersionStr += ' ';
                m_VersionStr += m_Version;
                m_bFree = isFree();
                CLog.WriteLine("ESXi Server is Free License? " + m_bFree.ToString());
                resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "datastore" });
                resvm = resVmObjs[0];
                if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                {
                    er = EnumError.ErrorVMGetExsiDatastore;
                    throw new Exception("Get Datastore Faild!");
                }
                resporp = resvm.propSet[0];
                Vim25Api.ManagedObjectReference[] datastoreRVal = (Vim25Api.ManagedObjectReference[])resporp.val;
                foreach (Vim25Api.ManagedObjectReference dr in datastoreRVal)
                {
                    CvDatastore ds = new CvDatastore(dr, m_svrUtil);
                    // A datastore failure aborts the load before any VM is read.
                    if (ds.Update(true) != (int)EnumError.ErrorSuccess)
                    {
                        m_ErrorInfo = ds.GetErrorInfo();
                        throw new Exception("init Datastore Faild!");
                    }
                    m_lstDatastores.Add(ds);

                }
                resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "vm" });
                resvm = resVmObjs[0];
                if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                {
                    er = EnumError.ErrorVMGetExsiVMachine;
                    throw new Exception("Get Virtual Machine Faild!");
                }
                resporp = resvm.propSet[0];
                Vim25Api.ManagedObjectReference[] machineRVal = (Vim25Api.ManagedObjectReference[])resporp.val;
                //set VMList
                foreach (Vim25Api.ManagedObjectReference mr in machineRVal)
                {
                    CVirtualMachine vm = new CVirtualMachine(mr, m_svrUtil, m_host);
                    // InitilizeTiny must return ErrorSuccess for the VM to be listed.
                    if (vm.InitilizeTiny() == (int)EnumError.ErrorSuccess)
                    {
                        var newUuid = vm.m_strRealUuid + "_" + vm.GetSelf().Value;
                        CLog.WriteLine("VMachine: " + newUuid + ",name:" + vm.m_strName);
                        vm.m_strRealUuid = newUuid;
                        m_lstVMachine.Add(vm);
                    }
                }
            }
            catch (Exception e)
            {
                // Same priority of result codes as the full loader.
                if (er != EnumError.ErrorSuccess)
                {
                    m_ErrorInfo.SetErrorInfo((int)er, 0, "");
                    CLog.WriteLine("Initialize Exsi error! Message: " + e.Message.ToString());
                }
                else if (m_ErrorInfo.m_nErrorCode != 0)
                {
                    er = (EnumError)m_ErrorInfo.m_nErrorCode;
                    CLog.WriteLine("Initialize Exsi error! Message: " + m_ErrorInfo.GetErrorInfo());
                }
                else
                {
                    er = EnumError.ErrorVMInitiliazeExsi;
                    string stException = "Type: " + e.GetType().ToString() + ";Message: " + e.Message.ToString() + ";";
                    m_ErrorInfo.SetErrorInfo((int)er, e.HResult, stException);
                    CLog.WriteLine("Initialize Exsi error! HResult: " + e.HResult + "; " + stException);
                }
            }
            // Forced collection as in the full loader.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return (int)er;

        }

        /// <summary>
        /// Returns the major number of the host's apiVersion, for example 6 for "6.7.3". Any
        /// failure, such as an empty read or a non-numeric part, is logged and the default 5 is
        /// returned.
        /// </summary>
        public int GetVersion()
        {
            // Default returned when the read or parse throws.
            int ver = 5;
            try
            {
                var resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "config" });
                Vim25Api.ObjectContent resvm = resVmObjs[0];
                Vim25Api.DynamicProperty resporp = resvm.propSet[0];
                Vim25Api.HostConfigInfo resourceVmCofg = (Vim25Api.HostConfigInfo)resporp.val;
                Vim25Api.AboutInfo version = resourceVmCofg.product;
                // Only the text before the first dot is parsed.
                string[] sameVerion = version.apiVersion.Split('.');
                ver = int.Parse(sameVerion[0]);
            }
            catch (Exception e)
            {
                string stException = "Type: " + e.GetType().ToString() + ";Message: " + e.Message.ToString() + ";";
                CLog.WriteLine("Get Exsi Version error! HResult: " + e.HResult + "; " + stException);
            }
            return ver;
        }
        /// <summary>
        /// Returns m_strUuid as the last loader or InitProperties left it.
        /// </summary>
        public string GetDeviceUudi()
        {
            return m_strUuid;
        }
        /// <summary>
        /// Linear search of the cached VM list by m_strUuid; returns the first match, or null when
        /// none matches or the list is empty.
        /// </summary>
        public CVirtualMachine GetVirtualMachine(String strVmUUid)
        {
            CVirtualMachine virtualvm = null;
            for (int i = 0; i < m_lstVMachine.Count; i++)
            {
                if (strVmUUid == ((CVirtualMachine)m_lstVMachine[i]).m_strUuid)
                {
                    virtualvm = (CVirtualMachine)m_lstVMachine[i];
                    break;
                }
            }
            return virtualvm;
        }
        /// <summary>
        /// Looks a VM up live on the host instead of in the cache and returns a freshly initialized
        /// wrapper, or null when none matches or anything fails. Each VM costs two property reads
        /// (name and config), so the cost grows with the number of VMs on the host.
        /// </summary>
        public CVirtualMachine GetSpecificVirtualMachine(String strVmUUid, String strVmName)
        {
            CVirtualMachine virtualvm = null;
            int nErrorCode = 0;
            try
            {
                // The host's current VM references come from a live read, not from m_lstVMachine.
                var resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "vm" });
                Vim25Api.ObjectContent resvm = resVmObjs[0];
                if (resvm == null || resvm.propSet.Length == 0)
                {
                    nErrorCode = (int)EnumError.ErrVMAllmachine;
                    throw new Exception("Get VirtualMachines Faild!");
                }
                Vim25Api.DynamicProperty resporp = resvm.propSet[0];
                Vim25Api.ManagedObjectReference[] machineRVal = (Vim25Api.ManagedObjectReference[])resporp.val;
                //get all virtual list

                foreach (Vim25Api.ManagedObjectReference mr in machineRVal)
                {
                    // VMs whose name or config cannot be read are skipped.
                    resVmObjs = m_svrUtil.GetObjectProperties(null, mr, new String[] { "name" });
                    resvm = resVmObjs[0];
                    if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                        continue;
                    resporp = resvm.propSet[0];
                    string name = resporp.val.ToString();

                    resVmObjs = m_svrUtil.GetObjectProperties(null, mr, new String[] { "config" });
                    resvm = resVmObjs[0];
                    if (resvm == null || resvm.propSet == null || resvm.propSet.Length == 0)
                        continue;
                    resporp = resvm.propSet[0];
                    Vim25Api.VirtualMachineConfigInfo resourceMachineCofg = (Vim25Api.VirtualMachineConfigInfo)resporp.val;
                    // vmUid rebuilds the composite form used by the loaders; vmUid2 is the bare
                    // config uuid.
                    string vmUid = resourceMachineCofg.uuid + "_" + mr.Value;
                    string vmUid2 = resourceMachineCofg.uuid;
                    // Matches either the exact composite id, or, when the moref part differs, a VM
                    // whose uuid is a prefix of strVmUUid and whose name equals strVmName.
                    // Example: "abc_vm-57" still matches a VM with uuid "abc", moref "vm-42" and
                    // the same name.
                    if (vmUid == strVmUUid || (strVmUUid.StartsWith(vmUid2) && name == strVmName))
                    {
                        // The matching VM is built and fully initialized here; the result is not
                        // added to m_lstVMachine.
                        CVirtualMachine vm = new CVirtualMachine(mr, m_svrUtil, m_host);
                        nErrorCode = vm.Initilize();
                        if (nErrorCode == (int)EnumError.ErrorSuccess)
                        {
                            virtualvm = vm;
                            break;
                        }
                        else
                        {
                            // A VM that matched but failed to initialize ends the search: its
                            // error object becomes m_ErrorInfo and the method returns null instead
                            // of trying other VMs.
                            m_ErrorInfo = vm.GetErrorInfo();
                            throw new Exception("Get VirtualMachine '" + strVmUUid + "' Faild!");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Both branches only log; the caller gets null and reads details from
                // GetErrorInfo.
                if (nErrorCode != (int)EnumError.ErrorSuccess)
                {
                    CLog.WriteLine("Get VirtualMachine error! HResult: " + e.Message.ToString());
                }
                else
                {
                    string stException = "Type: " + e.GetType().ToString() + ";Message: " + e.Message.ToString() + ";";
                    CLog.WriteLine("Get VirtualMachine error! HResult: " + e.HResult + "; " + stException);
                }
            }
            return virtualvm;
        }

        /// <summary>
        /// Finds a cached VM whose name and moref Value both match; non-CVirtualMachine entries are
        /// skipped, and null is returned when nothing matches.
        /// </summary>
        internal CVirtualMachine ExistVM(string vmid, string vmName)
        {
            foreach (var vm in m_lstVMachine)
            {
                var v = vm as CVirtualMachine;
                if (v == null)
                    continue;
                if (v.m_strName == vmName && v.GetVmMorValue() == vmid)
                    return v;
            }
            return null;
        }
        /// <summary>
        /// First cached VM with exactly this name, or null; names are compared case-sensitively.
        /// </summary>
        public CVirtualMachine GetVirtualMachineByName(String strName)
        {
            CVirtualMachine virtualvm = null;
            for (int i = 0; i < m_lstVMachine.Count; i++)
            {
                if (strName == ((CVirtualMachine)m_lstVMachine[i]).m_strName)
                {
                    virtualvm = (CVirtualMachine)m_lstVMachine[i];
                    break;
                }
            }
            return virtualvm;
        }
        /// <summary>
        /// Builds a wrapper for a VM known only by moref Value, sets the name from the argument and
        /// appends it to the cache. The Initilize result is ignored, so the VM is added even when
        /// initialization fails.
        /// </summary>
        public CVirtualMachine AddVirtualMachine(String vmid, string vmName)
        {
            Vim25Api.ManagedObjectReference mor = new Vim25Api.ManagedObjectReference();
            // The reference is built locally with type "VirtualMachine"; nothing checks that the
            // VM exists first.
            mor.type = "VirtualMachine";
            mor.Value = vmid;
            var vor = new CVirtualMachine(mor, m_svrUtil, m_host);
            vor.m_strName = vmName;
            vor.Initilize();
            m_lstVMachine.Add(vor);
            return vor;
        }
        /// <summary>
        /// Rebuilds both lists without reading host identity. Per-item results are ignored: every
        /// datastore and every VM is added whether or not its Update or Initilize succeeded.
        /// Returns ErrorSuccess or ErrorVMExsiUpdata.
        /// </summary>
        public int UpdateDevice()
        {
            EnumError er = EnumError.ErrorSuccess;
            // Both lists are cleared first; a failure part-way leaves them partly filled.
            m_lstVMachine.Clear();
            m_lstDatastores.Clear();
            try
            {
                if (m_host == null)
                {
                    er = EnumError.ErrorVMExsiUpdata;
                    throw new Exception("Invaild ManagedObjectReference!");
                }

                //get datastore
                var resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "datastore" });
                // There is no guard on the property set here; an empty read throws and ends as
                // ErrorVMExsiUpdata with the exception detail.
                Vim25Api.ObjectContent resvm = resVmObjs[0];
                Vim25Api.DynamicProperty resporp = resvm.propSet[0];
                Vim25Api.ManagedObjectReference[] datastoreRVal = (Vim25Api.ManagedObjectReference[])resporp.val;
                foreach (Vim25Api.ManagedObjectReference dr in datastoreRVal)
                {
                    CvDatastore ds = new CvDatastore(dr, m_svrUtil);
                    ds.Update(true);
                    m_lstDatastores.Add(ds);
                }

                //get virtual
                resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "vm" });
                resvm = resVmObjs[0];
                resporp = resvm.propSet[0];
                Vim25Api.ManagedObjectReference[] machineRVal = (Vim25Api.ManagedObjectReference[])resporp.val;
                //get all virtual list
                foreach (Vim25Api.ManagedObjectReference mr in machineRVal)
                {

                    CVirtualMachine vm = new CVirtualMachine(mr, m_svrUtil, m_host);
                    // The VM is listed whatever Initilize returns, and its uuid does not get the
                    // "_" plus moref suffix used by the other loaders.
                    vm.Initilize();
                    m_lstVMachine.Add(vm);

                }
            }
            catch (Exception e)
            {
                // Only a null host sets er before the throw; every other failure takes the generic
                // branch with type, message and HResult.
                if (er != EnumError.ErrorSuccess)
                {
                    m_ErrorInfo.SetErrorInfo((int)er, 0, "");
                    CLog.WriteLine("Update Exsi error! Message: " + e.Message.ToString());
                }
                else
                {
                    er = EnumError.ErrorVMExsiUpdata;
                    string stException = "Type: " + e.GetType().ToString() + ";Message: " + e.Message.ToString() + ";";
                    m_ErrorInfo.SetErrorInfo((int)er, e.HResult, stException);
                    CLog.WriteLine("Update Exsi error! HResult: " + e.HResult + "; " + stException);
                }
            }
            return (int)er;
        }

        /// <summary>
        /// Returns the SHA-1 thumbprint of the host certificate in colon-separated form, or "" if
        /// reading it fails twice. After a first failure the connection is reconnected and the read
        /// tried once more.
        /// </summary>
        public string GetThumbprint()
        {
            string thumbprint = "";
            // false during the first attempt; set to true after the first failure so the loop runs
            // once more.
            bool bRetry = false;
            do
            {
                try
                {
                    // The certificate is read from the host as the raw bytes of
                    // config.certificate.
                    Vim25Api.ObjectContent[] propObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "config.certificate" });
                    Vim25Api.DynamicProperty[] prop = null;
                    prop = propObjs[0].propSet;

                    byte[] data = (byte[])prop[0].val;
                    // X509Certificate2.Thumbprint is the uppercase hex SHA-1 hash, 40 characters.
                    System.Security.Cryptography.X509Certificates.X509Certificate2 cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(data);
                    for (int i = 0; i < cert.Thumbprint.Length; i++)
                    {
                        // A colon goes before every even position except 0, so "AB12CD" becomes
                        // "AB:12:CD" and a 40-character thumbprint becomes 59 characters.
                        if ((i % 2 == 0) && (i != 0))
                        {
                            thumbprint += ":";
                        }
                        thumbprint += cert.Thumbprint[i];
                    }
                    // Success leaves the loop even when this is the retry pass.
                    break;
                }
                catch (Exception ex)
                {
                    CLog.WriteLine("Failed to Get Exsi Thumbprint! " + ex.HResult + ", " + ex.Message.ToString());
                    // A second failure stops retrying and the method returns an empty string.
                    if (bRetry)
                        break;
                    // Reconnects before the retry, on the chance that the failure came from a
                    // dropped session.
                    m_svrUtil.Reconnect();
                    bRetry = true;
                }
            }
            while (bRetry == true);
            return thumbprint;
        }

        /// <summary>
        /// Public entry that passes no creation callback and no placement, so the datacenter and
        /// resource chain is found from the host's parents.
        /// </summary>
        public int CreateNewVirtualMachine(
            Vim25Api.VirtualMachineConfigInfo vmcfgInfo,
            string strNewVmName, string strDatastoreName, string uuid, List<RESTORE_DISK> lstDisks,
            int iCpuCount, long lMemsize, ref Hashtable hashNewDisk, ref CVirtualMachine vm, ArrayList migrateDisks = null, string vmDir = null)
        {
            return CreateNewVirtualMachine(vmcfgInfo, strNewVmName, strDatastoreName, uuid, lstDisks,
                iCpuCount, lMemsize, ref hashNewDisk, ref vm, migrateDisks, vmDir, vmCreated: null);
        }

        /// <summary>
        /// Entry for callers that already resolved host and datastore placement; no creation
        /// callback is passed.
        /// </summary>
        internal int CreateNewVirtualMachine(
            Vim25Api.VirtualMachineConfigInfo vmcfgInfo,
            string strNewVmName, string strDatastoreName, string uuid, List<RESTORE_DISK> lstDisks,
            int iCpuCount, long lMemsize, ref Hashtable hashNewDisk, ref CVirtualMachine vm,
            ArrayList migrateDisks, string vmDir, VsphereHostPlacement hostPlacement, VsphereDsPlacement dsPlacement)
        {
            return CreateNewVirtualMachine(vmcfgInfo, strNewVmName, strDatastoreName, uuid, lstDisks,
                iCpuCount, lMemsize, ref hashNewDisk, ref vm, migrateDisks, vmDir,
                vmCreated: null, hostPlacement: hostPlacement, dsPlacement: dsPlacement);
        }

        /// <summary>
        /// Creates a VM on this host from a backup config and returns 0 or an EnumError code;
        /// details go to m_ErrorInfo and the new wrapper is returned through vm. One attempt runs
        /// per loop pass; a failure whose message mentions efiSecureBootEnabled gets exactly one
        /// more pass with secure boot turned off. hashNewDisk is refilled with new disk file name
        /// mapped to source disk device.
        /// </summary>
        internal int CreateNewVirtualMachine(
            Vim25Api.VirtualMachineConfigInfo vmcfgInfo,
            string strNewVmName, string strDatastoreName, string uuid, List<RESTORE_DISK> lstDisks,
            int iCpuCount, long lMemsize, ref Hashtable hashNewDisk, ref CVirtualMachine vm,
            ArrayList migrateDisks, string vmDir,
            Action<Vim25Api.ManagedObjectReference> vmCreated,
            VsphereHostPlacement hostPlacement = null,
            VsphereDsPlacement dsPlacement = null)
        {
            // Becomes true only for the second pass, which clears the secure boot settings in the
            // built spec.
            bool efiBootRetry = false;
            // Trace code written before each step and put into the error text, so a failure
            // message shows how far the method got.
            string strStep = "0";
            int nErrorCode = 0;
            do
            {
                // Each pass starts clean: the disk map is emptied, the error code reset and
                // RestoreContext replaced, so a retry leaves nothing from the first pass in them.
                hashNewDisk.Clear();
                nErrorCode = 0;
                RestoreContext = new CvDeviceContext();
                string stExMsg = "";
                try
                {
                    Vim25Api.ManagedObjectReference dataCenterMor = null;
                    Vim25Api.ManagedObjectReference computeResMor = null;
                    Vim25Api.ManagedObjectReference resPoolMor = null;
                    Vim25Api.ManagedObjectReference vmFolderMor = null;
                    // When either placement is given, the given placement is used in place of the
                    // host's parent chain.
                    var usingHostVimPlacement = hostPlacement != null || dsPlacement != null;
                    if (usingHostVimPlacement)
                    {
                        strStep = "placement";
                        try
                        {
                            // Validate throws on an inconsistent placement; the code is set to
                            // ErrorRestoreCreateNewVmDatastore before rethrowing so the catch
                            // keeps it.
                            VsphereVmCreationPlacement.Validate(m_host, hostPlacement, dsPlacement);
                        }
                        catch
                        {
                            nErrorCode = (int)EnumError.ErrorRestoreCreateNewVmDatastore;
                            throw;
                        }
                        // hostPlacement is read here, so a call with only dsPlacement passes only
                        // as far as Validate allows.
                        dataCenterMor = hostPlacement.DatacenterMor;
                        computeResMor = hostPlacement.ComputeResourceMor;
                        resPoolMor = hostPlacement.ResourcePoolMor;
                        vmFolderMor = hostPlacement.VmFolderMor;
                    }
                    else
                    {
                        strStep = "1";
                        // Walks the host's parent chain up to its datacenter; a null result fails
                        // with RESTORE_CREATE_NEW_VM_DATACENTER_ERROR.
                        dataCenterMor = VsphereDsPlacementResolver.ResolveOwningDatacenter(
                            m_host,
                            current => m_svrUtil.GetMoRefProp(current, "parent"));
                        if (dataCenterMor == null)
                        {
                            strStep = "2";
                            nErrorCode = (int)EnumError.RESTORE_CREATE_NEW_VM_DATACENTER_ERROR;
                            throw new Exception("GetDecendentMoRef Datacenter error!");
                        }

                        strStep = "5";
                        // The host's direct parent is tried first as the compute resource; see
                        // SelectRestoreComputeResource for the fallback search.
                        var hostParent = m_svrUtil.GetMoRefProp(m_host, "parent");
                        computeResMor = SelectRestoreComputeResource(
                            m_host,
                            hostParent,
                            () => EnumerateRestoreComputeResources(),
                            candidate => m_svrUtil.GetDynamicProperty(candidate, "host") as Vim25Api.ManagedObjectReference[]);

                        strStep = "6";
                        if (computeResMor == null)
                        {
                            strStep = "7";
                            nErrorCode = (int)EnumError.RESTORE_CREATE_NEW_VM_COMPUTE_RESOURCE_ERROR;
                            throw new Exception("GetDynamicProperty ComputeResource error!");
                        }

                        strStep = "8";
                        // New VMs go into the compute resource's root resource pool.
                        resPoolMor = m_svrUtil.GetMoRefProp(computeResMor, "resourcePool");
                        if (resPoolMor == null)
                        {
                            strStep = "9";
                            nErrorCode = (int)EnumError.RESTORE_CREATE_NEW_VM_RESOURCE_POOL_ERROR;
                            throw new Exception("GetMoRefProp resourcePool error!");
                        }

                        strStep = "10";
                        // The datacenter's root VM folder is the default target folder.
                        vmFolderMor = m_svrUtil.GetMoRefProp(dataCenterMor, "vmFolder");
                        if (vmFolderMor == null)
                        {
                            strStep = "11";
                            nErrorCode = (int)EnumError.RESTORE_CREATE_NEW_VM_VM_FOLDER_ERROR;
                            throw new Exception("GetMoRefProp vmFolder error!");
                        }
                    }
                    Vim25Api.ManagedObjectReference targetVmFolderMor = vmFolderMor;
                    // On vCenter, the VM goes into a folder tied to this host: an existing one is
                    // looked up, and if none is found one is created under the root VM folder.
                    if (m_svrUtil.m_bvCenter)
                    {
                        strStep = "12";
                        try
                        {
                            targetVmFolderMor = VsphereVmCreationPlacement.FindExistingHostFolder(
                                m_host,
                                vmFolderMor,
                                usingHostVimPlacement,
                                name => m_svrUtil.getEntityByName("Folder", name),
                                (container, name) => m_svrUtil.getEntityInContainerByName(container, "Folder", name));
                            // FindExistingHostFolder returning null means no such folder exists
                            // yet.
                            if (targetVmFolderMor == null)
                            {
                                strStep = "13";
                                // The new folder is named after the host's moref Value, for
                                // example "host-10".
                                targetVmFolderMor = m_svrUtil.GetSrvConnection().Service.CreateFolder(vmFolderMor, m_host.Value);
                                // A null from CreateFolder falls back to the root VM folder
                                // instead of failing.
                                if (targetVmFolderMor == null)
                                {
                                    strStep = "14";
                                    targetVmFolderMor = vmFolderMor;
                                    CLog.WriteLine("create Host Folder failed: API returned null.");
                                }
                            }
                            strStep = "15";
                        }
                        catch (Exception ex)
                        {
                            strStep = "16";
                            // Any exception during folder lookup or creation also falls back to
                            // the root VM folder; the restore goes on.
                            targetVmFolderMor = vmFolderMor;
                            CLog.WriteLine("create Host Folder exception:" + ex.Message);
                        }
                    }

                    strStep = "17";
                    // Builds the spec from the backup config and fills hashNewDisk and
                    // RestoreContext; it throws with m_ErrorInfo already set, so the catch below
                    // takes its second branch.
                    var configSpec = CreateVmConfigSpec(vmcfgInfo, strNewVmName, strDatastoreName, uuid, lstDisks, computeResMor, ref hashNewDisk, migrateDisks, vmDir);
                    // Second pass only: secure boot is switched off in the bootOptions copied from
                    // the source config.
                    if (efiBootRetry)
                    {
                        configSpec.bootOptions.efiSecureBootEnabled = false;
                        configSpec.bootOptions.efiSecureBootEnabledSpecified = false;
                    }

                    strStep = "18";
                    // With vmDir set, the VM is first created under the name vmDir and renamed to
                    // strNewVmName after creation, so its folder on the datastore takes the vmDir
                    // name.
                    if (!string.IsNullOrEmpty(vmDir))
                        configSpec.name = vmDir;
                    // lMemsize is in bytes and becomes MB: 4294967296 / 1024 / 1024 = 4096. Zero
                    // or negative keeps the source VM's memory.
                    if (lMemsize > 0)
                    {
                        configSpec.memoryMB = lMemsize / 1024 / 1024;
                    }
                    if (iCpuCount > 0)
                    {
                        configSpec.numCPUs = iCpuCount;
                    }

                    // RestoreContext records the requested values, with 1 CPU and 1024 MB when the
                    // caller passes no positive value.
                    RestoreContext.VmName = strNewVmName;
                    RestoreContext.Cpus = iCpuCount > 0 ? iCpuCount : 1;
                    RestoreContext.Memory = lMemsize > 0 ? (lMemsize / 1024 / 1024) : 1024;

                    Vim25Api.ManagedObjectReference taskmor = null;
                    strStep = "19";
                    // Creates the VM in the chosen folder and pool, pinned to this host.
                    taskmor = m_svrUtil.GetSrvConnection()._service.CreateVM_Task(targetVmFolderMor, configSpec, resPoolMor, m_host);
                    strStep = "20";
                    // Waits with the create-VM wait options; waited may be null when no result is
                    // observed.
                    var waited = m_svrUtil.WaitForTaskResult(taskmor, VsphereTaskWaitOptions.ForCreateVm());
                    // Text form of the wait result, also scanned below for out-of-space messages.
                    var taskState = ServiceUtil.LegacyTaskWaitText(waited);
                    // finalHResult is 0 on success, otherwise the task's nonzero HResult,
                    // otherwise ErrorRestoreCreateNewVm.
                    var finalHResult = waited != null && waited.Success ? 0
                        : waited != null && waited.HResult != 0 ? waited.HResult
                        : (int)EnumError.ErrorRestoreCreateNewVm;
                    // Placement runs also log how the task relates to the placements used.
                    if (usingHostVimPlacement)
                    {
                        CLog.WriteLine(VsphereRelocateMode2PlacementResolver.DescribeTask(
                            hostPlacement,
                            dsPlacement,
                            taskmor,
                            waited,
                            finalHResult));
                    }
                    // One structured record per create attempt, with the task moref ("*" when
                    // none) and the task state ("missing-result" when the wait returned null).
                    CLog.WriteLine(V3StructuredLog.Restore.Completed("vm-create-or-register",
                        finalHResult == 0 ? "success" : "failed",
                        finalHResult,
                        null,
                        "VimPortType.CreateVM_Task",
                        fields: new[]
                        {
                            V3LogField.Value("sdkTask", taskmor == null ? "*" : taskmor.Value),
                            V3LogField.Value("sdkState", waited == null ? "missing-result" : waited.State)
                        },
                        message: finalHResult == 0 ? null : taskState).ToString());
                    // After a successful task the new VM's reference is taken from the task's
                    // result.
                    if (waited != null && waited.Success)
                    {
                        strStep = "21";
                        CVirtualMachine vor = null;
                        Vim25Api.TaskInfo taskInfo = null;
                        // Reads the task's info; its result field holds the new VM's reference.
                        var taskobjesTask = m_svrUtil.GetObjectProperties(null, taskmor, new String[] { "info" });
                        if (taskobjesTask != null && taskobjesTask.Length > 0)
                        {
                            strStep = "22";
                            Vim25Api.ObjectContent objc = taskobjesTask[0];
                            Vim25Api.DynamicProperty[] propSetTask = objc.propSet;
                            if (propSetTask != null && propSetTask.Length > 0)
                            {
                                taskInfo = (Vim25Api.TaskInfo)propSetTask[0].val;
                            }
                            // If info had no property set, taskInfo is still null here and this
                            // line throws into the catch.
                            var v = (Vim25Api.ManagedObjectReference)taskInfo.result;
                            // The callback gets the new reference before the wrapper is
                            // initialized, so the caller learns of the VM even when a later step
                            // throws.
                            if (vmCreated != null)
                                vmCreated(v);
                            // The wrapper is initialized without checking the result and added to
                            // the cache at once.
                            vor = new CVirtualMachine(v, m_svrUtil, m_host);
                            // The Initilize result is not checked.
                            vor.Initilize();
                            m_lstVMachine.Add(vor);
                            vm = vor;
                            strStep = "23";
                            // The rename only happens when the VM was created under the vmDir
                            // name.
                            if (!string.IsNullOrEmpty(vmDir))
                            {
                                Vim25Api.ManagedObjectReference renameTask = m_svrUtil.GetSrvConnection()._service.Rename_Task(v, strNewVmName);
                                // The rename task is waited on with its own options; its outcome
                                // is logged like the create task.
                                var renameTask2 = m_svrUtil.WaitForTaskResult(renameTask, VsphereTaskWaitOptions.ForSdkTask("vm-create-or-register", "VimPortType.Rename_Task", 1200, false));
                                var renameState = ServiceUtil.LegacyTaskWaitText(renameTask2);
                                var renameResult = renameTask2 != null && renameTask2.Success ? 0 : renameTask2 != null && renameTask2.HResult != 0 ? renameTask2.HResult : (int)EnumError.ErrorRestoreCreateNewVm;
                                CLog.WriteLine(V3StructuredLog.Restore.Completed("vm-create-or-register",
                                    renameResult == 0 ? "success" : "failed",
                                    renameResult,
                                    null,
                                    "VimPortType.Rename_Task",
                                    fields: new[]
                                    {
                                        V3LogField.Value("sdkTask", renameTask == null ? "*" : renameTask.Value),
                                        V3LogField.Value("sdkState", renameTask2 == null ? "missing-result" : renameTask2.State)
                                    },
                                    message: renameResult == 0 ? null : renameState).ToString());
                                // A failed rename fails the whole call with
                                // ErrorRestoreCreateNewVm, although the VM already exists, is in
                                // the cache and is returned through vm.
                                if (renameTask2 != null && renameTask2.Success)
                                    vor.m_strName = strNewVmName;
                                else
                                {
                                    // The code is set before the throw so the catch keeps
                                    // ErrorRestoreCreateNewVm.
                                    nErrorCode = (int)EnumError.ErrorRestoreCreateNewVm;
                                    throw new Exception("Virtual Machine rename failed: " + renameState);
                                }
                            }
                        }
                        CLog.WriteLine("Virtual Machine " + strNewVmName + " Created Sucessfully");
                        strStep = "24";
                        // vor stays null when the task info read came back empty; that is reported
                        // as a failed creation.
                        if (vor == null)
                        {
                            strStep = "25";
                            nErrorCode = (int)EnumError.ErrorRestoreCreateNewVm;
                            throw new Exception("Virtual Machine object is not created!");
                        }
                    }
                    else
                    {
                        // Task failure: the default code is ErrorRestoreCreateNewVm unless the
                        // state text shows a full datastore.
                        strStep = "26";
                        nErrorCode = (int)EnumError.ErrorRestoreCreateNewVm;
                        // Markers for an insufficient-datastore-space fault in several user
                        // interface languages; any one found in the task text changes the code to
                        // DATA_STORE_NO_SPACE.
                        var diskSpaceErrorMarkers = new List<string>();
                        diskSpaceErrorMarkers.Add("Insufficient disk space on datastore");
                        diskSpaceErrorMarkers.Add("磁盘空间不足");
                        diskSpaceErrorMarkers.Add("磁碟空間不足");
                        diskSpaceErrorMarkers.Add("Unzureichender Speicherplatz im Datenspeicher");
                        diskSpaceErrorMarkers.Add("Espace disque insuffisant sur le stockage de données");
                        diskSpaceErrorMarkers.Add("データストア上のディスク容量が不足しています");
                        diskSpaceErrorMarkers.Add("Spazio su disco insufficiente nel datastore");
                        foreach (var marker in diskSpaceErrorMarkers)
                        {
                            // Plain substring search on the text produced by LegacyTaskWaitText.
                            if (taskState.IndexOf(marker) >= 0)
                            {
                                strStep = "27";
                                nErrorCode = (int)EnumError.DATA_STORE_NO_SPACE;
                                throw new Exception("Insufficient disk space on datastore!");
                            }
                        }
                        // No marker matched: the task text is logged and becomes the exception
                        // message.
                        strStep = "28";
                        CLog.WriteLine("CreateNewVirtualMachine error! Message: " + taskState);
                        throw new Exception("create failed:" + taskState);
                    }
                }
                catch (Exception ex)
                {
                    // The message is kept so the secure boot retry test below can read it.
                    stExMsg = ex.Message;
                    // Same priority as the loaders: a code set before the throw wins, then a code
                    // already in m_ErrorInfo (from CreateVmConfigSpec or its helpers), which gets
                    // a location prefix, then a generic ErrorRestoreCreateNewVm with trace code
                    // and exception details.
                    if (nErrorCode != 0)
                    {
                        m_ErrorInfo.SetErrorInfo(nErrorCode, 0, "[CvEsxi:CreateNewVm.1] CreateNewVirtualMachine ex: traceCode:" + strStep + ",Message:" + ex.Message);
                        CLog.WriteLine("CreateNewVirtualMachine error! Message: " + ex.Message.ToString());
                    }
                    else if (m_ErrorInfo.GetErrorCode() != 0)
                    {
                        // The code comes from m_ErrorInfo, which the spec builder filled.
                        nErrorCode = m_ErrorInfo.GetErrorCode();
                        m_ErrorInfo.m_strErrorInfo = "[CvEsxi:CreateNewVm.2] " + m_ErrorInfo.m_strErrorInfo;
                        CLog.WriteLine("CreateNewVirtualMachine error! Message: " + ex.Message.ToString());
                    }
                    else
                    {
                        // Generic failure; the trace code shows the last step reached.
                        nErrorCode = (int)EnumError.ErrorRestoreCreateNewVm;
                        string stException = "traceCode:" + strStep + ";Type: " + ex.GetType().ToString() + ";Message: " + ex.Message.ToString() + ";";
                        m_ErrorInfo.SetErrorInfo(nErrorCode, ex.HResult, "[CvEsxi:CreateNewVm.3] " + stException);
                        CLog.WriteLine("CreateNewVirtualMachine Faild! HResult: " + ex.HResult + "; " + stException);
                    }
                }
                // The secure boot retry happens only once, and only when the failure message
                // contains "efiSecureBootEnabled"; error code, error record and disk map are reset
                // first.
                if (stExMsg.IndexOf("efiSecureBootEnabled") > 0 && efiBootRetry == false)
                {
                    nErrorCode = 0;
                    m_ErrorInfo.SetErrorInfo(0, 0, "");
                    hashNewDisk.Clear();
                    efiBootRetry = true;
                    continue;
                }
                // Both success and a final failure leave the loop here.
                break;

            }
            while (true);
            // 0 on success, otherwise the code chosen in the catch.
            return nErrorCode;
        }
        /// <summary>
        /// Creates a folder on the datastore named dsName and returns "" or an error text;
        /// "datastore not found." when the lookup yields null.
        /// </summary>
        internal string CreateDirectory(string dsName, string dirPath)
        {
            var ds = FindDiskDatastore(dsName);
            if (ds == null)
                return "datastore not found.";
            return ds.CreateFolder(dirPath);
        }

        /// <summary>
        /// Translates the backup's VirtualMachineConfigInfo into a VirtualMachineConfigSpec for
        /// this host. Controllers are re-created with new keys, and ctrlMaps maps each source
        /// controller key to its new key so child devices can be reattached. Disks get new file
        /// names on the chosen datastore. NICs attach to the first accessible network. hashNewDisk
        /// and RestoreContext are filled along the way. Failures throw with m_ErrorInfo set.
        /// </summary>
        private Vim25Api.VirtualMachineConfigSpec CreateVmConfigSpec(Vim25Api.VirtualMachineConfigInfo vmcfgInfo,
            string strNewVmName, string strDatastoreName, string uuid, List<RESTORE_DISK> lstDisks,
             Vim25Api.ManagedObjectReference crmor, ref Hashtable hashNewDisk,
            ArrayList migrateDisks = null, string vmDir = null)
        {
            // Trace code written into the error text when something throws.
            string strStep = "30";
            // The error record is cleared first, so the catch can tell a code set by a helper or a
            // datastore check from a plain exception.
            m_ErrorInfo.m_nErrorCode = 0;
            m_ErrorInfo.m_strErrorInfo = "";
            try
            {
                // Both come from the compute resource's environment browser; the helpers set their
                // own error codes before throwing.
                Vim25Api.ConfigTarget cTarget = getConfigTargetForHost(crmor, m_host);
                // The default devices supply the IDE controllers, keys 200 and 201, that disks and
                // CD-ROMs can fall back to.
                Vim25Api.VirtualDevice[] devices = getDefaultDevices(crmor, m_host);
                Vim25Api.VirtualMachineConfigSpec vmConfigSpec = new Vim25Api.VirtualMachineConfigSpec();
                
                strStep = "301";
                // A caller-supplied uuid is applied to the new VM; otherwise vSphere picks one.
                if (!string.IsNullOrEmpty(uuid))
                {
                    vmConfigSpec.uuid = uuid;
                }

                string nName = null;
                // The first accessible network in the config target becomes the backing of every
                // NIC; when none is accessible, nName stays null and NICs are left out of the
                // spec.
                if (cTarget.network != null)
                {
                    strStep = "31";

                    Vim25Api.VirtualMachineNetworkInfo netArr;
                    CLog.WriteLine("network is not null.");
                    for (int i = 0; i < cTarget.network.Length; i++)
                    {
                        netArr = cTarget.network[i];
                        Vim25Api.NetworkSummary oNetSum = netArr.network;
                        if (oNetSum.accessible == true)
                        {
                            CLog.WriteLine("network[" + oNetSum.name + "] find. net summary accessible.");
                            nName = oNetSum.name;
                            RestoreContext.NetworkName = nName;
                            break;
                        }
                    }
                }

                strStep = "32";
                Vim25Api.ManagedObjectReference datastoreRef = null;
                if (strDatastoreName != null)
                {
                    strStep = "33";
                    CLog.WriteLine("select uri " + strDatastoreName);
                    bool bFound = false;
                    for (int ii = 0; ii < cTarget.datastore.Length; ii++)
                    {
                        Vim25Api.VirtualMachineDatastoreInfo vmDatastoreInfo = cTarget.datastore[ii];
                        Vim25Api.DatastoreSummary datastoreSum = vmDatastoreInfo.datastore;
                        CLog.WriteLine("serach uri " + datastoreSum.url + " , name " + datastoreSum.name);
                        // Exact, case-sensitive URL comparison.
                        if (datastoreSum.url.Equals(strDatastoreName))
                        {
                            bFound = true;
                            // A matching but inaccessible datastore fails with
                            // ErrorRestoreCreateNewVmDatastore and trace code 34.
                            if (datastoreSum.accessible == true)
                            {
                                strDatastoreName = datastoreSum.name;
                                datastoreRef = datastoreSum.datastore;
                            }
                            else
                            {
                                strStep = "34";
                                m_ErrorInfo.SetErrorInfo((int)EnumError.ErrorRestoreCreateNewVmDatastore, 0, "traceCode:" + strStep + ";Specified Datastore is not accessible.");
                                throw new Exception(m_ErrorInfo.m_strErrorInfo);
                            }
                            break;
                        }
                    }
                    strStep = "35";
                    // No URL matched: fails with trace code 36 and the requested value in the
                    // message.
                    if (!bFound)
                    {
                        strStep = "36";
                        m_ErrorInfo.SetErrorInfo((int)EnumError.ErrorRestoreCreateNewVmDatastore, 0, "traceCode:" + strStep + ";Specified Datastore[" + strDatastoreName + "] is not Found.");
                        throw new Exception(m_ErrorInfo.m_strErrorInfo);
                    }
                }
                else
                {
                    // Without a requested datastore, the first accessible one in the config target
                    // is used.
                    strStep = "37";
                    bool result = false;
                    for (int kk = 0; kk < cTarget.datastore.Length; kk++)
                    {

                        Vim25Api.VirtualMachineDatastoreInfo vmDatastoreInfo = cTarget.datastore[kk];
                        Vim25Api.DatastoreSummary datastoreSum = vmDatastoreInfo.datastore;
                        if (datastoreSum.accessible == true)
                        {
                            strDatastoreName = datastoreSum.name;
                            datastoreRef = datastoreSum.datastore;
                            result = true;
                            break;
                        }
                    }
                    strStep = "38";
                    // No accessible datastore at all fails with trace code 38.
                    if (!result)
                    {
                        m_ErrorInfo.SetErrorInfo((int)EnumError.ErrorRestoreCreateNewVmDatastore, 0, "traceCode:" + strStep + ";No Datastore found on host.");
                        throw new Exception(m_ErrorInfo.m_strErrorInfo);
                    }
                }

                strStep = "39";
                CLog.WriteLine("dest " + strDatastoreName);
                // The vmx path is only "[ds1]"; vSphere then places the VM's files in a folder
                // named after the spec's name.
                String createVolumeName = getVolumeName(strDatastoreName);

                Vim25Api.VirtualMachineFileInfo vmfInfo = new Vim25Api.VirtualMachineFileInfo();
                vmfInfo.vmPathName = createVolumeName;
                //set new virtual machine file path

                vmConfigSpec.files = vmfInfo;
                // Key counter for new devices. Most device types use key = busNumber + per-type
                // index and then add 100. The first device gets 100 + index; when the counter
                // reaches 200 it jumps to 300, so new keys never land in the 200s, where the
                // default IDE controllers 200 and 201 sit.
                int busNumber = 100;

                Vim25Api.VirtualDevice ideCtrl0 = null as Vim25Api.VirtualDevice;
                Vim25Api.VirtualDevice ideCtrl1 = null as Vim25Api.VirtualDevice;
                // Stops scanning as soon as both default IDE controllers are found; either one can
                // remain null.
                for (int dev = 0; dev < devices.Length && (ideCtrl1 == null || ideCtrl0 == null); dev++)
                {
                    if (devices[dev].GetType().Name.Equals("VirtualIDEController"))
                    {
                        // Only keys 200 and 201 count as the first and second IDE controller.
                        if (devices[dev].key == 200)
                        {
                            ideCtrl0 = devices[dev];
                        }
                        else if (devices[dev].key == 201)
                        {
                            ideCtrl1 = devices[dev];
                        }
                    }
                }

                strStep = "40";
                // diskIndex counts disks added, for the default "_n" file name suffix; numDisks is
                // not updated below.
                int diskIndex = 0;
                int numDisks = 0;

                List<Vim25Api.VirtualDeviceConfigSpec> deviceConfigSpecArr = new List<Vim25Api.VirtualDeviceConfigSpec>();

                // Maps device type to how many devices of that type were handled; nGet reads it at
                // the top of each pass, and it is written back at the end.
                Hashtable typeList = new Hashtable();
                // One entry per re-created controller: the source controller's own controllerKey,
                // the new controller object, a type prefix ("scsi", "sata", "ps2", "pci" or "sio")
                // and the source controller's key.
                var chmap = new List<Tuple<int, Vim25Api.VirtualDevice, string, int>>();
                // New controller key mapped to the unit numbers already given to disks on it.
                var disklunnumbermap = new Dictionary<int, List<int>>();
                // Starts at -1 so the first NIC that is added gets number 0.
                int ethernetCardNumber = -1;
                int cdRomNumber = 0;
                // Starts at -1 so the first counted disk has index 0 into migrateDisks.
                int hardDiskCount = -1;
                // Source controller key mapped to the new controller key. It is filled as
                // controllers are met, so a device listed before its controller in the source
                // array finds no mapping.
                Hashtable ctrlMaps = new Hashtable();
                // Walks the source devices in order. Device types not handled by any branch below
                // are dropped from the new VM, apart from the counter update at the end.
                foreach (Vim25Api.VirtualDevice dev in vmcfgInfo.hardware.device)
                {
                    strStep = "41";
                    int nGet = 0;
                    // nGet is the number of devices of this exact type handled so far, used as bus
                    // number and key offset.
                    if (typeList.Contains(dev.GetType()))
                    {
                        nGet = (int)typeList[dev.GetType()];
                    }
                    // Example: two LSI Logic controllers as the first devices. The first gets bus
                    // 0 and key 100, and the counter moves to 200. The second finds 200, jumps to
                    // 300, gets bus 1 and key 301, and the counter moves to 400.
                    if (dev.GetType() == typeof(Vim25Api.VirtualLsiLogicController))
                    {
                        strStep = "42";
                        Vim25Api.VirtualDeviceConfigSpec spec = new Vim25Api.VirtualDeviceConfigSpec();
                        spec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                        spec.operationSpecified = true;

                        Vim25Api.VirtualLsiLogicController ctrller = new Vim25Api.VirtualLsiLogicController();
                        ctrller.busNumber = nGet;
                        spec.device = ctrller;
                        // The same skip over 200 appears in every branch that takes a key from
                        // busNumber.
                        if (busNumber == 200)
                        {
                            busNumber += 100;
                        }
                        ctrller.key = busNumber + nGet;
                        // Bus sharing is set to the enum's first value rather than copied from the
                        // source controller.
                        ctrller.sharedBus = (Vim25Api.VirtualSCSISharing)0;

                        deviceConfigSpecArr.Add(spec);

                        // Hashtable.Add throws ArgumentException if two source devices share a
                        // key; the catch turns that into RESTORE_NEW_VM_EX.
                        ctrlMaps.Add(dev.key, ctrller.key);

                        busNumber += 100;
                        nGet++;
                        // Records the controller so disks attached to it can later get their
                        // controller type and bus number.
                        chmap.Add(new Tuple<int, Vim25Api.VirtualDevice, string, int>(dev.controllerKey, ctrller, "scsi", dev.key));
                    }
                    else if (dev.GetType() == typeof(Vim25Api.VirtualLsiLogicSASController))
                    {
                        strStep = "43";
                        Vim25Api.VirtualDeviceConfigSpec spec = new Vim25Api.VirtualDeviceConfigSpec();
                        spec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                        spec.operationSpecified = true;

                        // Same key and bus rules as the LSI Logic branch, with the "scsi" prefix.
                        Vim25Api.VirtualLsiLogicSASController ctrller = new Vim25Api.VirtualLsiLogicSASController();
                        ctrller.busNumber = nGet;
                        if (busNumber == 200)
                        {
                            busNumber += 100;
                        }
                        ctrller.key = busNumber + nGet;
                        ctrller.sharedBus = (Vim25Api.VirtualSCSISharing)0;
                        spec.device = ctrller;
                        deviceConfigSpecArr.Add(spec);

                        ctrlMaps.Add(dev.key, ctrller.key);

                        busNumber += 100;
                        nGet++;
                        chmap.Add(new Tuple<int, Vim25Api.VirtualDevice, string, int>(dev.controllerKey, ctrller, "scsi", dev.key));

                    }
                    else if (dev.GetType() == typeof(Vim25Api.VirtualNVMEController))
                    {
                        strStep = "44";
                        Vim25Api.VirtualDeviceConfigSpec spec = new Vim25Api.VirtualDeviceConfigSpec();
                        spec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                        spec.operationSpecified = true;


                        // NVMe controllers are re-created the same way and are also recorded with
                        // the "scsi" prefix.
                        Vim25Api.VirtualNVMEController ctrller = new Vim25Api.VirtualNVMEController();
                        ctrller.busNumber = nGet;
                        if (busNumber == 200)
                        {
                            busNumber += 100;
                        }
                        ctrller.key = busNumber + nGet;
                        spec.device = ctrller;
                        deviceConfigSpecArr.Add(spec);

                        ctrlMaps.Add(dev.key, ctrller.key);

                        busNumber += 100;
                        nGet++;
                        chmap.Add(new Tuple<int, Vim25Api.VirtualDevice, string, int>(dev.controllerKey, ctrller, "scsi", dev.key));
                    }
                    else if (dev.GetType() == typeof(Vim25Api.VirtualAHCIController))
                    {
                        strStep = "45";
                        Vim25Api.VirtualDeviceConfigSpec spec = new Vim25Api.VirtualDeviceConfigSpec();
                        spec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                        spec.operationSpecified = true;

                        // AHCI controllers are recorded with the "sata" prefix; no sharing mode is
                        // set.
                        Vim25Api.VirtualAHCIController ctrller = new Vim25Api.VirtualAHCIController();
                        ctrller.busNumber = nGet;
                        if (busNumber == 200)
                        {
                            busNumber += 100;
                        }
                        ctrller.key = busNumber + nGet;
                        spec.device = ctrller;
                        deviceConfigSpecArr.Add(spec);

                        ctrlMaps.Add(dev.key, ctrller.key);

                        busNumber += 100;
                        nGet++;
                        chmap.Add(new Tuple<int, Vim25Api.VirtualDevice, string, int>(dev.controllerKey, ctrller, "sata", dev.key));

                    }
                    else if (dev.GetType() == typeof(Vim25Api.ParaVirtualSCSIController))
                    {
                        strStep = "46";
                        Vim25Api.VirtualDeviceConfigSpec spec = new Vim25Api.VirtualDeviceConfigSpec();
                        spec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                        spec.operationSpecified = true;

                        // Paravirtual SCSI controllers follow the LSI pattern, bus sharing
                        // included.
                        Vim25Api.ParaVirtualSCSIController ctrller = new Vim25Api.ParaVirtualSCSIController();
                        ctrller.busNumber = nGet;
                        if (busNumber == 200)
                        {
                            busNumber += 100;
                        }
                        ctrller.key = busNumber + nGet;
                        ctrller.sharedBus = (Vim25Api.VirtualSCSISharing)0;
                        spec.device = ctrller;
                        deviceConfigSpecArr.Add(spec);

                        ctrlMaps.Add(dev.key, ctrller.key);

                        busNumber += 100;
                        nGet++;
                        chmap.Add(new Tuple<int, Vim25Api.VirtualDevice, string, int>(dev.controllerKey, ctrller, "scsi", dev.key));

                    }
                    else if (dev.GetType() == typeof(Vim25Api.VirtualPS2Controller))
                    {
                        strStep = "47";
                        Vim25Api.VirtualDeviceConfigSpec spec = new Vim25Api.VirtualDeviceConfigSpec();
                        spec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                        spec.operationSpecified = true;

                        // The PS/2 controller is re-created so the pointing device below can
                        // attach to it through ctrlMaps.
                        Vim25Api.VirtualPS2Controller ctrller = new Vim25Api.VirtualPS2Controller();
                        ctrller.busNumber = nGet;
                        if (busNumber == 200)
                        {
                            busNumber += 100;
                        }
                        ctrller.key = busNumber + nGet;
                        spec.device = ctrller;
                        deviceConfigSpecArr.Add(spec);

                        ctrlMaps.Add(dev.key, ctrller.key);

                        busNumber += 100;
                        nGet++;
                        chmap.Add(new Tuple<int, Vim25Api.VirtualDevice, string, int>(dev.controllerKey, ctrller, "ps2", dev.key));
                    }
                    else if (dev.GetType() == typeof(Vim25Api.VirtualPCIController))
                    {
                        strStep = "48";
                        Vim25Api.VirtualDeviceConfigSpec spec = new Vim25Api.VirtualDeviceConfigSpec();
                        spec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                        spec.operationSpecified = true;

                        // The PCI controller is re-created and mapped; the video card, VMCI device
                        // and USB controllers below attach only if their source parent was mapped.
                        Vim25Api.VirtualPCIController ctrller = new Vim25Api.VirtualPCIController();
                        ctrller.busNumber = nGet;
                        if (busNumber == 200)
                        {
                            busNumber += 100;
                        }
                        ctrller.key = busNumber + nGet;
                        spec.device = ctrller;
                        deviceConfigSpecArr.Add(spec);

                        ctrlMaps.Add(dev.key, ctrller.key);

                        busNumber += 100;
                        nGet++;
                        chmap.Add(new Tuple<int, Vim25Api.VirtualDevice, string, int>(dev.controllerKey, ctrller, "pci", dev.key));
                    }
                    else if (dev.GetType() == typeof(Vim25Api.VirtualSIOController))
                    {
                        strStep = "49";
                        Vim25Api.VirtualDeviceConfigSpec spec = new Vim25Api.VirtualDeviceConfigSpec();
                        spec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                        spec.operationSpecified = true;

                        // The SIO controller is re-created with the "sio" prefix and mapped like
                        // the others.
                        Vim25Api.VirtualSIOController ctrller = new Vim25Api.VirtualSIOController();
                        ctrller.busNumber = nGet;
                        if (busNumber == 200)
                        {
                            busNumber += 100;
                        }
                        ctrller.key = busNumber + nGet;
                        spec.device = ctrller;
                        deviceConfigSpecArr.Add(spec);

                        ctrlMaps.Add(dev.key, ctrller.key);

                        busNumber += 100;
                        nGet++;
                        chmap.Add(new Tuple<int, Vim25Api.VirtualDevice, string, int>(dev.controllerKey, ctrller, "sio", dev.key));
                    }
                    else if (dev.GetType() == typeof(Vim25Api.VirtualMachineVideoCard))
                    {
                        strStep = "50";
                        // The video card is re-created with only the settings whose Specified flag
                        // is set in the source; use3dRenderer is copied unconditionally.
                        Vim25Api.VirtualMachineVideoCard virtualCard = (Vim25Api.VirtualMachineVideoCard)dev;
                        Vim25Api.VirtualDeviceConfigSpec spec = new Vim25Api.VirtualDeviceConfigSpec();
                        spec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                        spec.operationSpecified = true;

                        Vim25Api.VirtualMachineVideoCard ctrller = new Vim25Api.VirtualMachineVideoCard();
                        // No backing is set on the new video card.
                        ctrller.backing = null;
                        int ctrllIndex = 0;
                        if (ctrlMaps.ContainsKey(dev.controllerKey))
                        {
                            ctrllIndex = (int)ctrlMaps[dev.controllerKey];
                        }

                        // A parent controller that was not re-created (no ctrlMaps entry) drops
                        // the device; the typeList update at the loop's end is skipped too.
                        if (ctrllIndex == 0)
                        {
                            continue;
                        }
                        ctrller.controllerKey = ctrllIndex;
                        ctrller.controllerKeySpecified = true;
                        if (busNumber == 200)
                        {
                            busNumber += 100;
                        }
                        // This device type uses busNumber alone as its key, with no per-type
                        // offset.
                        ctrller.key = busNumber;
                        if (virtualCard.enable3DSupportSpecified)
                        {
                            ctrller.enable3DSupport = virtualCard.enable3DSupport;
                            ctrller.enable3DSupportSpecified = virtualCard.enable3DSupportSpecified;
                        }
                        if (virtualCard.graphicsMemorySizeInKBSpecified)
                        {
                            ctrller.graphicsMemorySizeInKB = virtualCard.graphicsMemorySizeInKB;
                            ctrller.graphicsMemorySizeInKBSpecified = virtualCard.graphicsMemorySizeInKBSpecified;
                        }
                        if (virtualCard.numDisplaysSpecified)
                        {
                            ctrller.numDisplays = virtualCard.numDisplays;
                            ctrller.numDisplaysSpecified = virtualCard.numDisplaysSpecified;
                        }
                        if (virtualCard.useAutoDetectSpecified)
                        {
                            ctrller.useAutoDetect = virtualCard.useAutoDetect;
                            ctrller.useAutoDetectSpecified = virtualCard.useAutoDetectSpecified;
                        }
                        if (virtualCard.videoRamSizeInKBSpecified)
                        {
                            ctrller.videoRamSizeInKB = virtualCard.videoRamSizeInKB;
                            ctrller.videoRamSizeInKBSpecified = virtualCard.videoRamSizeInKBSpecified;
                        }
                        // Copied without a Specified check.
                        ctrller.use3dRenderer = virtualCard.use3dRenderer;

                        spec.device = ctrller;
                        deviceConfigSpecArr.Add(spec);

                        busNumber += 100;
                    }
                    else if (dev.GetType() == typeof(Vim25Api.VirtualPointingDevice))
                    {
                        strStep = "51";
                        Vim25Api.VirtualPointingDevice virtualCard = (Vim25Api.VirtualPointingDevice)dev;
                        Vim25Api.VirtualDeviceConfigSpec spec = new Vim25Api.VirtualDeviceConfigSpec();
                        spec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                        spec.operationSpecified = true;

                        Vim25Api.VirtualPointingDevice ctrller = new Vim25Api.VirtualPointingDevice();
                        // The source backing object is reused as is.
                        ctrller.backing = virtualCard.backing;
                        strStep = "511";
                        int ctrllIndex = 0;
                        if (ctrlMaps.ContainsKey(dev.controllerKey))
                        {
                            ctrllIndex = (int)ctrlMaps[dev.controllerKey];
                        }
                        strStep = "512";
                        // Dropped when its source controller has no new counterpart.
                        if (ctrllIndex == 0)
                        {
                            continue;
                        }
                        if (busNumber == 200)
                        {
                            busNumber += 100;
                        }
                        ctrller.controllerKey = ctrllIndex;
                        ctrller.controllerKeySpecified = true;
                        ctrller.deviceInfo = virtualCard.deviceInfo;
                        // Key is busNumber alone, like the video card.
                        ctrller.key = busNumber;
                        spec.device = ctrller;
                        deviceConfigSpecArr.Add(spec);

                        busNumber += 100;
                    }
                    else if (dev.GetType() == typeof(Vim25Api.VirtualMachineVMCIDevice))
                    {
                        strStep = "52";
                        Vim25Api.VirtualMachineVMCIDevice virtualCard = (Vim25Api.VirtualMachineVMCIDevice)dev;
                        Vim25Api.VirtualDeviceConfigSpec spec = new Vim25Api.VirtualDeviceConfigSpec();
                        spec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                        spec.operationSpecified = true;

                        // The VMCI device copies only its Specified flags: unrestricted
                        // communication, filter enable and id.
                        Vim25Api.VirtualMachineVMCIDevice ctrller = new Vim25Api.VirtualMachineVMCIDevice();
                        strStep = "521";
                        int ctrllIndex = 0;
                        if (ctrlMaps.ContainsKey(dev.controllerKey))
                        {
                            ctrllIndex = (int)ctrlMaps[dev.controllerKey];

                        }
                        strStep = "522";
                        // Dropped when its source controller has no new counterpart.
                        if (ctrllIndex == 0)
                        {
                            continue;
                        }
                        if (busNumber == 200)
                        {
                            busNumber += 100;
                        }
                        ctrller.controllerKey = ctrllIndex;
                        ctrller.controllerKeySpecified = true;
                        ctrller.deviceInfo = virtualCard.deviceInfo;
                        ctrller.key = busNumber;
                        if (virtualCard.allowUnrestrictedCommunicationSpecified)
                        {
                            ctrller.allowUnrestrictedCommunication = virtualCard.allowUnrestrictedCommunication;
                            ctrller.allowUnrestrictedCommunicationSpecified = virtualCard.allowUnrestrictedCommunicationSpecified;
                        }
                        if (virtualCard.filterEnableSpecified)
                        {
                            ctrller.filterEnable = virtualCard.filterEnable;
                            ctrller.filterEnableSpecified = virtualCard.filterEnableSpecified;
                        }
                        if (virtualCard.idSpecified)
                        {
                            ctrller.id = virtualCard.id;
                            ctrller.idSpecified = virtualCard.idSpecified;
                        }

                        spec.device = ctrller;
                        deviceConfigSpecArr.Add(spec);

                        busNumber += 100;
                    }
                    else if (dev.GetType() == typeof(Vim25Api.VirtualUSBXHCIController))
                    {
                        strStep = "53";
                        // USB xHCI controllers take key busNumber + nGet and bus nGet and advance
                        // nGet, so a second one gets bus 1.
                        Vim25Api.VirtualUSBXHCIController virtualCard = (Vim25Api.VirtualUSBXHCIController)dev;
                        Vim25Api.VirtualDeviceConfigSpec spec = new Vim25Api.VirtualDeviceConfigSpec();
                        spec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                        spec.operationSpecified = true;

                        Vim25Api.VirtualUSBXHCIController ctrller = new Vim25Api.VirtualUSBXHCIController();
                        strStep = "531";
                        int ctrllIndex = 0;
                        if (ctrlMaps.ContainsKey(dev.controllerKey))
                        {
                            ctrllIndex = (int)ctrlMaps[dev.controllerKey];

                        }
                        strStep = "532";
                        if (ctrllIndex == 0)
                        {
                            continue;
                        }
                        if (busNumber == 200)
                        {
                            busNumber += 100;
                        }
                        ctrller.controllerKey = ctrllIndex;
                        ctrller.controllerKeySpecified = true;
                        ctrller.deviceInfo = virtualCard.deviceInfo;
                        // Unlike the video card, this key includes the per-type offset.
                        ctrller.key = busNumber + nGet;
                        ctrller.busNumber = nGet;
                        if (virtualCard.autoConnectDevicesSpecified)
                        {
                            ctrller.autoConnectDevices = virtualCard.autoConnectDevices;
                            ctrller.autoConnectDevicesSpecified = virtualCard.autoConnectDevicesSpecified;
                        }
                        spec.device = ctrller;
                        deviceConfigSpecArr.Add(spec);

                        busNumber += 100;
                        nGet++;
                    }
                    else if (dev.GetType() == typeof(Vim25Api.VirtualUSBController))
                    {
                        strStep = "54";
                        // The older USB controller copies auto-connect and EHCI flags only when
                        // their Specified flags are set.
                        Vim25Api.VirtualUSBController virtualCard = (Vim25Api.VirtualUSBController)dev;
                        Vim25Api.VirtualDeviceConfigSpec spec = new Vim25Api.VirtualDeviceConfigSpec();
                        spec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                        spec.operationSpecified = true;

                        Vim25Api.VirtualUSBController ctrller = new Vim25Api.VirtualUSBController();
                        strStep = "541";
                        int ctrllIndex = 0;
                        if (ctrlMaps.ContainsKey(dev.controllerKey))
                        {
                            ctrllIndex = (int)ctrlMaps[dev.controllerKey];

                        }
                        strStep = "542";
                        if (ctrllIndex == 0)
                        {
                            continue;
                        }
                        if (busNumber == 200)
                        {
                            busNumber += 100;
                        }
                        ctrller.controllerKey = ctrllIndex;
                        ctrller.controllerKeySpecified = true;
                        ctrller.deviceInfo = virtualCard.deviceInfo;
                        // Same key and bus scheme as the xHCI branch.
                        ctrller.key = busNumber + nGet;
                        ctrller.busNumber = nGet;
                        if (virtualCard.autoConnectDevicesSpecified)
                        {
                            ctrller.autoConnectDevices = virtualCard.autoConnectDevices;
                            ctrller.autoConnectDevicesSpecified = virtualCard.autoConnectDevicesSpecified;
                        }
                        if (virtualCard.ehciEnabledSpecified)
                        {
                            ctrller.ehciEnabled = virtualCard.ehciEnabled;
                            ctrller.ehciEnabledSpecified = virtualCard.ehciEnabledSpecified;
                        }
                        strStep = "543";
                        spec.device = ctrller;
                        deviceConfigSpecArr.Add(spec);

                        busNumber += 100;
                        nGet++;
                    }
                    else if (dev.GetType() == typeof(Vim25Api.VirtualFloppy))
                    {
                        strStep = "55";
                        // The floppy keeps the source backing; no controller key is set on it.
                        Vim25Api.VirtualFloppy virtualCard = (Vim25Api.VirtualFloppy)dev;
                        Vim25Api.VirtualDeviceConfigSpec spec = new Vim25Api.VirtualDeviceConfigSpec();
                        spec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                        spec.operationSpecified = true;

                        Vim25Api.VirtualFloppy floppy = new Vim25Api.VirtualFloppy();
                        Vim25Api.VirtualFloppyDeviceBackingInfo deviceInfo = new Vim25Api.VirtualFloppyDeviceBackingInfo();
                        deviceInfo.deviceName = "/dev/fd0";
                        // The backing object from the source device is reused for the new floppy.
                        floppy.backing = virtualCard.backing;
                        if (busNumber == 200)
                        {
                            busNumber += 100;
                        }
                        // Key follows the usual busNumber + nGet scheme.
                        floppy.key = busNumber + nGet;
                        spec.device = floppy;
                        deviceConfigSpecArr.Add(spec);

                        busNumber += 100;
                        nGet++;
                    }
                    else if (dev.GetType() == typeof(Vim25Api.VirtualCdrom))
                    {
                        strStep = "56";
                        // The CD-ROM attaches to a re-created controller if its parent was mapped,
                        // otherwise to default IDE 200 or 201 when the source used the same key;
                        // if none fits, the CD-ROM is dropped.
                        Vim25Api.VirtualDeviceConfigSpec cdSpec = null;
                        int nCtrlKey = 0;
                        // A mapped controller is checked first, before the IDE fallbacks.
                        if (ctrlMaps.ContainsKey(dev.controllerKey))
                        {
                            nCtrlKey = (int)ctrlMaps[dev.controllerKey];
                        }
                        else if (ideCtrl0 != null && ideCtrl0.key == dev.controllerKey)
                        {
                            nCtrlKey = ideCtrl0.key;
                        }
                        else if (ideCtrl1 != null && ideCtrl1.key == dev.controllerKey)
                        {
                            nCtrlKey = ideCtrl1.key;
                        }
                        strStep = "561";
                        // nCtrlKey stays 0 only when no parent was found, which drops the device.
                        if (nCtrlKey != 0)
                        {
                            Vim25Api.VirtualCdrom virtualCard = (Vim25Api.VirtualCdrom)dev;
                            cdSpec = new Vim25Api.VirtualDeviceConfigSpec();
                            cdSpec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                            cdSpec.operationSpecified = true;

                            Vim25Api.VirtualCdrom ctrller = new Vim25Api.VirtualCdrom();
                            // The new CD-ROM gets an ISO backing on the chosen datastore instead
                            // of the source backing.
                            Vim25Api.VirtualCdromIsoBackingInfo deviceInfo = new Vim25Api.VirtualCdromIsoBackingInfo();
                            deviceInfo.datastore = datastoreRef;
                            // The ISO path is the volume name plus "testcd.iso", for example
                            // "[ds1]testcd.iso".
                            deviceInfo.fileName = createVolumeName + "testcd.iso";
                            ctrller.backing = deviceInfo;
                            // Connection settings (start connected and similar) are copied from
                            // the source CD-ROM.
                            ctrller.connectable = virtualCard.connectable;
                            strStep = "562";
                            if (busNumber == 200)
                            {
                                busNumber += 100;
                            }
                            ctrller.key = busNumber + nGet;
                            ctrller.controllerKey = nCtrlKey;
                            ctrller.controllerKeySpecified = true;
                            ctrller.unitNumberSpecified = true;
                            // The unit number is the count of CD-ROMs added so far, 0 for the
                            // first.
                            ctrller.unitNumber = nGet;
                            cdSpec.device = ctrller;
                            deviceConfigSpecArr.Add(cdSpec);
                            nGet++;
                        }
                    }
                    else if (dev.GetType() == typeof(Vim25Api.VirtualDisk))
                    {
                        strStep = "57";
                        // Only flat version 2 and raw mapping backings are handled; any other
                        // backing makes the cast on the next line throw, and the catch reports
                        // RESTORE_NEW_VM_EX.
                        var flatBacking = dev.backing as Vim25Api.VirtualDiskFlatVer2BackingInfo;
                        var rawBacking = dev.backing as Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo;
                        // Disk mode comes from whichever backing type the disk has.
                        String diskMode = rawBacking != null ? rawBacking.diskMode : ((Vim25Api.VirtualDiskFlatVer2BackingInfo)dev.backing).diskMode;
                        strStep = "571";
                        // Independent disks are left out entirely and are not counted in
                        // hardDiskCount.
                        if (diskMode.Equals("independent_persistent") || diskMode.Equals("independent_nonpersistent"))
                        {
                            continue;
                        }

                        // Counted before the restore filter, so hardDiskCount is the disk's
                        // position among all non-independent disks; migrateDisks is indexed by
                        // that position.
                        hardDiskCount++;
                        strStep = "572";
                        // Disks not selected for restore are skipped after being counted; an empty
                        // or null lstDisks selects all of them.
                        if (!isRestoreDisk((Vim25Api.VirtualDisk)dev, lstDisks))
                        {
                            continue;
                        }

                        Vim25Api.VirtualDeviceConfigSpec diskSpec = null;
                        String fileName = "";
                        // Migration mode: the file name comes from the matching CvDisk's storage
                        // path, placed under vmDir on the target datastore.
                        if (migrateDisks != null)
                        {
                            strStep = "573";
                            // Fewer migrate entries than counted disks fails here with both counts
                            // and the source disk key in the message.
                            if (hardDiskCount >= migrateDisks.Count)
                                throw new Exception("Migration disk mismatch: index="+hardDiskCount+", sourceCount="+migrateDisks.Count+", backupDiskKey="+dev.key);
                            var disk = migrateDisks[hardDiskCount] as CvDisk;
                            // Example: datastore "ds1", vmDir "vm1" and storage path
                            // ".../disk.vmdk" give "[ds1] vm1/disk.vmdk" before GetOriDiskName.
                            fileName = getVolumeName(strDatastoreName) + " " + vmDir + "/" + disk.m_strStoragePath.Substring(disk.m_strStoragePath.LastIndexOf("/") + 1);
                            // InstantHelper.GetOriDiskName adjusts the built name before it is
                            // used.
                            fileName = InstantHelper.GetOriDiskName(fileName);
                        }
                        else
                        {
                            strStep = "574";
                            // With vmDir, the source disk's own file name is kept under the vmDir
                            // folder on the target datastore.
                            if (!string.IsNullOrEmpty(vmDir))
                            {
                                var f = ((Vim25Api.VirtualDeviceFileBackingInfo)dev.backing).fileName;
                                fileName = getVolumeName(strDatastoreName) + " " + vmDir + "/" + f.Substring(f.LastIndexOf("/") + 1);
                                fileName = InstantHelper.GetOriDiskName(fileName);
                            }
                            else
                            {
                                // Default naming under a folder named after the new VM: "[ds1]
                                // newvm/newvm.vmdk" for the first disk, "[ds1] newvm/newvm_1.vmdk"
                                // for the second.
                                fileName = getVolumeName(strDatastoreName) + " " + strNewVmName + "/" + strNewVmName;
                                if (diskIndex != 0)
                                {
                                    fileName += "_" + diskIndex;
                                }
                                fileName += ".vmdk";
                            }
                            strStep = "575";
                        }
                        strStep = "576";

                        // Starts from default IDE controller 200, then prefers the mapped new
                        // controller, then the IDE controller the source used.
                        int controllerKey = ideCtrl0.key;
                        if (ctrlMaps.ContainsKey(dev.controllerKey))
                        {
                            controllerKey = (int)ctrlMaps[dev.controllerKey];
                        }
                        else if (ideCtrl0 != null && ideCtrl0.key == dev.controllerKey)
                        {
                            controllerKey = ideCtrl0.key;
                        }
                        else if (ideCtrl1 != null && ideCtrl1.key == dev.controllerKey)
                        {
                            controllerKey = ideCtrl1.key;
                        }
                        strStep = "577";
                        // Capacity is copied in KB from the source disk.
                        long sizeInKB = ((Vim25Api.VirtualDisk)dev).capacityInKB;

                        // Unit numbers are tracked per new controller so two disks on one
                        // controller never get the same unit.
                        if (!disklunnumbermap.ContainsKey(controllerKey)) disklunnumbermap.Add(controllerKey, new List<int>());
                        int unitnum = dev.unitNumber;

                        // A taken unit, or unit 7, moves to the lowest free number from 0 to 31
                        // other than 7. Example: with 0 and 1 taken, a second disk asking for 0
                        // gets 2. If all 31 are taken the original number stays.
                        if (disklunnumbermap[controllerKey].Contains(unitnum) || unitnum == 7)
                        {
                            for (int i = 0; i < 32; i++)
                            {
                                if (i == 7) continue;
                                if (!disklunnumbermap[controllerKey].Contains(i))
                                {
                                    unitnum = i;
                                    break;
                                }
                            }
                        }
                        strStep = "578";
                        // Records the unit for later disks on this controller.
                        disklunnumbermap[controllerKey].Add(unitnum);

                        strStep = "579";
                        // addIndex false: the unit chosen above is used unchanged.
                        diskSpec = createVirtualDisk(fileName, controllerKey, unitnum, datastoreRef, null, sizeInKB, false);//toVmdk no this option

                        strStep = "5710";
                        // Provisioning is copied from a flat source backing; raw mapping disks
                        // keep the defaults from createVirtualDisk.
                        bool eager = flatBacking != null && flatBacking.eagerlyScrub;
                        bool thin = flatBacking != null && flatBacking.thinProvisioned;
                        // The new backing is always flat version 2, so the cast is valid.
                        if (flatBacking != null)
                        {
                            ((Vim25Api.VirtualDiskFlatVer2BackingInfo)diskSpec.device.backing).eagerlyScrub = flatBacking.eagerlyScrub;
                            ((Vim25Api.VirtualDiskFlatVer2BackingInfo)diskSpec.device.backing).eagerlyScrubSpecified = flatBacking.eagerlyScrubSpecified;
                            ((Vim25Api.VirtualDiskFlatVer2BackingInfo)diskSpec.device.backing).thinProvisioned = flatBacking.thinProvisioned;
                            ((Vim25Api.VirtualDiskFlatVer2BackingInfo)diskSpec.device.backing).thinProvisionedSpecified = flatBacking.thinProvisionedSpecified;
                        }

                        strStep = "5712";
                        // Restore record for the disk: new controller key, source controller key
                        // and a bus number chosen below.
                        var c = new CvDevice();
                        c.Key = controllerKey;
                        c.OriKey = dev.controllerKey;
                        c.BusNumber = dev.unitNumber;
                        // Finds the re-created controller whose source key equals this disk's
                        // parent.
                        var ctlDevice = chmap.Find(t => t.Item4 == dev.controllerKey);

                        // Disks on the same source controller share a bus number: the one stored
                        // with the first such disk is reused.
                        var dev2 = RestoreContext.Devices.Find(d => d.OriKey == dev.controllerKey);
                        if (dev2 != null)
                            c.BusNumber = dev2.BusNumber;
                        else
                        {
                            if (ctlDevice != null)
                                c.BusNumber = ((Vim25Api.VirtualController)ctlDevice.Item2).busNumber;  
                            else if (RestoreContext.Devices.Count > 0)
                               {
                                    // With no recorded controller, the lowest bus from 1 to 99
                                    // that no recorded device uses is taken; if nothing is
                                    // recorded yet, the bus stays the source unit number.
                                    for (int i = 1; i < 100; i++)
                                    {
                                        var cdevices = RestoreContext.Devices.Where(d => d.BusNumber == i).ToList();
                                        if (cdevices.Count == 0)
                                        {
                                            c.BusNumber = i;
                                            break;
                                        }
                                    }
                                }
                        }
                        strStep = "5713";
                        // strDatastoreName holds the resolved datastore name at this point, not
                        // the requested URL.
                        c.DataStore = strDatastoreName;
                        c.DiskSize = sizeInKB;
                        c.DiskName = fileName;
                        // thin without eager gives "thin"; eager without thin gives
                        // "eagerzeroedthick"; every other combination, raw mapping disks included,
                        // gives "zeroedthick".
                        c.DeviceType = !eager && thin ? "thin" : (eager && !thin) ? "eagerzeroedthick" : "zeroedthick";
                        c.DiskType = c.DeviceType;

                        // Controller type and unit number are only set when the disk's controller
                        // was re-created.
                        if (ctlDevice != null)
                        {
                            strStep = "5714";
                            c.ControllerType = ctlDevice.Item3;
                            var bOk = true;
                            // Unit number is the count of recorded devices whose CtrlPrefix equals
                            // the type plus bus, such as "scsi0", so disks on one bus are numbered
                            // 0, 1, 2 in order.
                            c.UnitNumber = RestoreContext.Devices.Where(d => d.CtrlPrefix == ctlDevice.Item3+c.BusNumber).Count();
                        }
                        // Devices are recorded in source order, which the bus and unit lookups
                        // above depend on.
                        RestoreContext.Devices.Add(c);

                        strStep = "5715";
                        deviceConfigSpecArr.Add(diskSpec);
                        // hashNewDisk maps the new file name to the source disk; Hashtable.Add
                        // throws if two disks produce the same file name.
                        hashNewDisk.Add(fileName, dev);
                        // Advanced only for disks actually added.
                        diskIndex++;
                    }
                    else if (dev.GetType() == typeof(Vim25Api.VirtualPCNet32))
                    {
                        strStep = "59";
                        Vim25Api.VirtualDeviceConfigSpec spec0 = new Vim25Api.VirtualDeviceConfigSpec();
                        // Without an accessible network the NIC is dropped and no network lines
                        // are recorded.
                        if (nName != null)
                        {
                            spec0.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                            spec0.operationSpecified = true;

                            Vim25Api.VirtualPCNet32 ctrller = new Vim25Api.VirtualPCNet32();
                            Vim25Api.VirtualEthernetCardNetworkBackingInfo deviceInfo = new Vim25Api.VirtualEthernetCardNetworkBackingInfo();
                            deviceInfo.deviceName = nName;
                            // A generated address is requested instead of copying the source MAC
                            // address.
                            ctrller.addressType = "generated";
                            ctrller.backing = deviceInfo;
                            if (busNumber == 200)
                            {
                                busNumber += 100;
                            }
                            ctrller.key = busNumber + nGet;
                            spec0.device = ctrller;
                            deviceConfigSpecArr.Add(spec0);

                            busNumber += 100;
                            nGet++;
                            Vim25Api.VirtualPCNet32 pCard = (Vim25Api.VirtualPCNet32)dev;
                            // Counts only NICs that were added, so ethernet numbers have no gaps.
                            ethernetCardNumber++;
                            AddNetworkConfig(pCard, ethernetCardNumber,deviceInfo, "pcnet32");
                        }
                    }
                    else if (dev.GetType() == typeof(Vim25Api.VirtualE1000))
                    {
                        strStep = "60";
                        Vim25Api.VirtualDeviceConfigSpec spec = new Vim25Api.VirtualDeviceConfigSpec();
                        // Same handling as the PCNet32 branch, with device type "e1000".
                        if (nName != null)
                        {
                            strStep = "601";
                            spec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                            spec.operationSpecified = true;

                            Vim25Api.VirtualE1000 ctrller = new Vim25Api.VirtualE1000();
                            Vim25Api.VirtualEthernetCardNetworkBackingInfo deviceInfo = new Vim25Api.VirtualEthernetCardNetworkBackingInfo();
                            deviceInfo.deviceName = nName;
                            ctrller.addressType = "generated";
                            ctrller.backing = deviceInfo;
                            if (busNumber == 200)
                            {
                                busNumber += 100;
                            }
                            ctrller.key = busNumber + nGet;
                            spec.device = ctrller;
                            deviceConfigSpecArr.Add(spec);

                            busNumber += 100;
                            nGet++;
                            ethernetCardNumber++;
                            Vim25Api.VirtualE1000 eCard = (Vim25Api.VirtualE1000)dev;
                            AddNetworkConfig(eCard, ethernetCardNumber, deviceInfo, "e1000");
                        }
                    }
                    else if (dev.GetType() == typeof(Vim25Api.VirtualE1000e))
                    {
                        strStep = "61";
                        Vim25Api.VirtualDeviceConfigSpec spec = new Vim25Api.VirtualDeviceConfigSpec();
                        if (nName != null)
                        {
                            strStep = "611";
                            spec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                            spec.operationSpecified = true;

                            Vim25Api.VirtualE1000e ctrller = new Vim25Api.VirtualE1000e();
                            Vim25Api.VirtualEthernetCardNetworkBackingInfo deviceInfo = new Vim25Api.VirtualEthernetCardNetworkBackingInfo();
                            deviceInfo.deviceName = nName;
                            ctrller.addressType = "generated";
                            ctrller.backing = deviceInfo;
                            if (busNumber == 200)
                            {
                                busNumber += 100;
                            }
                            ctrller.key = busNumber + nGet;
                            spec.device = ctrller;
                            deviceConfigSpecArr.Add(spec);

                            busNumber += 100;
                            nGet++;
                            ethernetCardNumber++;
                            Vim25Api.VirtualE1000e eCard = (Vim25Api.VirtualE1000e)dev;
                            AddNetworkConfig(eCard, ethernetCardNumber, deviceInfo, "e1000e");
                        }
                    }
                    else if (dev.GetType() == typeof(Vim25Api.VirtualVmxnet3))
                    {
                        strStep = "62";
                        Vim25Api.VirtualDeviceConfigSpec spec = new Vim25Api.VirtualDeviceConfigSpec();
                        if (nName != null)
                        {
                            spec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                            spec.operationSpecified = true;

                            Vim25Api.VirtualVmxnet3 ctrller = new Vim25Api.VirtualVmxnet3();
                            Vim25Api.VirtualEthernetCardNetworkBackingInfo deviceInfo = new Vim25Api.VirtualEthernetCardNetworkBackingInfo();
                            deviceInfo.deviceName = nName;
                            ctrller.addressType = "generated";
                            ctrller.backing = deviceInfo;
                            if (busNumber == 200)
                            {
                                busNumber += 100;
                            }
                            ctrller.key = busNumber + nGet;
                            spec.device = ctrller;
                            deviceConfigSpecArr.Add(spec);

                            busNumber += 100;
                            nGet++;
                            ethernetCardNumber++;
                            Vim25Api.VirtualVmxnet3 eCard = (Vim25Api.VirtualVmxnet3)dev;
                            AddNetworkConfig(eCard, ethernetCardNumber, deviceInfo, "vmxnet3");

                        }
                    }
                    // Stores the updated per-type count; branches that used continue never reach
                    // this.
                    strStep = "63";
                    if (typeList.Contains(dev.GetType()))
                    {
                        typeList[dev.GetType()] = nGet;
                    }
                    else
                    {
                        typeList.Add(dev.GetType(), nGet);
                    }
                    strStep = "64";
                }
                strStep = "65";
                // The device list is complete; everything below copies VM-level settings from the
                // source config.
                vmConfigSpec.deviceChange = deviceConfigSpecArr.ToArray();
                //
                // Finish off VirtualMachineConfigSpec by setting the
                // machine version, name, annotation, amount of memory, # of
                // cpus, and Guest OS/Type Identifier
                //



                vmConfigSpec.firmware = vmcfgInfo.firmware;
                // The spec's name is the new VM name here; CreateNewVirtualMachine overwrites it
                // with vmDir when one is given.
                vmConfigSpec.name = strNewVmName;
                // The annotation is a fixed text, not the source VM's annotation.
                vmConfigSpec.annotation = "VirtualMachine Annotation";
                // Memory and CPU come from the source hardware; CreateNewVirtualMachine may
                // override them afterwards.
                vmConfigSpec.memoryMB = vmcfgInfo.hardware.memoryMB;
                vmConfigSpec.memoryMBSpecified = true;
                vmConfigSpec.numCPUs = vmcfgInfo.hardware.numCPU;
                vmConfigSpec.numCPUsSpecified = true;
                vmConfigSpec.guestId = vmcfgInfo.guestId;
                // The source bootOptions object itself is reused, so the secure boot retry edits
                // this object.
                vmConfigSpec.bootOptions = vmcfgInfo.bootOptions;
                strStep = "66";
                // Records the firmware as a vmx-style line alongside the network lines.
                RestoreContext.Networks.Add("firmware = \"" + vmcfgInfo.firmware + "\"");
                strStep = "67";

                return vmConfigSpec;
            }
            catch (Exception ex)
            {
                // A code already set by a helper or a datastore check is kept and the exception
                // rethrown; otherwise RESTORE_NEW_VM_EX is recorded with the trace code.
                if (m_ErrorInfo.GetErrorCode() != 0)
                    throw ex;
                else
                {
                    m_ErrorInfo.SetErrorInfo((int)EnumError.RESTORE_NEW_VM_EX, 0, "traceCode:" + strStep + ";CreateVmConfigSpec Ex:" + ex.Message);
                    throw new Exception(m_ErrorInfo.m_strErrorInfo);
                }
            }
        }

        /// <summary>
        /// Adds six vmx-style lines for one NIC to RestoreContext.Networks. Example: unit 0,
        /// "vmxnet3", network "VM Network" gives ethernet0.virtualDev = "vmxnet3",
        /// ethernet0.networkName = "VM Network", and so on.
        /// </summary>
        private void AddNetworkConfig(Vim25Api.VirtualEthernetCard de, int unitNumber,  Vim25Api.VirtualEthernetCardNetworkBackingInfo nicBacking, string devType)
        {
            RestoreContext.Networks.Add(string.Format("ethernet{0}.virtualDev = \"{1}\"", unitNumber, devType));
            RestoreContext.Networks.Add(string.Format("ethernet{0}.networkName = \"{1}\"", unitNumber, nicBacking.deviceName));
            RestoreContext.Networks.Add(string.Format("ethernet{0}.addressType = \"{1}\"", unitNumber, de != null ? de.addressType : "generated"));
            RestoreContext.Networks.Add(string.Format("ethernet{0}.present = \"TRUE\"", unitNumber));
            // The generated address line carries the source card's MAC address.
            RestoreContext.Networks.Add(string.Format("ethernet{0}.generatedAddress = \"{1}\"", unitNumber, de.macAddress));
            RestoreContext.Networks.Add(string.Format("ethernet{0}.generatedAddressOffset = \"TRUE\"", unitNumber));
        }

        /// <summary>
        /// Lists the config option descriptors from this host's environment browser; a null
        /// response or list gives an empty array.
        /// </summary>
        internal Vim25Api.VirtualMachineConfigOptionDescriptor[] QueryRestoreConfigOptionDescriptors()
        {
            var browser = GetRestoreEnvironmentBrowser();
            var response = m_svrUtil.GetSrvConnection().Service.QueryConfigOptionDescriptor(
                new Vim25Api.QueryConfigOptionDescriptorRequest { _this = browser });
            return response == null || response.returnval == null
                ? new Vim25Api.VirtualMachineConfigOptionDescriptor[0]
                : response.returnval;
        }

        /// <summary>
        /// Same as the overload below, with the partial VM discovery result discarded.
        /// </summary>
        internal int CreatePlannedVirtualMachine(
            Vim25Api.VirtualMachineConfigSpec configSpec,
            RestoreV3LogContext logContext,
            PaidSdkVmCreatedCallback vmCreated,
            ref CVirtualMachine vm)
        {
            PaidSdkPartialVmSelectionResult discovery;
            return CreatePlannedVirtualMachine(configSpec, logContext, vmCreated, ref vm, out discovery);
        }

        /// <summary>
        /// Creates a VM from a ready spec and returns 0 or an EnumError code. Progress flags decide
        /// the logged failure phase. After a failed submission the host is searched for a partly
        /// created VM so the caller can register it for cleanup through vmCreated. The created VM
        /// is added to m_lstVMachine and returned through vm.
        /// </summary>
        internal int CreatePlannedVirtualMachine(
            Vim25Api.VirtualMachineConfigSpec configSpec,
            RestoreV3LogContext logContext,
            PaidSdkVmCreatedCallback vmCreated,
            ref CVirtualMachine vm,
            out PaidSdkPartialVmSelectionResult partialDiscovery)
        {
            // NotFound is the default result when no search is needed.
            partialDiscovery = new PaidSdkPartialVmSelectionResult(PaidSdkPartialVmDiscoveryState.NotFound, null, string.Empty);
            int nErrorCode = (int)EnumError.ErrorSuccess;
            Vim25Api.ManagedObjectReference taskmor = null;
            RestoreV3EventContext eventContext = null;
            // taskSubmitted: the create call was attempted. taskObserved: a task reference came
            // back. evidenceEstablished: the task reported success. They decide the phase recorded
            // on failure.
            var taskSubmitted = false;
            var taskObserved = false;
            var evidenceEstablished = false;
            // Replaced by the fault or exception type from the task wait when one is known.
            string failureClass = "UnknownTaskFault";
            string taskDiagnostic = string.Empty;
            // Identities are logged as "type:value", or "*" when unresolved.
            var targetIdentity = GetRestoreTargetIdentity();
            string datacenterIdentity = "*";
            string computeResourceIdentity = "*";
            try
            {
                if (configSpec == null) throw new ArgumentNullException("configSpec");
                // Parent chain walk to the datacenter; failure gives
                // RESTORE_CREATE_NEW_VM_DATACENTER_ERROR.
                var datacenter = VsphereDsPlacementResolver.ResolveOwningDatacenter(
                    m_host,
                    current => m_svrUtil.GetDynamicProperty(current, "parent") as Vim25Api.ManagedObjectReference);
                // Recorded before the null check so the failure log can include it.
                datacenterIdentity = datacenter == null ? "*" : (datacenter.type ?? string.Empty) + ":" + (datacenter.Value ?? string.Empty);
                if (datacenter == null)
                {
                    nErrorCode = (int)EnumError.RESTORE_CREATE_NEW_VM_DATACENTER_ERROR;
                    throw new InvalidOperationException("target datacenter is unavailable");
                }
                // The host folder is where the compute resource search starts when the host's
                // parent is not a compute resource.
                var hostFolder = m_svrUtil.GetMoRefProp(datacenter, "hostFolder");
                if (hostFolder == null)
                {
                    nErrorCode = (int)EnumError.RESTORE_CREATE_VM_FOLDER_ERROR;
                    throw new InvalidOperationException("target host folder is unavailable");
                }
                // Same compute resource rule as CreateNewVirtualMachine; here candidates come
                // straight from the datacenter's host folder.
                var hostParent = m_svrUtil.GetMoRefProp(m_host, "parent");
                var computeResource = SelectRestoreComputeResource(
                    m_host,
                    hostParent,
                    () => m_svrUtil.GetDecendentMoRefs(hostFolder, "ComputeResource", null).Cast<Vim25Api.ManagedObjectReference>(),
                    candidate => m_svrUtil.GetDynamicProperty(candidate, "host") as Vim25Api.ManagedObjectReference[]);
                if (computeResource == null)
                {
                    nErrorCode = (int)EnumError.RESTORE_CREATE_NEW_VM_COMPUTE_RESOURCE_ERROR;
                    throw new InvalidOperationException("target compute resource is unavailable");
                }
                // Kept for the success and failure logs.
                computeResourceIdentity = (computeResource.type ?? string.Empty) + ":" + (computeResource.Value ?? string.Empty);
                var resourcePool = m_svrUtil.GetMoRefProp(computeResource, "resourcePool");
                if (resourcePool == null)
                {
                    nErrorCode = (int)EnumError.RESTORE_CREATE_NEW_VM_RESOURCE_POOL_ERROR;
                    throw new InvalidOperationException("target resource pool is unavailable");
                }
                var vmFolder = m_svrUtil.GetMoRefProp(datacenter, "vmFolder");
                if (vmFolder == null)
                {
                    nErrorCode = (int)EnumError.RESTORE_CREATE_NEW_VM_VM_FOLDER_ERROR;
                    throw new InvalidOperationException("target VM folder is unavailable");
                }
                // Event context carrying the task id, if any, passed to every vmCreated call.
                eventContext = new RestoreV3EventContext(
                    logContext == null ? (int?)null : logContext.TaskId,
                    "create-vm-task");
                // Set before the call, so a throw from CreateVM_Task still leads to the partial VM
                // search.
                taskSubmitted = true;
                taskmor = m_svrUtil.GetSrvConnection()._service.CreateVM_Task(vmFolder, configSpec, resourcePool, m_host);
                // A null task reference counts as a submit failure; taskObserved stays false.
                if (taskmor == null) throw new InvalidOperationException("CreateVM task identity is unavailable");
                // From here on a failure is reported as happening during the wait.
                taskObserved = true;
                var waited = m_svrUtil.WaitForTaskResult(taskmor, VsphereTaskWaitOptions.ForCreateVm());
                // A missing or unsuccessful wait result logs its own record and throws with the
                // task diagnostic.
                if (waited == null || !waited.Success)
                {
                    nErrorCode = (int)EnumError.ErrorRestoreCreateNewVm;
                    // The diagnostic text replaces the exception message in the failure log.
                    taskDiagnostic = waited == null ? "vSphere task observation returned no result." : waited.ToDiagnosticText();
                    // failureClass takes the fault type, then the exception type, then stays
                    // "UnknownTaskFault"; "MissingTaskWaitResult" when there is no result at all.
                    failureClass = waited == null ? "MissingTaskWaitResult" : !string.IsNullOrWhiteSpace(waited.FaultType) ? waited.FaultType : !string.IsNullOrWhiteSpace(waited.ExceptionType) ? waited.ExceptionType : failureClass;
                    CLog.WriteLine(V3StructuredLog.Restore.Completed("vm-create-or-register", "failed",
                        nErrorCode,
                        null,
                        "VimPortType.CreateVM_Task",
                        fields: new[]
                        {
                            V3LogField.Value("failurePhase", "task-wait"),
                            V3LogField.Value("sdkTask", taskmor.Value),
                            V3LogField.Value("sdkState", waited == null ? "missing-result" : waited.State)
                        },
                        message: taskDiagnostic).ToString());
                    throw new InvalidOperationException("CreateVM task failed: " + taskDiagnostic);
                }
                CLog.WriteLine(V3StructuredLog.Restore.Completed("vm-create-or-register", "success",
                    0,
                    null,
                    "VimPortType.CreateVM_Task",
                    fields: new[]
                    {
                        V3LogField.Value("sdkTask", taskmor.Value),
                        V3LogField.Value("sdkState", waited.State),
                        V3LogField.Value("targetHostMor", targetIdentity),
                        V3LogField.Value("datacenterMor", datacenterIdentity),
                        V3LogField.Value("computeResourceMor", computeResourceIdentity)
                    }).ToString());
                // After this, failures are reported as "post-task" and no SDK failure phase is
                // recorded.
                evidenceEstablished = true;
                Vim25Api.ManagedObjectReference createdVm = null;
                Vim25Api.TaskInfo taskInfo = null;
                // Each level of the task info read is checked, so an empty read gives a null VM
                // reference instead of an exception.
                var taskProperties = m_svrUtil.GetObjectProperties(null, taskmor, new string[] { "info" });
                var taskPropertySet = taskProperties == null || taskProperties.Length == 0 || taskProperties[0].propSet == null || taskProperties[0].propSet.Length == 0
                    ? null
                    : taskProperties[0].propSet[0];
                taskInfo = taskPropertySet == null ? null : taskPropertySet.val as Vim25Api.TaskInfo;
                // A task result that is not a moref also counts as missing.
                createdVm = taskInfo == null ? null : taskInfo.result as Vim25Api.ManagedObjectReference;
                if (createdVm == null)
                {
                    nErrorCode = (int)EnumError.ErrorRestoreCreateNewVm;
                    throw new InvalidOperationException("CreateVM task returned no virtual machine identity");
                }
                // The callback gets the new VM before its wrapper is initialized.
                if (vmCreated != null) vmCreated(createdVm, eventContext);
                var created = new CVirtualMachine(createdVm, m_svrUtil, m_host);
                created.Initilize();
                m_lstVMachine.Add(created);
                vm = created;
                // The Initilize result is not checked; success is returned once the task produced
                // a VM reference.
                return (int)EnumError.ErrorSuccess;
            }
            catch (Exception ex)
            {
                // Failures without a specific code become ErrorRestoreCreateNewVm.
                if (nErrorCode == (int)EnumError.ErrorSuccess) nErrorCode = (int)EnumError.ErrorRestoreCreateNewVm;
                m_ErrorInfo.SetErrorInfo(nErrorCode, 0, ex.Message);
                // Prefers the task diagnostic over the exception message when one was captured.
                string sanitized = string.IsNullOrWhiteSpace(taskDiagnostic) ? ex.Message : taskDiagnostic;
                // The search runs only if a create call was attempted, because only then can a
                // partial VM exist.
                if (taskSubmitted)
                {
                    // Searches the host's VMs for one matching this spec and run.
                    partialDiscovery = DiscoverPartialPlannedVirtualMachine(configSpec);
                    if (partialDiscovery.State == PaidSdkPartialVmDiscoveryState.Matched)
                    {
                        try
                        {
                            // A matched partial VM is passed to vmCreated; if that throws, the
                            // result is downgraded to Unknown with the reason.
                            if (vmCreated != null) vmCreated(partialDiscovery.VmMor, eventContext);
                        }
                        catch (Exception cleanupException)
                        {
                            partialDiscovery = new PaidSdkPartialVmSelectionResult(PaidSdkPartialVmDiscoveryState.Unknown, null, "Partial VM was found but cleanup registration failed: " + cleanupException.Message);
                            sanitized = sanitized + "; partial VM cleanup registration failed: " + cleanupException.Message;
                        }
                    }
                    else if (partialDiscovery.State == PaidSdkPartialVmDiscoveryState.Unknown)
                    {
                        // An uncertain search is appended to the failure text.
                        sanitized = sanitized + "; partial VM discovery is uncertain: " + partialDiscovery.Diagnostic;
                    }
                    // Logs the search outcome whenever a search ran.
                    LogPartialVmDiscovery(logContext, configSpec, partialDiscovery);
                }
                // failurePhase names the SDK call only when the task was attempted but never
                // reported success.
                string failurePhase = taskSubmitted && !evidenceEstablished ? "VimPortType.CreateVM_Task"
                    : null;
                // Labels: nothing attempted gives "task-submit"; a call with no task reference
                // also gives "task-submit"; a failed wait gives "task-wait"; a failure after
                // success gives "post-task".
                string operation = evidenceEstablished ? "post-task"
                    : !taskSubmitted ? "task-submit"
                    : taskObserved ? "task-wait"
                    : "task-submit";
                // Records the failure step, with masked arguments and the resolved identities
                // appended to the message.
                CFunLog.SetFailureStep(V3StructuredLog.Restore.Completed("vm-create-or-register", "failed",
                    nErrorCode,
                    null,
                    failurePhase,
                    fields: new[] { V3LogField.Value("failurePhase", operation), V3LogField.Value("sdkTask", taskmor == null ? "*" : taskmor.Value) },
                    message: sanitized + "; targetHostMor=" + targetIdentity + ", datacenterMor=" + datacenterIdentity + ", computeResourceMor=" + computeResourceIdentity));
                // SDK-level failures are recorded separately, with failureClass falling back to
                // the exception type name.
                if (failurePhase != null)
                {
                    CFunLog.RecordFailure(failurePhase, nErrorCode, sanitized,
                        failureClass == "UnknownTaskFault" ? ex.GetType().Name : failureClass,
                        taskObserved ? CFunLog.Args(CFunLog.Mask) : CFunLog.Args(CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, CFunLog.Mask));
                }
                // Records the returned code with all four arguments masked.
                CFunLog.RecordReturn("CreatePlannedVirtualMachine", nErrorCode, CFunLog.Args(CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, CFunLog.Mask));
                return nErrorCode;
            }
        }

        /// <summary>
        /// Looks for a VM that a failed create may have left on the host. The spec's annotation
        /// must parse as a restore origin; each host VM's name, vmx path and annotation are
        /// compared by PaidSdkPartialVmSelector against the spec's name, vmx path and run id. Any
        /// exception gives Unknown.
        /// </summary>
        private PaidSdkPartialVmSelectionResult DiscoverPartialPlannedVirtualMachine(Vim25Api.VirtualMachineConfigSpec configSpec)
        {
            try
            {
                PaidSdkRestoreOrigin expectedOrigin;
                string expectedVmxPath;
                // Without parseable origin data, or without file info in the spec, the search
                // cannot tell candidates apart and reports Unknown.
                if (configSpec == null || configSpec.files == null ||
                    !PaidSdkRestoreOriginCodec.TryParse(configSpec.annotation, out expectedOrigin, out expectedVmxPath))
                {
                    return new PaidSdkPartialVmSelectionResult(PaidSdkPartialVmDiscoveryState.Unknown, null,
                        "current restore origin or target VMX path is unavailable");
                }
                // A missing VM list is Unknown, not NotFound, because absence cannot be confirmed.
                var hostVms = m_svrUtil.GetDynamicProperty(m_host, "vm") as Vim25Api.ManagedObjectReference[];
                if (hostVms == null)
                {
                    return new PaidSdkPartialVmSelectionResult(PaidSdkPartialVmDiscoveryState.Unknown, null,
                        "target host VM inventory is unavailable");
                }
                // Every VM on the host becomes a candidate, with "" for a missing vmx path or
                // annotation.
                var candidates = new List<PaidSdkPartialVmCandidate>();
                // Two property reads per VM, so the cost grows with the host's VM count.
                foreach (var candidateMor in hostVms)
                {
                    var name = m_svrUtil.GetDynamicProperty(candidateMor, "name") as string;
                    var config = m_svrUtil.GetDynamicProperty(candidateMor, "config") as Vim25Api.VirtualMachineConfigInfo;
                    candidates.Add(new PaidSdkPartialVmCandidate(
                        candidateMor,
                        name,
                        config == null || config.files == null ? string.Empty : config.files.vmPathName,
                        config == null ? string.Empty : config.annotation));
                }
                // Matching uses the run id from the parsed origin.
                return PaidSdkPartialVmSelector.Select(candidates, configSpec.name, configSpec.files.vmPathName, expectedOrigin.RunId);
            }
            catch (Exception ex)
            {
                // The exception type and message become the diagnostic.
                return new PaidSdkPartialVmSelectionResult(PaidSdkPartialVmDiscoveryState.Unknown, null,
                    ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Writes one structured log record of a partial VM search, with run identity fields when
        /// the log context has them; a null discovery writes nothing.
        /// </summary>
        private static void LogPartialVmDiscovery(RestoreV3LogContext logContext,
            Vim25Api.VirtualMachineConfigSpec configSpec, PaidSdkPartialVmSelectionResult discovery)
        {
            // Nothing to log without a result.
            if (discovery == null) return;
            var fields = new List<V3LogField>();
            if (logContext != null && logContext.TaskId.HasValue)
                fields.Add(V3LogField.Value("task", logContext.TaskId.Value));
            // Identity fields come from a snapshot of the run identity, when present.
            var identity = logContext == null || logContext.RunIdentity == null
                ? null
                : logContext.RunIdentity.Snapshot();
            if (identity != null)
            {
                fields.Add(V3LogField.Value("schemaVersion", identity.SchemaVersion));
                fields.Add(V3LogField.Value("runId", identity.RunId));
                fields.Add(V3LogField.Value("caseId", identity.CaseId));
                fields.Add(V3LogField.Value("buildId", identity.BuildId));
                fields.Add(V3LogField.Value("componentSetId", identity.ComponentSetId));
                fields.Add(V3LogField.Value("sourceFingerprint", identity.SourceFingerprint));
                fields.Add(V3LogField.Value("environmentFingerprint", identity.EnvironmentFingerprint));
                fields.Add(V3LogField.Value("planFingerprint", identity.PlanFingerprint));
            }
            PaidSdkRestoreOrigin targetOrigin;
            string ignoredVmxPath;
            // The target fingerprint is added only when the annotation parses.
            if (configSpec != null && PaidSdkRestoreOriginCodec.TryParse(configSpec.annotation, out targetOrigin, out ignoredVmxPath))
            {
                fields.Add(V3LogField.Value("targetFingerprint", targetOrigin.TargetFingerprint));
            }
            fields.Add(V3LogField.Value("discoveryState", discovery.State.ToString()));
            fields.Add(V3LogField.Value("activity", "partial-vm-discovery"));
            fields.Add(V3LogField.Value("vmIdentity", discovery.VmMor == null ? "*" : discovery.VmMor.Value));
            // Matched logs as success, NotFound as skipped, Unknown as failed; only Unknown
            // carries the error code.
            var observationStatus = discovery.State == PaidSdkPartialVmDiscoveryState.Matched ? "success"
                : discovery.State == PaidSdkPartialVmDiscoveryState.NotFound ? "skipped" : "failed";
            CLog.WriteLine(V3StructuredLog.Restore.Completed("partial-vm-discovery", observationStatus,
                discovery.State == PaidSdkPartialVmDiscoveryState.Unknown ? (int)EnumError.ErrorRestoreCreateNewVm : (int)EnumError.ErrorSuccess,
                "restore-execution",
                null,
                fields: fields,
                message: discovery.Diagnostic).ToString());
        }

        /// <summary>
        /// Queries the config option for a hardware version through this host's environment
        /// browser.
        /// </summary>
        internal Vim25Api.VirtualMachineConfigOption QueryRestoreConfigOption(string version)
        {
            var browser = GetRestoreEnvironmentBrowser();
            // The host argument depends on SelectRestoreConfigOptionHost below.
            return m_svrUtil.GetSrvConnection().Service.QueryConfigOption(browser, version, SelectRestoreConfigOptionHost(m_bIsInVCenter, m_host));
        }

        /// <summary>
        /// Returns the host only in vCenter mode; against a standalone host the query gets null.
        /// </summary>
        internal static Vim25Api.ManagedObjectReference SelectRestoreConfigOptionHost(
            bool isInVCenter,
            Vim25Api.ManagedObjectReference host)
        {
            return isInVCenter ? host : null;
        }

        /// <summary>
        /// "type:value" of the host, for example "HostSystem:host-10"; "" when there is no host.
        /// </summary>
        internal string GetRestoreTargetIdentity()
        {
            return m_host == null ? string.Empty : (m_host.type ?? string.Empty) + ":" + (m_host.Value ?? string.Empty);
        }

        /// <summary>
        /// Config target query on this host's environment browser.
        /// </summary>
        internal Vim25Api.ConfigTarget QueryRestoreConfigTarget()
        {
            return m_svrUtil.GetSrvConnection().Service.QueryConfigTarget(GetRestoreEnvironmentBrowser(), m_host);
        }

        /// <summary>
        /// Host capability read live; null if the value is not a HostCapability.
        /// </summary>
        internal Vim25Api.HostCapability QueryRestoreHostCapability()
        {
            return m_svrUtil.GetDynamicProperty(m_host, "capability") as Vim25Api.HostCapability;
        }

        /// <summary>
        /// Resolves the environment browser of the compute resource that contains this host; throws
        /// InvalidOperationException when the host, compute resource or browser is missing.
        /// </summary>
        private Vim25Api.ManagedObjectReference GetRestoreEnvironmentBrowser()
        {
            if (m_host == null) throw new InvalidOperationException("target host is unavailable");
            // The direct parent is checked first; EnumerateRestoreComputeResources is used only
            // when it is not a compute resource.
            var hostParent = m_svrUtil.GetMoRefProp(m_host, "parent");
            var computeResource = SelectRestoreComputeResource(
                m_host,
                hostParent,
                () => EnumerateRestoreComputeResources(),
                candidate => m_svrUtil.GetDynamicProperty(candidate, "host") as Vim25Api.ManagedObjectReference[]);
            // Each missing link has its own message.
            if (computeResource == null) throw new InvalidOperationException("target compute resource is unavailable");
            var browser = m_svrUtil.GetMoRefProp(computeResource, "environmentBrowser");
            if (browser == null) throw new InvalidOperationException("target environment browser is unavailable");
            return browser;
        }

        /// <summary>
        /// Lists compute resources under the datacenter's host folder; empty when there is no host
        /// or no host folder.
        /// </summary>
        private IEnumerable<Vim25Api.ManagedObjectReference> EnumerateRestoreComputeResources()
        {
            if (m_host == null) return Enumerable.Empty<Vim25Api.ManagedObjectReference>();
            // The datacenter is resolved through the parent chain.
            var datacenter = VsphereDsPlacementResolver.ResolveOwningDatacenter(
                m_host,
                current => m_svrUtil.GetMoRefProp(current, "parent"));
            var hostFolder = m_svrUtil.GetMoRefProp(datacenter, "hostFolder");
            if (hostFolder == null) return Enumerable.Empty<Vim25Api.ManagedObjectReference>();
            // Descendants of type "ComputeResource" under the host folder.
            return m_svrUtil.GetDecendentMoRefs(hostFolder, "ComputeResource", null)
                .Cast<Vim25Api.ManagedObjectReference>();
        }

        /// <summary>
        /// Picks the compute resource for targetHost. The direct parent is used when its type is
        /// ComputeResource or ClusterComputeResource. Otherwise the fallback list is scanned in
        /// order for the first compute resource whose host list contains targetHost, compared by
        /// type and Value. Returns null when nothing matches or an input is missing.
        /// </summary>
        internal static Vim25Api.ManagedObjectReference SelectRestoreComputeResource(
            Vim25Api.ManagedObjectReference targetHost,
            Vim25Api.ManagedObjectReference hostParent,
            Func<IEnumerable<Vim25Api.ManagedObjectReference>> fallbackReader,
            Func<Vim25Api.ManagedObjectReference, Vim25Api.ManagedObjectReference[]> hostReader)
        {
            // This check comes first, so the fallback reader is not called in the common case.
            if (IsComputeResource(hostParent)) return hostParent;
            // Without a host or either reader the scan cannot run.
            if (targetHost == null || fallbackReader == null || hostReader == null) return null;
            // A null sequence from the reader counts as empty.
            foreach (var candidate in fallbackReader() ?? Enumerable.Empty<Vim25Api.ManagedObjectReference>())
            {
                if (!IsComputeResource(candidate)) continue;
                var hosts = hostReader(candidate);
                // Candidates with no host list are skipped.
                if (hosts != null && hosts.Any(host => SameMor(host, targetHost)))
                    return candidate;
            }
            return null;
        }

        /// <summary>
        /// Ordinal type check for the two compute resource types.
        /// </summary>
        private static bool IsComputeResource(Vim25Api.ManagedObjectReference candidate)
        {
            return candidate != null && (string.Equals(candidate.type, "ComputeResource", StringComparison.Ordinal) ||
                string.Equals(candidate.type, "ClusterComputeResource", StringComparison.Ordinal));
        }

        /// <summary>
        /// Equal only when both are non-null and type and Value match exactly.
        /// </summary>
        private static bool SameMor(Vim25Api.ManagedObjectReference left, Vim25Api.ManagedObjectReference right)
        {
            return left != null && right != null &&
                string.Equals(left.type, right.type, StringComparison.Ordinal) &&
                string.Equals(left.Value, right.Value, StringComparison.Ordinal);
        }

        /// <summary>
        /// Gets the config target from the compute resource's environment browser; a null result
        /// sets RESTORE_CONFIG_TAGET_ERROR before throwing, so CreateVmConfigSpec keeps that code.
        /// </summary>
        public Vim25Api.ConfigTarget getConfigTargetForHost(Vim25Api.ManagedObjectReference computeResMor, Vim25Api.ManagedObjectReference hostMor)
        {
            Vim25Api.ManagedObjectReference envBrowser =
                  m_svrUtil.GetMoRefProp(computeResMor, "environmentBrowser");
            // The query is limited to this host.
            Vim25Api.ConfigTarget configTarget = m_svrUtil.GetSrvConnection().Service.QueryConfigTarget(envBrowser, hostMor);
            if (configTarget == null)
            {
                m_ErrorInfo.SetErrorInfo((int)EnumError.RESTORE_CONFIG_TAGET_ERROR, 0, "");
                throw new Exception("No ConfigTarget found in ComputeResource");
            }
            return configTarget;

        }

        /// <summary>
        /// Returns the default devices of the host's default config option; RESTORE_HW_INFO_ERROR
        /// or RESTORE_DATASTORE_ERROR is set before each throw so callers keep that code.
        /// </summary>
        public Vim25Api.VirtualDevice[] getDefaultDevices(Vim25Api.ManagedObjectReference computeResMor, Vim25Api.ManagedObjectReference hostMor) //throws
        {
            Vim25Api.ManagedObjectReference envBrowser = m_svrUtil.GetMoRefProp(computeResMor, "environmentBrowser");
            // A null version asks for the default hardware version.
            Vim25Api.VirtualMachineConfigOption cfgOpt = m_svrUtil.GetSrvConnection().Service.QueryConfigOption(envBrowser, null, hostMor);
            Vim25Api.VirtualDevice[] defaultDevices = null;
            if (cfgOpt == null)
            {
                m_ErrorInfo.SetErrorInfo((int)EnumError.RESTORE_HW_INFO_ERROR, 0, "");
                throw new Exception("No VirtualHardwareInfo found in ComputeResource");
            }
            // A missing default device list is reported with RESTORE_DATASTORE_ERROR.
            defaultDevices = cfgOpt.defaultDevice;
            if (defaultDevices == null)
            {
                m_ErrorInfo.SetErrorInfo((int)EnumError.RESTORE_DATASTORE_ERROR, 0, "");
                throw new Exception("No Datastore found in ComputeResource");
            }
            return defaultDevices;

        }

        /// <summary>
        /// Wraps a datastore name in brackets, for example "ds1" becomes "[ds1]"; null or empty
        /// gives "[Local]".
        /// </summary>
        private string getVolumeName(String volName)  //volName = datastorename 
        {
            String volumeName = null;
            if (volName != null && volName.Length > 0)
            {
                volumeName = "[" + volName + "]";
            }
            else
            {
                volumeName = "[Local]";
            }
            return volumeName;
        }

        /// <summary>
        /// Returns the IP of the first vmkernel NIC on the "Management Network" port group that has
        /// an address, or "" when there is none.
        /// </summary>
        public static string GetHostIp(Vim25Api.HostConfigInfo config)
        {
            string hostIp = "";
            Vim25Api.HostVirtualNic vnic = null;
            if (config.network == null)
            {
                return "";
            }
            else if (config.network.vnic == null || config.network.vnic.Length == 0)
            {
                return "";
            }
            // NICs with no spec, IP block or address are skipped.
            for (int i = 0; i < config.network.vnic.Length; i++)
            {
                vnic = config.network.vnic[i];
                if (vnic == null)
                    continue;
                // Exact, case-sensitive port group name.
                if ("Management Network" != vnic.portgroup)
                    continue;
                if (vnic.spec == null)
                    continue;
                if (vnic.spec.ip == null)
                    continue;
                if (vnic.spec.ip.ipAddress == null)
                    continue;
                else
                {
                    hostIp = vnic.spec.ip.ipAddress;
                    break;
                }
            }
            return hostIp;
        }

        /// <summary>
        /// Returns the hardware system uuid, or "" when hardware or systemInfo is null; a null uuid
        /// comes back as null.
        /// </summary>
        public static string GetHostUuid(Vim25Api.HostHardwareInfo hardware)
        {
            string uuid = "";
            if (hardware != null && hardware.systemInfo != null)
            {
                uuid = hardware.systemInfo.uuid;
            }
            return uuid;
        }

        /// <summary>
        /// Builds an add spec for a new flat, persistent disk file. With addIndex, unit numbers 7
        /// and above move up by one, so 7 becomes 8 and unit 7 is never used. Without it, diskIndex
        /// is used as given.
        /// </summary>
        public Vim25Api.VirtualDeviceConfigSpec createVirtualDisk(
            String volName, int diskCtlrKey,
            int diskIndex, Vim25Api.ManagedObjectReference datastoreRef,
            Vim25Api.ManagedObjectReference datecenterRef, long diskSizeMB, bool addIndex = true)
        {
            Vim25Api.VirtualDeviceConfigSpec diskSpec = new Vim25Api.VirtualDeviceConfigSpec();
            // fileOperation create makes vSphere create the vmdk file along with the device.
            diskSpec.fileOperation = Vim25Api.VirtualDeviceConfigSpecFileOperation.create;
            diskSpec.fileOperationSpecified = true;
            diskSpec.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
            diskSpec.operationSpecified = true;
            //
            // Create a new disk - file based - for the vm
            //
            Vim25Api.VirtualDisk virtualDisk = new Vim25Api.VirtualDisk();
            Vim25Api.VirtualDiskFlatVer2BackingInfo diskfileBacking = new Vim25Api.VirtualDiskFlatVer2BackingInfo();
            diskfileBacking.fileName = volName;
            diskfileBacking.diskMode = "persistent";

            // Key 0 leaves key assignment to vSphere.
            virtualDisk.key = 0;
            virtualDisk.controllerKey = diskCtlrKey;
            // Example: indexes 6, 7 and 8 become units 6, 8 and 9.
            if (addIndex)
                virtualDisk.unitNumber = diskIndex < 7 ? diskIndex : diskIndex + 1;
            else
                virtualDisk.unitNumber = diskIndex;//toVmdk
            virtualDisk.backing = diskfileBacking;
            // The value goes unchanged into capacityInKB; CreateVmConfigSpec passes the source
            // disk's capacityInKB.
            virtualDisk.capacityInKB = diskSizeMB;
            virtualDisk.controllerKeySpecified = true;
            virtualDisk.unitNumberSpecified = true;

            diskSpec.device = virtualDisk;
            return diskSpec;
        }

        /// <summary>
        /// True when lstDisks is null or empty, or when it lists this disk's backing uuid; raw
        /// mapping and flat backings both supply a uuid.
        /// </summary>
        private bool isRestoreDisk(Vim25Api.VirtualDisk disk, List<RESTORE_DISK> lstDisks)
        {
            bool result = false;
            var rawBack = disk.backing as Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo;
            // An empty selection restores every disk.
            if (lstDisks == null || lstDisks.Count == 0)
            {
                return true;
            }
            // Exact, case-sensitive uuid comparison.
            string diskUuid = rawBack != null ? rawBack.uuid : ((Vim25Api.VirtualDiskFlatVer2BackingInfo)disk.backing).uuid;
            for (int i = 0; i < lstDisks.Count; i++)
            {
                if (diskUuid == lstDisks[i].strUUid)
                {
                    result = true;
                    break;
                }
            }
            return result;
        }
        private bool UpdateStoreSystem()
        {
            //StorageResourceManager
            bool bRet = true;
            try
            {
                var resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "configManager" });
                Vim25Api.ObjectContent resvm = resVmObjs[0];
                if (resvm == null || resvm.propSet.Length == 0)
                {
                    throw new Exception("Get Exsi configManager Faild!");
                }
                Vim25Api.DynamicProperty resporp = resvm.propSet[0];
                Vim25Api.HostConfigManager config = (Vim25Api.HostConfigManager)resporp.val;
                m_svrUtil.GetSrvConnection()._service.RefreshServices(config.serviceSystem);
                m_svrUtil.GetSrvConnection()._service.RefreshStorageSystem(config.storageSystem);
            }
            catch (Exception)
            {
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Submits Destroy_Task for the VM without waiting for it. A failed submission reconnects
        /// and tries once more; a second failure is logged and the method returns without error.
        /// </summary>
        public void RemoveVirtualMachine(Vim25Api.ManagedObjectReference vmmor)
        {
            // At most two submissions.
            int nTryCount = 0;
            do
            {
                try
                {
                    m_svrUtil.GetSrvConnection()._service.Destroy_Task(vmmor);
                }
                catch (Exception ex)
                {
                    nTryCount++;
                    // After the first failure the session is reconnected for the retry.
                    if (nTryCount < 2)
                    {
                        m_svrUtil.Reconnect();
                    }
                    else
                    {
                        string stException = "Type: " + ex.GetType().ToString() + ";Message: " + ex.Message.ToString() + ";";
                        CLog.WriteLine("CreateNewVirtualMachine Faild! HResult: " + ex.HResult + "; " + stException);
                    }
                    continue;
                }
                break;
            }
            while (nTryCount < 2);
        }

        /// <summary>
        /// Destroys a VM, waits for the task until it ends or cancellation is requested, logs the
        /// outcome and returns a cleanup result. A null reference or a failed submission gives a
        /// failed result; a failed submission is marked retryable.
        /// </summary>
        internal VmRestoreCleanupResult DestroyVirtualMachineAndWait(Vim25Api.ManagedObjectReference vmMor, System.Threading.CancellationToken cancellationToken)
        {
            if (vmMor == null)
                return VmRestoreCleanupResult.Failed("vm-destroy-invalid-vm", "Virtual machine MOR is null.");
            try
            {
                var taskmor = m_svrUtil.GetSrvConnection()._service.Destroy_Task(vmMor);
                // The wait stops early when the token is cancelled.
                var waited = m_svrUtil.WaitForRestoreCleanupTask(taskmor, () => cancellationToken.IsCancellationRequested);
                var result = RestoreCleanupResultFromTaskWait(waited);
                // finalHResult is 0 on success, otherwise the task's HResult, or
                // VMM_RESTORE_CLEANUP_FAILED when there is none.
                var finalHResult = result.Success ? (int)EnumError.ErrorSuccess : waited == null || waited.HResult == 0 ? (int)EnumError.VMM_RESTORE_CLEANUP_FAILED : waited.HResult;
                CLog.WriteLine(V3StructuredLog.Restore.Completed("resource-cleanup",
                    result.Success ? "success" : "failed",
                    finalHResult,
                    null,
                    "VimPortType.Destroy_Task",
                    fields: new[]
                    {
                        V3LogField.Value("vmMor", vmMor.Value),
                        V3LogField.Value("sdkTask", taskmor == null ? "*" : taskmor.Value),
                        V3LogField.Value("sdkState", waited == null ? "missing-result" : waited.State),
                        V3LogField.Value("retryable", result.Retryable),
                        V3LogField.Value("blocksDependents", result.BlocksDependents)
                    },
                    message: result.Success ? null : result.ErrorMessage).ToString());
                return result;
            }
            catch (Exception ex)
            {
                // Submission exceptions are retryable; the message is sanitized.
                return VmRestoreCleanupResult.Failed("vm-destroy-submit-failed", SanitizeRestoreCleanupMessage(ex.Message), retryable: true);
            }
        }

        /// <summary>
        /// Maps a wait result to a cleanup result. Success maps to Succeeded. Otherwise the state
        /// picks the code: "invalid-task" gives invalid-task; "timeout", "no-update" or "stopped"
        /// give timeout; "observation-error", or no result at all, give observation-failed;
        /// anything else gives vm-destroy-failed. Every failure is retryable.
        /// </summary>
        internal static VmRestoreCleanupResult RestoreCleanupResultFromTaskWait(VsphereTaskWaitResult waited)
        {
            if (waited != null && waited.Success)
                return VmRestoreCleanupResult.Succeeded();
            // A null result is treated as the state "observation-error".
            var state = waited == null ? "observation-error" : waited.State;
            return VmRestoreCleanupResult.Failed(
                string.Equals(state, "invalid-task", StringComparison.OrdinalIgnoreCase) ? "vm-destroy-invalid-task"
                    : string.Equals(state, "timeout", StringComparison.OrdinalIgnoreCase) || string.Equals(state, "no-update", StringComparison.OrdinalIgnoreCase) || string.Equals(state, "stopped", StringComparison.OrdinalIgnoreCase) ? "vm-destroy-timeout"
                    : string.Equals(state, "observation-error", StringComparison.OrdinalIgnoreCase) ? "vm-destroy-observation-failed"
                    : "vm-destroy-failed",
                SanitizeRestoreCleanupMessage(waited == null ? "Task waiter returned no result." : waited.ErrorMessage),
                retryable: true);
        }

        /// <summary>
        /// Replaces CR and LF with spaces and keeps at most 512 characters, so the message fits on
        /// one log line.
        /// </summary>
        private static string SanitizeRestoreCleanupMessage(string message)
        {
            var sanitized = (message ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            return sanitized.Length <= 512 ? sanitized : sanitized.Substring(0, 512);
        }

        /// <summary>
        /// True when the name of the first license on the host's license manager contains
        /// "Hypervisor". Returns false when the config manager or license reads come back empty.
        /// </summary>
        public bool isFree()
        {
            bool ret = false;
            // The config manager is read first to find the license manager.
            var resVmObjs = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "configManager" });
            if(resVmObjs == null || resVmObjs[0] == null)
                return false;

            var resvm = resVmObjs[0];
            if (resvm.propSet == null || resvm.propSet[0] == null)
                return false;

            Vim25Api.DynamicProperty resporp = resvm.propSet[0];
            Vim25Api.HostConfigManager config = (Vim25Api.HostConfigManager)resporp.val;

            // Licenses are read from the host's own license manager.
            resVmObjs = m_svrUtil.GetObjectProperties(null, config.licenseManager, new String[] { "licenses" });
            if (resVmObjs == null || resVmObjs[0] == null)
                return false;

            resvm = resVmObjs[0];
            if (resvm.propSet == null || resvm.propSet[0] == null)
                return false;

            resporp = resvm.propSet[0];
            Vim25Api.LicenseManagerLicenseInfo[] liceneseInfo = (Vim25Api.LicenseManagerLicenseInfo[])resporp.val;
            // Only the first license is looked at; an empty list gives false.
            if (liceneseInfo.Length > 0)
            {
                if (liceneseInfo[0].name.Contains("Hypervisor"))
                {
                    ret = true;
                }
            }

            return ret;
        }
        /// <summary>
        /// Lists a subdirectory of the cached datastore named dsName, compared ignoring case;
        /// returns "" on success or an error text when no cached datastore matches or the listing
        /// throws.
        /// </summary>
        internal string RefreshDataStoreDirectory(string dsName, string midTargetPath)
        {
            try
            {
                foreach (var ds1 in m_lstDatastores)
                {
                    var ds = ds1 as CvDatastore;
                    // Only m_lstDatastores is searched, so a datastores loader must have run
                    // first.
                    if (ds != null && ds.m_strDevName.ToLower() == dsName.ToLower())
                    {
                        ds.ListSubDirectory(midTargetPath);
                        return "";
                    }

                }
                // The text names the datastore that was not found.
                return "RefreshDataStoreDirectory error:datasotre:["+ dsName+"] not found. ";
            }
            catch(Exception ex)
            {
                return "RefreshDataStoreDirectory Ex:" + ex.Message;
            }
        }
    }
}
