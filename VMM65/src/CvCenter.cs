/*
 * Connects to a vSphere endpoint through one ServiceUtil session and sorts it into vCenter,
 * standalone ESXi or neither, using the product name in the server's about info. After a
 * successful connect, the listing methods walk the HostSystem objects through that same session.
 * They skip hosts that are too old, disconnected or missing properties, and wrap each remaining
 * host in a CvExsi that shares the session and the vCenter flag. Callers then reach hosts by list
 * position or address. Failures are recorded in a shared CErrorInfo or logged rather than thrown.
 * GetThumbprint runs openssl against the same address and port to format the server certificate's
 * thumbprint.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using System.Collections.Generic;
using Vim25Api;

namespace VMM65
{
    public class CvCenter
    {
        /// <summary>
        /// Session used for every query here; the same object is handed to each CvExsi and
        /// CVirtualMachine created, so reconnecting or disconnecting it affects all of them.
        /// </summary>
        private ServiceUtil m_svrUtil;
        public string m_strDevUUid;
        public string m_strAddress;
        public string m_strAuthName;
        public string m_strPassword;
        /// <summary>
        /// Starts true and is set false by connect only when the about name matches neither vCenter
        /// nor ESXi.
        /// </summary>
        public bool m_bExsi;
        /// <summary>
        /// True only after connect has recognised a vCenter; passed to each CvExsi and copied into
        /// the session.
        /// </summary>
        public bool m_bvCenter;
        /// <summary>
        /// Holds CvExsi objects in discovery order. Each enumeration clears it first, except
        /// ListEsxiHost with clearHost false, which keeps and extends it.
        /// </summary>
        private ArrayList m_lstExsis;
        /// <summary>
        /// Starts at 0 and is what GetExsiInitError reports.
        /// </summary>
        private int m_nError;
        /// <summary>
        /// Receives error codes from the enumeration methods, which record failures here and return
        /// a count instead of throwing.
        /// </summary>
        private CErrorInfo m_ErrorInfo;
        /// <summary>
        /// m_name and m_fullname are copied from the about info by connect; m_version holds the API
        /// version, not the product version string.
        /// </summary>
        public string m_name;
        public string m_fullname;
        public string m_version;

        /// <summary>
        /// Defaults describe a not-yet-connected ESXi-style target with no error; connect
        /// overwrites the flags.
        /// </summary>
        public CvCenter()
        {
            m_svrUtil = new ServiceUtil();
            m_lstExsis = new ArrayList();
            m_bExsi = true;
            m_nError = 0;
            m_ErrorInfo = new CErrorInfo();
            m_bvCenter = false;
        }

        /// <summary>
        /// The finalizer only empties the host list; the session is not disconnected here.
        /// </summary>
        ~CvCenter()
        {
            m_lstExsis.Clear();
        }

        public CErrorInfo GetErrorInfo()
        {
            return m_ErrorInfo;
        }

        /// <summary>
        /// Exposes the live session so callers can issue their own queries on the connection this
        /// object uses.
        /// </summary>
        public ServiceUtil GetConnect()
        {
            return m_svrUtil;
        }

        public int GetExsiInitError()
        {
            return m_nError;
        }

        /// <summary>
        /// Name	connect
        /// Func	Login to vCenter server.
        /// Param	IN  ip		 The ip address of vCenter server or Exsi server
        /// Param	IN  username The user name 
        /// Param	IN  password The password.
        /// Param	IN  port	 Service port of Server
        /// Return			     Return 0. 
        /// </summary>
        public int connect(string ip, string username, string password, int port)
        {
            // Credentials and address are stored before the connect attempt, so they stay set even
            // when the connection fails.
            m_strAuthName = username;
            m_strPassword = password;
            m_strAddress = ip;

            // ClientConnect's code is returned unchanged on failure; the classification below runs
            // only on success.
            m_svrUtil.Init(ip, username, password, port);
            int result = m_svrUtil.ClientConnect();
            if (result == CErrorInfo.COMPLETECODE_SUCCESS)
            {
                AboutInfo about = m_svrUtil.GetSrvConnection()._sic.about;
                // The vCenter test comes first, so a name containing both strings is treated as
                // vCenter.
                if (about.name.Contains("VMware vCenter Server"))
                {
                    m_bExsi = true;
                    m_bvCenter = true;
                    CLog.WriteLine(EsxiLicenseLogFormatter.FormatVCenter(ip, port, about.version), System.Reflection.MethodInfo.GetCurrentMethod());
                }
                else if (about.name.Contains("VMware ESXi"))
                {
                    m_bExsi = true;
                    m_bvCenter = false;
                    // License detection runs only for a standalone ESXi host, and its result is
                    // only logged.
                    EsxiLicenseDetectionResult licenseResult = EsxiLicenseDetector.Detect(m_svrUtil);
                    CLog.WriteLine(EsxiLicenseLogFormatter.FormatEsxi(ip, port, about.version, licenseResult), System.Reflection.MethodInfo.GetCurrentMethod());
                }
                else
                {
                    m_bExsi = false;
                    m_bvCenter = false;
                    // An unrecognised product turns a successful connect into error 4230, yet the
                    // session stays open and the name, version and UUID fields below are still
                    // filled.
                    result = 4230;
                }

                m_name = about.name;
                m_fullname = about.fullName;
                m_version = about.apiVersion;

                // Copies the classification into the session so code holding only the ServiceUtil
                // sees the same flag.
                m_svrUtil.m_bvCenter = m_bvCenter;

                // A null instance UUID leaves any earlier m_strDevUUid in place.
                if (about.instanceUuid != null)
                {
                    m_strDevUUid = about.instanceUuid;
                }
            }

            return result;
        }

        public void disconnect()
        {
            m_svrUtil.ClientDisconnect();
        }

        public void Reconnect()
        {
            // A failed reconnect is only logged; nothing is returned or stored in m_ErrorInfo, so
            // callers cannot tell it failed.
            int nRet = m_svrUtil.Reconnect();
            if (nRet != CErrorInfo.COMPLETECODE_SUCCESS)
            {
                string strMsg = "Failed to reconnect ip: " + m_svrUtil.GetIpAddr() + " !";
                CLog.WriteLine(strMsg, System.Reflection.MethodInfo.GetCurrentMethod());
            }
        }

        public string GetVersion()
        {
            // Returns "-1" when the about info cannot be read, for example if no connection has
            // been set up and the access throws.
            string strVer = "-1";
            try
            {
                AboutInfo about = m_svrUtil.GetSrvConnection()._sic.about;
                strVer = about.apiVersion;
            }
            catch (Exception exp)
            {
                CLog.WriteLine(exp.ToString(), System.Reflection.MethodInfo.GetCurrentMethod());
            }
            return strVer;
        }

        public List<CVirtualMachine> GetInvalidVirtualMachine()
        {
            List<CVirtualMachine> vmList = new List<CVirtualMachine>();
            // Fetches every VirtualMachine with its retrieved properties in one call, keyed by
            // managed object reference.
            Dictionary<ManagedObjectReference, Dictionary<string, object>> vms = m_svrUtil.getEntitiesByType("VirtualMachine", null);
            foreach (ManagedObjectReference mor in vms.Keys)
            {
                Dictionary<string, object> vmInfo = vms[mor];

                // Entries without a runtime property cannot be checked and are skipped rather than
                // treated as orphaned.
                if (!vmInfo.ContainsKey("runtime"))
                {
                    continue;
                }

                //runtime.connectionState=0x02, vm is orphaned
                VirtualMachineRuntimeInfo runtimeInfo = (VirtualMachineRuntimeInfo)vms[mor]["runtime"];
                // Only VMs whose connection state is orphaned are returned; connected,
                // disconnected and inaccessible ones are dropped.
                if (runtimeInfo.connectionState != VirtualMachineConnectionState.orphaned)
                {
                    continue;
                }

                // The wrapper gets the shared session and a null third argument; its name is taken
                // from the "name" property, which must be present in the entry.
                CVirtualMachine vm = new CVirtualMachine(mor, m_svrUtil, null);
                vm.m_strName = vms[mor]["name"].ToString();

                vmList.Add(vm);
            }

            return vmList;
        }

        /// <summary>
        /// Property snapshots of all VMs and all hosts, filled on the first ListEsxiHost call and
        /// reused by later calls while they are non-null, so changes on the server after that first
        /// call are not seen through them.
        /// </summary>
        private Dictionary<ManagedObjectReference, Dictionary<string, object>> AllVms = null;
        private Dictionary<ManagedObjectReference, Dictionary<string, object>> AllHosts = null;

        /// <summary>
        /// With clearHost true, rebuilds the host list from every eligible host. With clearHost
        /// false, keeps the list and processes one eligible host, the one matching hostIp when
        /// given, reusing an existing wrapper with the same address. Returns how many hosts passed
        /// the filters.
        /// </summary>
        public int ListEsxiHost(string hostIp = null, bool initVirtualMachine = false,bool clearHost = true)
        {
            if (AllVms == null)
                AllVms = m_svrUtil.getEntitiesByType("VirtualMachine", null);

            if (AllHosts == null)
                AllHosts = m_svrUtil.getEntitiesByType("HostSystem", null);

            int eligibleHostCount = 0;
            // When clearHost is false, existing wrappers survive so the lookup below can reuse
            // them instead of creating duplicates.
            if (clearHost)
                m_lstExsis.Clear();

            foreach (ManagedObjectReference mor in AllHosts.Keys)
            {
                Dictionary<string, object> propertyMap = AllHosts[mor];

                // The runtime property is cast without a presence check, unlike config below, so
                // each host entry is expected to carry it.
                HostRuntimeInfo info = (HostRuntimeInfo)propertyMap["runtime"];
                if (info.connectionState == HostSystemConnectionState.disconnected)
                {
                    CLog.WriteLine("Skip: connectionState: " + info.connectionState, System.Reflection.MethodInfo.GetCurrentMethod());
                    continue;
                }

                // Hosts whose snapshot lacks config are logged by name and skipped, since the
                // version and address both come from it.
                if (!propertyMap.ContainsKey("config"))
                {
                    CLog.WriteLine("host:" + propertyMap["name"].ToString() + " config key does not exist.", System.Reflection.MethodInfo.GetCurrentMethod());
                    continue;
                }

                HostConfigInfo hostConfig = (HostConfigInfo)propertyMap["config"];
                AboutInfo productInfo = hostConfig.product;

                // Ordinal-looking string comparison on the API version: "5.5" sorts below "6.0"
                // and the host is skipped, while "6.7" passes.
                if (string.Compare(productInfo.apiVersion, "6.0") < 0)
                {
                    CLog.WriteLine("Skip: Version: " + productInfo.version, System.Reflection.MethodInfo.GetCurrentMethod());
                    continue;
                }

                // The host address is derived from its config; it is compared with hostIp below
                // and used as the wrapper's identity in the list.
                string hostip = CvExsi.GetHostIp(hostConfig);

                // Without clearing, a requested address limits the scan to that host.
                if (!clearHost && !string.IsNullOrEmpty(hostIp) && hostip != hostIp)
                    continue;

                // Counts every host that passed the filters, whether it is new or reused. For
                // example, 5 visible hosts with 1 disconnected and 1 on API "5.5" give 3 when
                // clearHost is true.
                ++eligibleHostCount;

                // hardware is also cast without a presence check; the UUID taken from it is not
                // used further in this method.
                HostHardwareInfo hardwareInfo = (HostHardwareInfo)propertyMap["hardware"];
                string Uuid = CvExsi.GetHostUuid(hardwareInfo);

                CvExsi Esxi = null;


                // Reuse lookup by address only happens in incremental mode; a full rebuild always
                // creates fresh wrappers because the list was just cleared.
                if (!clearHost)
                {
                    foreach (object o in m_lstExsis)
                    {
                        CvExsi exsi = o as CvExsi;
                        if (exsi == null)
                            continue;

                        if (exsi.m_strIpAddr == hostip)
                        {
                            Esxi = exsi;
                            break;
                        }
                    }
                }

                string name = propertyMap["name"].ToString();
                CvExsi exsi1 = Esxi;
                if (exsi1 == null)
                {
                    // The wrapper gets the cached property map and the shared VM snapshot before
                    // InitProperties runs, so its setup reads these snapshots.
                    CvExsi exsi = new CvExsi(m_svrUtil, mor, m_bvCenter);
                    exsi.Properties = propertyMap;
                    exsi.AllVms = AllVms;
                    exsi.m_strIpAddr = hostip;
                    exsi.m_strName = name;

                    // Hosts that are not responding are still listed, but flagged so later code
                    // can treat them differently.
                    if (info.connectionState == HostSystemConnectionState.notResponding)
                        exsi.m_noResponse = true;

                    exsi.InitProperties();

                    // The host is added before its datastores load, so it stays listed if a later
                    // step for it fails.
                    m_lstExsis.Add(exsi);

                    exsi.LoadDatastores(true);

                    exsi1 = exsi;
                }


                // VMs are loaded for new and reused wrappers alike. A nonzero result is stored in
                // m_ErrorInfo and stops the scan, but the count reached so far is still returned.
                if (initVirtualMachine)
                {
                    Tuple<int, string> ret1 = exsi1.LoadVirtualMachines();
                    if (ret1.Item1 != 0)
                    {
                        m_ErrorInfo.SetErrorInfo(ret1.Item1, 0, ret1.Item2);
                        break;
                    }
                }

                // In incremental mode the loop ends after the first host that passed the filters.
                // With hostIp set, that is the matching host; with hostIp empty, it is whichever
                // eligible host the dictionary yields first.
                if (!clearHost)
                {
                    break;
                }
            }

            // The summary log reports "success" even when the loop stopped on a VM load error;
            // compare visible-hosts with eligible-hosts to see how many were filtered out.
            CLog.WriteLine(VMHelper.Logging.V3StructuredLog.CompletedKnownStep(
                "host-discovery",
                "success",
                CErrorInfo.COMPLETECODE_SUCCESS,
                nameof(CvCenter) + "." + nameof(ListEsxiHost),
                message: $"visible-hosts={AllHosts.Keys.Count}, eligible-hosts={eligibleHostCount}"
            ).ToString(), System.Reflection.MethodInfo.GetCurrentMethod());

            return eligibleHostCount;
        }

        public int EnumAllExsis()
        {
            // Counts hosts added to the list; a thrown exception resets it to 0 even though hosts
            // added before the exception remain in the list.
            int csf = 0;
            m_lstExsis.Clear();

            try
            {
                // Unlike ListEsxiHost, each host below is examined with separate property queries
                // for config and runtime, costing two extra round trips per host.
                ArrayList esxMoRefs = m_svrUtil.GetDecendentMoRefs(null, "HostSystem");
                int count = esxMoRefs.Count;
                // No hosts under the root returns 0 without touching m_ErrorInfo.
                if (count == 0)
                    return csf;

                csf = 0;

                // Each entry is an object array whose first element is the host's managed object
                // reference; empty arrays are skipped.
                foreach (object[] objs in esxMoRefs)
                {
                    if (objs.Length == 0)
                    {
                        CLog.WriteLine("Skip: Don't get host's object!", System.Reflection.MethodInfo.GetCurrentMethod());
                        continue;
                    }

                    ManagedObjectReference hostMor = (ManagedObjectReference)objs[0];
                    
                    ObjectContent[] ocs = m_svrUtil.GetObjectProperties(null, hostMor, new string[] { "config" });
                    // A missing result or a missing first property means the host's config could
                    // not be read, and the host is skipped instead of failing the whole scan.
                    if (ocs == null || ocs[0] == null)
                    {
                        CLog.WriteLine("Skip: Don't get host's config!", System.Reflection.MethodInfo.GetCurrentMethod());
                        continue;
                    }

                     ObjectContent oc = ocs[0];
                    if (oc.propSet == null || oc.propSet[0] == null)
                    {
                        CLog.WriteLine("Skip: Don't get host's config!", System.Reflection.MethodInfo.GetCurrentMethod());
                        continue;
                    }

                    DynamicProperty dp = oc.propSet[0];

                    HostConfigInfo ConfigInfo = (HostConfigInfo)dp.val;
                    AboutInfo aboutInfo = ConfigInfo.product;
                    CLog.WriteLine("AboutInfo.Nme: " + aboutInfo.name + " Version: " + aboutInfo.version, System.Reflection.MethodInfo.GetCurrentMethod());

                    #region skip
                    // Same version gate as ListEsxiHost: hosts whose API version string sorts
                    // below "6.0" are skipped.
                    if (String.Compare(aboutInfo.apiVersion, "6.0") < 0)
                    {
                        CLog.WriteLine("Skip: Version: " + aboutInfo.version, System.Reflection.MethodInfo.GetCurrentMethod());
                        continue;
                    }

                    // The runtime is fetched separately so disconnected hosts can be skipped
                    // before any CvExsi work is done.
                    ocs = m_svrUtil.GetObjectProperties(null, hostMor, new string[] { "runtime" });
                    if (ocs == null || ocs[0] == null)
                        continue;

                    oc = ocs[0];

                    if (oc.propSet == null || oc.propSet[0] == null)
                        continue;

                    dp = oc.propSet[0];

                    HostRuntimeInfo runtimeinfo = (HostRuntimeInfo)dp.val;

                    if (runtimeinfo.connectionState == HostSystemConnectionState.disconnected)
                    {
                        CLog.WriteLine("Skip: connectionState: " + runtimeinfo.connectionState, System.Reflection.MethodInfo.GetCurrentMethod());
                        continue;
                    }
                    #endregion skip

                    CvExsi tmpESXi;
                    tmpESXi = new CvExsi(m_svrUtil, hostMor, m_bvCenter);

                    // Full per-host initialisation. The first failure records code 4230, not nRet,
                    // and stops the scan; hosts already added stay listed and counted.
                    int nRet = tmpESXi.Initiliaze();
                    if (nRet != CErrorInfo.COMPLETECODE_SUCCESS)
                    {
                        m_ErrorInfo.SetErrorInfo(4230, 0, "");
                        break;
                    }

                    m_lstExsis.Add(tmpESXi);


                    csf++;
                }

            }
            catch (System.Exception exp)
            {
                // Any exception, including a failed cast of a property value, is recorded as 4209
                // with the exception's HResult and message, and makes the method return 0.
                csf = 0;
                string strMsg = "Type: " + exp.GetType().ToString() + "; Message: " + exp.Message.ToString() + ";";
                m_ErrorInfo.SetErrorInfo(4209, exp.HResult, strMsg);
                CLog.WriteLine("Initiliaze vCenter error! HResult" + exp.HResult + "; " + strMsg, System.Reflection.MethodInfo.GetCurrentMethod());
            }

            return csf;
        }

        /// <summary>
        /// Same discovery and filters as EnumAllExsis, but each host is set up through
        /// InitiliazeNoInit.
        /// </summary>
        public int EnumAllExsisNoInit()
        {
            int csf = 0;
            m_lstExsis.Clear();

            try
            {
                ArrayList esxMoRefs = m_svrUtil.GetDecendentMoRefs(null, "HostSystem");
                int count = esxMoRefs.Count;
                if (count == 0)
                    return csf;

                csf = 0;

                foreach (object[] objs in esxMoRefs)
                {
                    if (objs.Length == 0)
                    {
                        CLog.WriteLine("Skip: Don't get host's object!", System.Reflection.MethodInfo.GetCurrentMethod());
                        continue;
                    }

                    ManagedObjectReference hostMor = (ManagedObjectReference)objs[0];
                    ObjectContent[] ocs = m_svrUtil.GetObjectProperties(null, hostMor, new string[] { "config" });
                    if (ocs == null || ocs[0] == null)
                    {
                        CLog.WriteLine("Skip: Don't get host's config!", System.Reflection.MethodInfo.GetCurrentMethod());
                        continue;
                    }

                    ObjectContent oc = ocs[0];
                    if (oc.propSet == null || oc.propSet[0] == null)
                    {
                        CLog.WriteLine("Skip: Don't get host's config!", System.Reflection.MethodInfo.GetCurrentMethod());
                        continue;
                    }

                    DynamicProperty dp = oc.propSet[0];

                    HostConfigInfo ConfigInfo = (HostConfigInfo)dp.val;
                    AboutInfo aboutInfo = ConfigInfo.product;
                    CLog.WriteLine("AboutInfo.Nme: " + aboutInfo.name + " Version: " + aboutInfo.version, System.Reflection.MethodInfo.GetCurrentMethod());

                    #region skip
                    if (String.Compare(aboutInfo.apiVersion, "6.0") < 0)
                    {
                        CLog.WriteLine("Skip: Version: " + aboutInfo.version, System.Reflection.MethodInfo.GetCurrentMethod());
                        continue;
                    }

                    ocs = m_svrUtil.GetObjectProperties(null, hostMor, new string[] { "runtime" });
                    if (ocs == null || ocs[0] == null)
                        continue;

                    oc = ocs[0];

                    if (oc.propSet == null || oc.propSet[0] == null)
                        continue;

                    dp = oc.propSet[0];

                    HostRuntimeInfo runtimeinfo = (HostRuntimeInfo)dp.val;

                    if (runtimeinfo.connectionState == HostSystemConnectionState.disconnected)
                    {
                        CLog.WriteLine("Skip: connectionState: " + runtimeinfo.connectionState, System.Reflection.MethodInfo.GetCurrentMethod());
                        continue;
                    }
                    #endregion skip

                    CvExsi tmpESXi;
                    tmpESXi = new CvExsi(m_svrUtil, hostMor, m_bvCenter);

                    int nRet = tmpESXi.InitiliazeNoInit();
                    if (nRet != CErrorInfo.COMPLETECODE_SUCCESS)
                    {
                        // Unlike EnumAllExsis, the actual code from InitiliazeNoInit is recorded
                        // before the scan stops.
                        m_ErrorInfo.SetErrorInfo(nRet, 0, "");
                        break;
                    }

                    m_lstExsis.Add(tmpESXi);

                    csf++;
                }

            }
            catch (System.Exception exp)
            {
                csf = 0;
                string strMsg = "Type: " + exp.GetType().ToString() + "; Message: " + exp.Message.ToString() + ";";
                m_ErrorInfo.SetErrorInfo(4209, exp.HResult, strMsg);
                CLog.WriteLine("Initiliaze vCenter error! HResult" + exp.HResult + "; " + strMsg, System.Reflection.MethodInfo.GetCurrentMethod());
            }

            return csf;
        }

        /// <summary>
        /// Lighter scan: it checks config and version only, with no runtime fetch, so disconnected
        /// hosts are not filtered out here. Each host is set up through FastGetVirtualMachine, and
        /// start and end are logged on every normal return path.
        /// </summary>
        public int FastEnumAllExsiAndVirtualMachine()
        {
            int csf = 0;
            m_lstExsis.Clear();
            CLog.WriteLine("FastEnumAllExsiAndVirtualMachine: start", System.Reflection.MethodInfo.GetCurrentMethod());

            try
            {
                ArrayList esxMoRefs = m_svrUtil.GetDecendentMoRefs(null, "HostSystem");
                int count = esxMoRefs.Count;
                if (count == 0)
                {
                    CLog.WriteLine("FastEnumAllExsiAndVirtualMachine: end", System.Reflection.MethodInfo.GetCurrentMethod());
                    return csf;
                }

                csf = 0;

                foreach (object[] objs in esxMoRefs)
                {
                    if (objs.Length == 0)
                    {
                        CLog.WriteLine("Skip: Don't get host's object!", System.Reflection.MethodInfo.GetCurrentMethod());
                        continue;
                    }

                    ManagedObjectReference hostMor = (ManagedObjectReference)objs[0];
                    ObjectContent[] ocs = m_svrUtil.GetObjectProperties(null, hostMor, new string[] { "config" });
                    if (ocs == null || ocs[0] == null)
                    {
                        CLog.WriteLine("Skip: Don't get host's config!", System.Reflection.MethodInfo.GetCurrentMethod());
                        continue;
                    }

                    ObjectContent oc = ocs[0];
                    if (oc.propSet == null || oc.propSet[0] == null)
                    {
                        CLog.WriteLine("Skip: Don't get host's config!", System.Reflection.MethodInfo.GetCurrentMethod());
                        continue;
                    }

                    DynamicProperty dp = oc.propSet[0];

                    HostConfigInfo ConfigInfo = (HostConfigInfo)dp.val;
                    AboutInfo aboutInfo = ConfigInfo.product;
                    CLog.WriteLine("AboutInfo.Nme: " + aboutInfo.name + " Version: " + aboutInfo.version, System.Reflection.MethodInfo.GetCurrentMethod());

                    if (String.Compare(aboutInfo.apiVersion, "6.0") < 0)
                    {
                        CLog.WriteLine("Skip: Version: " + aboutInfo.version, System.Reflection.MethodInfo.GetCurrentMethod());
                        continue;
                    }

                    CvExsi tmpESXi;
                    tmpESXi = new CvExsi(m_svrUtil, hostMor, m_bvCenter);

                    // A failing host records its own code and stops the scan; hosts already added
                    // remain in the list and in csf.
                    int nRet = tmpESXi.FastGetVirtualMachine();
                    if (nRet != CErrorInfo.COMPLETECODE_SUCCESS)
                    {
                        m_ErrorInfo.SetErrorInfo(nRet, 0, "");
                        break;
                    }

                    m_lstExsis.Add(tmpESXi);

                    csf++;
                }

            }
            catch (System.Exception exp)
            {
                csf = 0;
                string strMsg = "Type: " + exp.GetType().ToString() + "; Message: " + exp.Message.ToString() + ";";
                m_ErrorInfo.SetErrorInfo(4209, exp.HResult, strMsg);
                CLog.WriteLine("Initiliaze vCenter error! HResult" + exp.HResult + "; " + strMsg, System.Reflection.MethodInfo.GetCurrentMethod());
            }

            CLog.WriteLine("FastEnumAllExsiAndVirtualMachine: end", System.Reflection.MethodInfo.GetCurrentMethod());
            return csf;
        }

        /// <summary>
        /// Same discovery and filters as EnumAllExsis, with per-host setup through
        /// InitlliazePartialInit.
        /// </summary>
        public int EnumAllExsisPartialInint()
        {
            int csf = 0;
            m_lstExsis.Clear();

            try
            {
                ArrayList esxMoRefs = m_svrUtil.GetDecendentMoRefs(null, "HostSystem");
                int count = esxMoRefs.Count;
                if (count == 0)
                    return csf;

                csf = 0;

                foreach (object[] objs in esxMoRefs)
                {
                    if (objs.Length == 0)
                    {
                        CLog.WriteLine("Skip: Don't get host's object!", System.Reflection.MethodInfo.GetCurrentMethod());
                        continue;
                    }

                    ManagedObjectReference hostMor = (ManagedObjectReference)objs[0];
                    ObjectContent[] ocs = m_svrUtil.GetObjectProperties(null, hostMor, new string[] { "config" });
                    if (ocs == null || ocs[0] == null)
                    {
                        CLog.WriteLine("Skip: Don't get host's config!", System.Reflection.MethodInfo.GetCurrentMethod());
                        continue;
                    }

                    ObjectContent oc = ocs[0];
                    if (oc.propSet == null || oc.propSet[0] == null)
                    {
                        CLog.WriteLine("Skip: Don't get host's config!", System.Reflection.MethodInfo.GetCurrentMethod());
                        continue;
                    }

                    DynamicProperty dp = oc.propSet[0];
                    HostConfigInfo ConfigInfo = (HostConfigInfo)dp.val;
                    AboutInfo aboutInfo = ConfigInfo.product;
                    CLog.WriteLine("AboutInfo.Nme: " + aboutInfo.name + " Version: " + aboutInfo.version, System.Reflection.MethodInfo.GetCurrentMethod());

                    #region skip
                    if (String.Compare(aboutInfo.apiVersion, "6.0") < 0)
                    {
                        CLog.WriteLine("Skip: Version: " + aboutInfo.version, System.Reflection.MethodInfo.GetCurrentMethod());
                        continue;
                    }

                    ocs = m_svrUtil.GetObjectProperties(null, hostMor, new string[] { "runtime" });
                    if (ocs == null || ocs[0] == null)
                        continue;

                    oc = ocs[0];
                    if (oc.propSet == null || oc.propSet[0] == null)
                        continue;

                    dp = oc.propSet[0];

                    HostRuntimeInfo runtimeinfo = (HostRuntimeInfo)dp.val;

                    if (runtimeinfo.connectionState == HostSystemConnectionState.disconnected)
                    {
                        CLog.WriteLine("Skip: connectionState: " + runtimeinfo.connectionState, System.Reflection.MethodInfo.GetCurrentMethod());
                        continue;
                    }
                    #endregion skip

                    CvExsi tmpESXi;
                    tmpESXi = new CvExsi(m_svrUtil, hostMor, m_bvCenter);

                    int nRet = tmpESXi.InitlliazePartialInit();
                    if (nRet != CErrorInfo.COMPLETECODE_SUCCESS)
                    {
                        // As in EnumAllExsis, a failure records the fixed code 4230 rather than
                        // nRet before stopping.
                        m_ErrorInfo.SetErrorInfo(4230, 0, "");
                        break;
                    }

                    m_lstExsis.Add(tmpESXi);

                    csf++;
                }

            }
            catch (System.Exception exp)
            {
                csf = 0;
                string strMsg = "Type: " + exp.GetType().ToString() + "; Message: " + exp.Message.ToString() + ";";
                m_ErrorInfo.SetErrorInfo(4209, exp.HResult, strMsg);
                CLog.WriteLine("Initiliaze vCenter error! HResult" + exp.HResult + "; " + strMsg, System.Reflection.MethodInfo.GetCurrentMethod());
            }

            return csf;
        }

        public CvExsi GetExsi(int index)
        {
            CvExsi exsi = null;

            // Returns null when index is at or past the end of the list, e.g. index 3 with 3
            // hosts.
            if (m_lstExsis.Count > index)
            {
                exsi = (CvExsi)m_lstExsis[index];
            }

            return exsi;
        }

        /// <summary>
        /// Name	GetExsi
        /// Func	Get esxi for IP
        /// Param	IN  strIP
		/// Return			Return Exsi. 
        /// </summary>
        public CvExsi GetExsi(string strIP)
        {
            // Linear search in list order; the first host whose address equals strIP, or whose
            // UUID appears anywhere inside strIP, wins, so a string that embeds a host UUID also
            // matches.
            CvExsi exsi = null;
            for (int i = 0; i < m_lstExsis.Count; i++)
            {
                CvExsi tmpEsxi = (CvExsi)m_lstExsis[i];
                if (strIP == tmpEsxi.m_strIpAddr || strIP.Contains(tmpEsxi.m_strUuid))
                {
                    exsi = tmpEsxi;
                    break;
                }
            }

            return exsi;
        }

        public int UpdateDevice(int index)
        {
            int csf = CErrorInfo.COMPLETECODE_SUCCESS;
            CvExsi exsi = null;
            // Returns 4208 when index is at or past the end of the list; otherwise the host's own
            // UpdateDevice code is returned.
            if (m_lstExsis.Count <= index)
            {
                return 4208;
            }

            exsi = (CvExsi)m_lstExsis[index];

            csf = exsi.UpdateDevice();

            return csf;
        }

        /// <summary>
        /// Name	GetThumbprint
        /// Func	Get thumbprint.
        /// Param	IN/OUT 
		/// Return			Return esxi thumbprint. 
        /// </summary>
        public string GetThumbprint()
        {
            string csfThumbprint = "";
            string strCrt = "";
            // Starts from the running executable's path to find a bundled openssl next to the
            // installation.
            string strCmd = Process.GetCurrentProcess().MainModule.FileName;
            Process CmdProcess = new Process();

            X509Certificate2 cert = null;
            Byte[] bytes = null;

            // Drops the last two path segments: C:\app\bin\svc.exe becomes C:\app, then the line
            // below gives C:\app\bin\openssl.exe. With fewer backslashes, trimming stops early.
            for (int i = 0; i < 2; i++)
            {
                int st = strCmd.LastIndexOf('\\');
                if (st == -1)
                    break;

                strCmd = strCmd.Substring(0, st);
            }

            strCmd += "\\bin\\openssl.exe";

            // The address is placed unquoted in the command line, so any whitespace or quote in it
            // returns an empty thumbprint instead of running the command.
            string strAddr = m_svrUtil.GetIpAddr() + ":" + m_svrUtil.GetPort();
            if (strAddr.IndexOfAny(new char[] { ' ', '\t', '\r', '\n', '"' }) >= 0)
            {
                return csfThumbprint;
            }

            // The executable path is quoted so a directory name containing spaces stays one
            // program path. Without the bundled openssl.exe (Linux) the openssl on PATH is run.
            CmdProcess.StartInfo.FileName = System.IO.File.Exists(strCmd) ? "\"" + strCmd + "\"" : "openssl";
            CmdProcess.StartInfo.CreateNoWindow = true;
            CmdProcess.StartInfo.UseShellExecute = false;
            CmdProcess.StartInfo.RedirectStandardOutput = true;
            CmdProcess.StartInfo.RedirectStandardInput = true;
            CmdProcess.StartInfo.RedirectStandardError = true;
            // s_client prints the server certificate in PEM form; stdin is redirected but never
            // written to.
            CmdProcess.StartInfo.Arguments = "s_client -connect " + strAddr;
            CmdProcess.Start();


            // The reader thread collects the base64 lines between the PEM markers, joined without
            // newlines. It kills the process at the end marker so the still-open s_client session
            // does not keep the read loop waiting.
            Thread thOutputReader = new Thread(new ParameterizedThreadStart(delegate (object obj)
            {
                try
                {
                    System.IO.StreamReader sOut = CmdProcess.StandardOutput;
                    String lineContent = null;
                    bool bBegin = false;

                    // Reading also stops once the process has exited, so a certificate cut off
                    // before the end marker leaves partial text in strCrt.
                    while (((lineContent = sOut.ReadLine()) != null) && (!CmdProcess.HasExited))
                    {
                        if (lineContent == "-----BEGIN CERTIFICATE-----")
                            bBegin = true;

                        else if (lineContent == "-----END CERTIFICATE-----")
                        {
                            CmdProcess.Kill();
                            CmdProcess.Close();
                            break;
                        }
                        else if (bBegin)
                            strCrt += lineContent;
                    }
                }
                catch (Exception exp)
                {
                    CLog.WriteLine(exp.Message, System.Reflection.MethodInfo.GetCurrentMethod());
                }
            })
            );
            thOutputReader.Start();
            // Join blocks the caller until the reader thread finishes, so strCrt is complete or
            // abandoned before it is used below.
            thOutputReader.Join();

            // No certificate text means an empty string is returned, the same result as a rejected
            // address.
            if (strCrt.Length <= 0)
            {
                return csfThumbprint;
            }

            // The joined base64 body of the PEM block decodes to the DER certificate bytes.
            bytes = Convert.FromBase64String(strCrt);

            cert = new X509Certificate2(bytes);

            // The hex thumbprint gets a colon before every even position after the first, so
            // "A1B2C3" becomes "A1:B2:C3".
            for (int i = 0; i < cert.Thumbprint.Length; i++)
            {
                if ((i % 2 == 0) && (i != 0))
                {
                    csfThumbprint += ":";
                }

                csfThumbprint += cert.Thumbprint[i];
            }

            return csfThumbprint;
        }


        /// <summary>
        /// Follows the host's configManager to its license manager and returns true when the first
        /// license name contains "Hypervisor". Any missing property or empty license list yields
        /// false.
        /// </summary>
        public bool isFreeHost(ManagedObjectReference host)
        {
            bool bRet = false;

            ObjectContent[] ocs = m_svrUtil.GetObjectProperties(null, host, new string[] { "configManager" });
            if (ocs == null || ocs[0] == null)
                return false;

            ObjectContent oc = ocs[0];
            if (oc.propSet == null || oc.propSet[0] == null)
                return false;

            DynamicProperty dp = oc.propSet[0];
            HostConfigManager hostConfigManager = (HostConfigManager)dp.val;

            ocs = m_svrUtil.GetObjectProperties(null, hostConfigManager.licenseManager, new string[] { "licenses" });
            if (ocs == null || ocs[0] == null)
                return false;

            oc = ocs[0];

            if (oc.propSet == null || oc.propSet[0] == null)
                return false;

            dp = oc.propSet[0];
            LicenseManagerLicenseInfo[] licenseInfs = (LicenseManagerLicenseInfo[])dp.val;

            // Only the first license is examined; an empty array leaves the result false.
            if (licenseInfs.Length > 0)
            {
                LicenseManagerLicenseInfo licenseManager = licenseInfs[0];
                if (licenseManager.name.Contains("Hypervisor") == true)
                {
                    bRet = true;
                }
            }


            return bRet;
        }
    }
}
