/*
 * Wraps one vSphere virtual machine, together with its host and a service helper, and offers two
 * groups of operations: fetching the VM's .vmx configuration file over the datastore HTTP
 * interface, and reading or changing its disks through the SOAP API. DownloadConfig reads the VM's
 * file paths, resolves datastore and placement, and lists the VM folder with GetListFiles, which
 * parses HTML anchors in GetFileLinks. It then saves a .vmx link with DownloadFile, and falls back
 * to a URL built straight from the config path when that yields nothing. A single
 * DatastoreHttpAttemptCounter is shared by all HTTP requests of one DownloadConfig call, and each
 * attempt may be reported through an optional callback. The disk methods read
 * "config.hardware.device", build reconfigure specs in BuildAddDiskConfigSpc and wait on server
 * tasks, treating the WaitForTask result "sucess" as success.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text.RegularExpressions;
using CSharpRPC;
using Thrift;
using VMHelper.Logging;
using Vim25Api;

namespace VMM65
{
    /// <summary>
    /// Each instance is bound to one VM and one host for its lifetime; the service helper supplies
    /// the connection, address, port and credentials used by every call.
    /// </summary>
    public class CvmExtention
    {
        //VirtualMachine Mor.
        private ManagedObjectReference m_vmMor;
        private ServiceUtil m_SvrUtil;
        /// <summary>
        /// Used only by DownloadConfig, to resolve the placement from which datastore URLs are
        /// built.
        /// </summary>
        private  ManagedObjectReference m_hostMor;
        /// <summary>
        /// Stores the three references without checks; a null one fails only when a method that
        /// uses it runs.
        /// </summary>
        public CvmExtention(ManagedObjectReference vmMor, ServiceUtil svrUtil,ManagedObjectReference hostMor)
        {
            m_vmMor = vmMor;
            m_SvrUtil = svrUtil;
            m_hostMor = hostMor;
        }
        /**
         * Get the VM storage files information, this config infomation stored in DataCenter.
         */
        private string[] GetVmDirectory(ManagedObjectReference vmmor)
        {
            // Fixed slots: 0 holds the .vmx path, 1 the snapshot directory, 2 the suspend
            // directory and 3 the log directory. When the config is null all four stay null, and
            // DownloadConfig detects this through slot 0, the only slot this class reads.
            string[] directoryArray = new string[4];
            VirtualMachineConfigInfo vmConfig = (VirtualMachineConfigInfo)m_SvrUtil.GetDynamicProperty(vmmor, "config");
            if(vmConfig!=null)
            {
                directoryArray[0] = vmConfig.files.vmPathName; ;
                directoryArray[1] = vmConfig.files.snapshotDirectory;
                directoryArray[2] = vmConfig.files.suspendDirectory;
                directoryArray[3] = vmConfig.files.logDirectory;
            }
            else
            {
                CLog.WriteLine("Get VM directory failed,the vm config is null.");
            }
 
            return directoryArray;
        }

        /// <summary>
        /// Public form with no attempt reporting; the request is counted as attempt 1.
        /// </summary>
        public string[] GetListFiles(string urlString)
        {
            return GetListFiles(urlString, null, null);
        }

        /**
         *Get the file list under given Directory path.
         */
        private string[] GetListFiles(string urlString, Action<DatastoreHttpAttempt> requestCompleted,
            DatastoreHttpAttemptCounter attempts)
        {
            // The SOAP session cookie is attached so the datastore listing is authorized by the
            // same session as the API calls.
            var resquest = (HttpWebRequest)WebRequest.Create(urlString);
            resquest.Headers.Add(HttpRequestHeader.Cookie, getCookie());
            // Next() is called before the request is sent, so a failed request still uses up a
            // number and later requests in the same call continue the sequence.
            var attemptNumber = attempts == null ? 1 : attempts.Next();
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // GetResponse throws on an error status; the catch below reports that attempt and
                // rethrows it unchanged.
                var resp = (HttpWebResponse)resquest.GetResponse();
                var responseContent = ReadHttpResponse(resp);
                stopwatch.Stop();
                // Successful listings are reported with product code 0 and the status read from
                // the response.
                ReportAttempt(requestCompleted, "GET", urlString, attemptNumber, "success", 0,
                    responseContent.StatusCode, stopwatch.ElapsedMilliseconds, null);
                var re = responseContent.Content;
                // Query strings in the listing are HTML-escaped. Unescaping "&amp;" makes the
                // extracted links usable as request URLs.
                re = re.Replace("&amp;", "&");
                // Each anchor target is copied from the untyped ArrayList into a string array, in
                // document order.
                System.Collections.ArrayList arrayList = GetFileLinks(re);
                string[] filelinkArray = new string[arrayList.Count];
                for (int i = 0; i < arrayList.Count; i++)
                    filelinkArray[i] = (string)arrayList[i];
                return filelinkArray;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                // Failures are reported with product code 4241 and any HTTP status the exception
                // carries, before the exception propagates to DownloadDirectory and then to
                // DownloadConfig, which logs it and tries its fallback URL.
                ReportAttempt(
                    requestCompleted,
                    "GET",
                    urlString,
                    attemptNumber,
                    "failed",
                    4241,
                    DatastoreHttpAttempt.ReadHttpStatus(ex),
                    stopwatch.ElapsedMilliseconds,
                    ex.Message);
                throw;
            }
        }

        internal static DatastoreHttpResponseContent ReadHttpResponse(HttpWebResponse response)
        {
            if (response == null) throw new ArgumentNullException("response");
            // Adapts the concrete response to IDatastoreHttpResponse so the reading logic below
            // can work on the interface.
            return ReadHttpResponse(new HttpWebDatastoreResponse(response));
        }

        internal static DatastoreHttpResponseContent ReadHttpResponse(IDatastoreHttpResponse response)
        {
            if (response == null) throw new ArgumentNullException("response");
            // The response is disposed once the body has been read, on success and on exception
            // alike.
            using (response)
            {
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var statusCode = response.StatusCode;
                    var body = string.Empty;
                    string aLine;
                    while ((aLine = reader.ReadLine()) != null) body += aLine;
                    return new DatastoreHttpResponseContent(statusCode, body);
                }
            }
        }

        /**
        * Anylyse the html file list string and find the target file name and path.
        */
        System.Collections.ArrayList GetFileLinks(string xmlString)
        {
            System.Collections.ArrayList sourceFileArrayList = new System.Collections.ArrayList();
            // The lazy ".*?" stops at the first following quote-plus-">" pair, so each anchor is
            // matched separately. Any attributes written after href, such as onclick, fall inside
            // the match, and DownloadDirectory cuts them off. Anchors with other attributes before
            // href, or with single quotes, are not matched.
            Regex reg = new Regex(@"<a href="".*?"">");
            MatchCollection mc = reg.Matches(xmlString);
            if (mc.Count > 0)
            {
                foreach (Match m in mc)
                {
                    string aMatch = m.Value;
                    // The text between the first and the last double quote is kept; iPosEnd is a
                    // length, not a position. For <a href="/folder/vm1.vmx?dcPath=dc"> the result
                    // is /folder/vm1.vmx?dcPath=dc.
                    int iPosBegin = aMatch.IndexOf("\"") + 1;
                    int iPosEnd = aMatch.LastIndexOf("\"") - iPosBegin;
                    aMatch = aMatch.Substring(iPosBegin, iPosEnd);
                    sourceFileArrayList.Add(aMatch);
                }
            }
            return sourceFileArrayList;
        }

        /**
         * Download the target file and store it in local directory.
         */
        private string DownloadFile(string urlString, string fileName, Action<DatastoreHttpAttempt> requestCompleted,
            DatastoreHttpAttemptCounter attempts)
        {
            // Downloads authenticate with the helper's user name and password, not with the
            // session cookie used for listing.
            var client = new WebClient();
            var credential = new NetworkCredential();
            credential.UserName = m_SvrUtil.GetUserName();
            credential.Password = m_SvrUtil.GetPassword();
            client.Credentials = credential;
            // Numbered from the same counter as the listing, so the attempts of one DownloadConfig
            // call are consecutive.
            var attemptNumber = attempts == null ? 1 : attempts.Next();
            using (client)
            {
                // The pipeline is handed the fetch and the file-opening steps as delegates, and
                // its return value is a failure text that callers treat as success when null or
                // empty. FileMode.Create overwrites an existing local file, and FileShare.None
                // blocks other access while the file is open.
                return DatastoreHttpDownloadPipeline.Execute(
                    urlString,
                    attemptNumber,
                    () => client.DownloadData(urlString),
                    () => new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None),
                    requestCompleted);
            }
        }

        private static void ReportAttempt(Action<DatastoreHttpAttempt> requestCompleted, string method, string uri, int attempt,
            string result, int productCode, int? httpStatus, long durationMs, string error)
        {
            // Reporting is optional; with no callback each attempt is only timed and then dropped.
            if (requestCompleted == null) return;
            requestCompleted(new DatastoreHttpAttempt(method, uri, attempt, result, productCode, httpStatus, durationMs, error));
        }

        /**
         * Get the connection session Cookie.Used to acquire data from browser.
         */
        private string getCookie()
        {
            // Reads the cookie store of the SOAP channel; this requires the service object to be
            // an IContextChannel that exposes a cookie container manager.
            var captureManager = ((IContextChannel)m_SvrUtil.GetSrvConnection().Service).GetProperty<IHttpCookieContainerManager>();

            var ipAddress = m_SvrUtil.GetIpAddr();
            // A port of 0 means the default port, so nothing is appended. Unlike the URL in
            // DownloadDirectory, port 443 is appended here when it is set explicitly.
            if (m_SvrUtil.GetPort() != 0)
            {
                ipAddress += ":" + m_SvrUtil.GetPort();
            }
            string serverUri = "https://" + ipAddress + "/sdk/vimService";
            // Takes the first cookie stored for the SDK endpoint; if none is stored the collection
            // indexer throws, and the listing request never starts.
            Cookie cookie = captureManager.CookieContainer.GetCookies(new Uri(serverUri))[0];
            return cookie.ToString();
        }

        /**
        *Download config files from data store.
        */
        public string DownloadConfig(string localDirPath)
        {
            return DownloadConfig(localDirPath, null);
        }

        /// <summary>
        /// Returns the local path of the saved .vmx file, or an empty string when the config is
        /// unavailable or both download routes fail.
        /// </summary>
        public string DownloadConfig(string localDirPath, Action<DatastoreHttpAttempt> requestCompleted)
        {
            // One counter for the whole call, so the listing, each .vmx download and the fallback
            // download get consecutive attempt numbers.
            var attempts = new DatastoreHttpAttemptCounter();
            string[] vmdir = GetVmDirectory(m_vmMor);
            CLog.WriteLine("vmdir len:" + ((object)vmdir == null ? "null" : vmdir.Length + ""));
            // Slot 0 is null only when GetVmDirectory could not read the config, and in that case
            // nothing is attempted.
            if (vmdir[0] != null)
            {
                CLog.WriteLine("vmDire 0:" + vmdir[0]);
                // The datastore is resolved from the VM and its .vmx path, then logged as a
                // structured success entry whose datastore field has the form type:value.
                var datastore = VsphereDsPlacementResolver.ResolveVirtualMachineDatastore(m_SvrUtil, m_vmMor, vmdir[0]);
                CLog.WriteLine(V3StructuredLog.Backup.Completed(
                    "vm-config-download",
                    "success",
                    0,
                    null,
                    "VsphereDsPlacementResolver.ResolveVirtualMachineDatastore",
                    null,
                    new[]
                    {
                        VMHelper.Logging.V3LogField.Value("candidateCount", 1),
                        VMHelper.Logging.V3LogField.Value(
                            "datastoreMor",
                            (datastore.m_datastoreMor.type ?? string.Empty) + ":" + (datastore.m_datastoreMor.Value ?? string.Empty))
                    }).ToString());
                var placement = VsphereDsPlacementResolver.ResolveTarget(m_SvrUtil, m_hostMor, datastore);
                // vmPathName has the form "[datastore] folder/name.vmx". For "[ds1] vm1/vm1.vmx",
                // "]" is at 4 and the last "/" at 9, so len = 9 - 4 - 2 = 3 and the folder is
                // "vm1"; a nested "[ds1] a/b/c.vmx" gives "a/b".
                int len = vmdir[0].LastIndexOf("/") - vmdir[0].IndexOf("]") - 2;
                //split the vm config name for get the list file。
                string vmCfgDir = vmdir[0].Substring(vmdir[0].IndexOf("]") + 2, len);
                CLog.WriteLine("dw cfg dir:" + vmCfgDir);
                try
                {
                    string downloadFailure = DownloadDirectory(vmCfgDir, localDirPath, placement, requestCompleted, attempts);
                    // DownloadDirectory returns the saved local path, or an empty string when
                    // nothing was saved, so a non-empty value ends the method with that path.
                    if (!string.IsNullOrEmpty(downloadFailure)) return downloadFailure;
                }
                catch (Exception ex)
                {
                        // Listing errors are logged and swallowed so the direct-path fallback
                        // below still runs.
                        CLog.WriteLine("[CvmExt:DownloadCfg] list dir failed."+ex.Message);

                }
                //something error while download directory.try download from another way.
                CLog.WriteLine("midPath dir:" + (vmdir.Length != 0 ? vmdir[0] : "vmdirs len zero."));
                // Drops the "[datastore] " prefix: "[ds1] vm1/vm1.vmx" becomes "vm1/vm1.vmx",
                // which is then used as the datastore-relative path.
                var midPath = vmdir[0].Substring(vmdir[0].IndexOf("] ") + 2);
                // The file name after the last "/" is appended to the local directory as is, so
                // localDirPath must end with a separator: "C:/tmp/" gives "C:\tmp\vm1.vmx".
                var fileName = localDirPath.Replace("/", "\\") + vmdir[0].Substring(vmdir[0].LastIndexOf("/") + 1);
                var tempUri = VsphereDatastoreUrl.Build(
                    m_SvrUtil.GetIpAddr(),
                    m_SvrUtil.GetPort(),
                    placement,
                    midPath);
                // Any non-empty failure text is logged and turned into the empty-string result.
                var tempDownloadFailure = DownloadFile(tempUri, fileName, requestCompleted, attempts);
                if (string.IsNullOrEmpty(tempDownloadFailure)) return fileName;
                CLog.WriteLine("[CvmExt:DownloadCfg] download cfg2 failed:" + tempDownloadFailure);
                return "";
            }
            else return "";
        }
        /**
         *Download all the file under the targe directory.
         */
        private string DownloadDirectory(string directoryName, string localDirectory, VsphereDsPlacement placement,
            Action<DatastoreHttpAttempt> requestCompleted, DatastoreHttpAttemptCounter attempts)
        {
            // Listing URL for the VM's folder; its HTML response links to each file in that
            // folder.
            string urlPath = VsphereDatastoreUrl.Build(
                m_SvrUtil.GetIpAddr(),
                m_SvrUtil.GetPort(),
                placement,
                directoryName);
            string[] fileNameArray = new string[0];
            try
            {
                fileNameArray = GetListFiles(urlPath, requestCompleted, attempts);
            }
            catch (Exception)
            {
                // The rethrow hands listing failures to DownloadConfig, which logs them and falls
                // back.
                throw;
            }
            CLog.WriteLine("get list file cnt:" + ((object)fileNameArray == null ? "null" : fileNameArray.Length + ""));
            for (int i = 0; i < fileNameArray.Length; i++)
            {
                // Each link containing ".vmx" but not ".vmxf" is a candidate, and candidates are
                // tried in listing order until one downloads.
                if (fileNameArray[i].IndexOf(".vmx") >= 0 && fileNameArray[i].IndexOf(".vmxf") <= 0)
                {
                    string vmxUrlPath = "";
                    string localFileName = "";
                    try
                    {
                        // Links in the listing are server-relative, so scheme and host are
                        // prepended; the port is added only when it is neither 0 nor 443.
                        vmxUrlPath = "https://" + m_SvrUtil.GetIpAddr() + ((m_SvrUtil.GetPort() != 0 && m_SvrUtil.GetPort() != 443) ? ":" + m_SvrUtil.GetPort() : string.Empty) + fileNameArray[i];
                        // When the anchor match also captured an onclick attribute, the link is
                        // cut just before "onclick=" and trimmed. The leftover quote is then
                        // removed below, so /folder/vm1.vmx?dcPath=dc" onclick=... becomes
                        // /folder/vm1.vmx?dcPath=dc.
                        if (fileNameArray[i].IndexOf(@"onclick=") >0)
                            vmxUrlPath = "https://" + m_SvrUtil.GetIpAddr() + ((m_SvrUtil.GetPort() != 0&& m_SvrUtil.GetPort() != 443) ? ":" + m_SvrUtil.GetPort() : string.Empty) + fileNameArray[i].Substring(0, fileNameArray[i].IndexOf(@"onclick=")).Trim();
                        vmxUrlPath = vmxUrlPath.Replace("\"", "");
                        // The local name is the text between the last "/" and the last "?":
                        // "/folder/vm1/vm1.vmx?dcPath=dc" gives "vm1.vmx". A link without "?"
                        // produces a negative length, which is caught below and that link is
                        // skipped.
                        localFileName = localDirectory + fileNameArray[i].Substring(fileNameArray[i].LastIndexOf("/") + 1, fileNameArray[i].LastIndexOf("?") - fileNameArray[i].LastIndexOf("/") - 1);
                    }
                    catch (ArgumentOutOfRangeException ex)
                    {
                        CLog.WriteLine("从提取文件名失败，索引越界: " + ex.Message);
                        continue;
                    }
                    // A backslash-escaped space in the link is sent as %20.
                    vmxUrlPath = vmxUrlPath.Replace(@"\ ", "%20");
                    string dwFailure = DownloadFile(vmxUrlPath, localFileName, requestCompleted, attempts);
                    if (string.IsNullOrEmpty(dwFailure))
                    {
                        CLog.WriteLine("dw ret null,ret filename");
                        // The first successful download ends the search; a failed one is logged
                        // and the next candidate is tried.
                        return localFileName;
                    }
                    else
                    {
                        CLog.WriteLine("download cfg1 failed:" + dwFailure);
                    }

                }
            }
            // No candidate was found or downloaded, and DownloadConfig reads this empty value as
            // "use the fallback".
            return "";
        }

        #region 虚拟机提交修改

        public VirtualMachineConfigInfo GetVmConfig()
        {
            // Takes the first returned object and its first property without checks, so a missing
            // result throws to the caller.
            ObjectContent[] ocs = m_SvrUtil.GetObjectProperties(null, m_vmMor, new[] { "config" });
            ObjectContent oc = ocs[0];
            DynamicProperty dpConfig = oc.propSet[0];
            VirtualMachineConfigInfo vmConfig = (VirtualMachineConfigInfo)dpConfig.val;
            return vmConfig;
        }
        /// <summary>
        /// Creates a new disk file through the VirtualDiskManager. diskName must be a datastore
        /// path, because it is also used to find the owning datacenter; capacityKb is in kilobytes.
        /// Returns an empty string on success, otherwise the task result text.
        /// </summary>
        public string AddDisk(string diskName, string adapterType, string diskType,long capacityKb)
        {
            VimPortType vimport = m_SvrUtil.GetSrvConnection()._service;
            var datastore = VsphereDsPlacementResolver.ResolveDatastorePath(m_SvrUtil, diskName);
            var datacenterMor = VsphereDsPlacementResolver.ResolveDatastore(m_SvrUtil, datastore).SdkDatacenterMor;
            ManagedObjectReference vdmMor = m_SvrUtil.GetSrvConnection().ServiceContent.virtualDiskManager;

            FileBackedVirtualDiskSpec fileBackVdiskSpec= new FileBackedVirtualDiskSpec()
            {
                adapterType = adapterType,
                diskType = diskType,
                capacityKb = capacityKb
            };
            // WaitForTask blocks until the server task finishes and returns its outcome as text.
            ManagedObjectReference taskFrom = vimport.CreateVirtualDisk_Task(vdmMor, diskName, datacenterMor, fileBackVdiskSpec);
            string result = m_SvrUtil.WaitForTask(taskFrom);
            if (result.Equals("sucess"))
            {
                return "";
            }
            else
            {
                return result;
            }
        }
        /// <summary>
        /// Appends one CvDiskInfo for each VirtualDisk device to the caller's list and returns an
        /// empty string. On an exception it returns the exception type and message, and entries
        /// added before the failure remain in the list.
        /// </summary>
        public string GetDiskParams(List<CvDiskInfo> disks)
        {
            try
            {
                ObjectContent[] ocsHardwareInfo = m_SvrUtil.GetObjectProperties(null, m_vmMor, new[] { "config.hardware.device" });
                ObjectContent ocHardwareInfo = ocsHardwareInfo[0];
                DynamicProperty[] dpHardwareInfo = ocHardwareInfo.propSet;
                VirtualDevice[] virtualDevices = (VirtualDevice[])dpHardwareInfo[0].val;
                // With no devices nothing is added and the result is the same as success.
                if (virtualDevices.Length == 0)
                {
                    return ""; // can not find disks on vm.
                }
                int diskCntr = 0;
                Hashtable adpMap = new Hashtable();
                Dictionary<int, int> unitMap = new Dictionary<int, int>();
                Dictionary<int, int> busMap = new Dictionary<int, int>();
                foreach (VirtualDevice currDevice in virtualDevices)
                {
                    
                    // Exact type comparison: only devices whose runtime type is exactly
                    // VirtualDisk are collected, and subclasses fall through to the controller
                    // checks.
                    if (currDevice.GetType() == typeof(VirtualDisk))
                    {
                        VirtualDisk currVirtualDisk = (VirtualDisk)currDevice;
                        // The unit number is a per-controller counter starting at -1, so the first
                        // disk seen on a controller gets 0 and the next gets 1, following array
                        // order rather than the device's own unitNumber.
                        if(!unitMap.ContainsKey(currVirtualDisk.controllerKey))
                            unitMap.Add(currVirtualDisk.controllerKey,-1);
                        unitMap[currVirtualDisk.controllerKey]++;
                        //copy the disk parameter.
                        string uuid, fileName, diskMode;
                        // Raw-mapping backings are read as such; every other backing is cast as
                        // flat version 2, and a different backing type throws
                        // InvalidCastException, which is caught below.
                        if (currVirtualDisk.backing.GetType() == typeof(VirtualDiskRawDiskMappingVer1BackingInfo))
                        {
                            VirtualDiskRawDiskMappingVer1BackingInfo backingInfo = (VirtualDiskRawDiskMappingVer1BackingInfo)currDevice.backing;
                            uuid = backingInfo.uuid;
                            fileName = backingInfo.fileName;
                            diskMode = backingInfo.diskMode;
                        }
                        else
                        {
                            VirtualDiskFlatVer2BackingInfo backingInfo = (VirtualDiskFlatVer2BackingInfo)currDevice.backing;
                            uuid = backingInfo.uuid;
                            fileName = backingInfo.fileName;
                            diskMode = backingInfo.diskMode;
                        }
                        //copy the disk type.
                        VirtualDiskFlatVer2BackingInfo flatBacking = currDevice.backing as VirtualDiskFlatVer2BackingInfo;
                        bool iseagerlyScrub = flatBacking != null && flatBacking.eagerlyScrub;
                        bool isthinProvisioned = flatBacking != null && flatBacking.thinProvisioned;
                        // "thin" when only thinProvisioned is set, "eagerzeroedthick" when only
                        // eagerlyScrub is set, and "zeroedthick" otherwise, including both flags
                        // set, neither set, and raw-mapping disks.
                        string diskType = (!iseagerlyScrub && isthinProvisioned) ? "thin" : (iseagerlyScrub && !isthinProvisioned) ? "eagerzeroedthick" : "zeroedthick";
                        // Adapter codes and bus numbers are filled in only as controller devices
                        // are met, so a disk listed before its controller gets code 0, reported as
                        // "unknown", and no bus number.
                        int adapterId = adpMap.ContainsKey(currVirtualDisk.controllerKey) ? (int)adpMap[currVirtualDisk.controllerKey] : 0;
                        CvDiskInfo diskInfo = new CvDiskInfo()
                        {
                            //adapter type determine by controller.
                            AdapterType = GetAdapterType(adapterId),
                            AdapterTypeID = adapterId,
                            //file path.
                            DiskName = fileName,
                            //uuid.
                            UUID = uuid,
                            //disk type
                            DiskType = diskType,
                            //disk in KB
                            Size = currVirtualDisk.capacityInKB
                        };
                        if (busMap.ContainsKey(currVirtualDisk.controllerKey))
                            diskInfo.BusNumber = busMap[currVirtualDisk.controllerKey];
                        if(unitMap.ContainsKey(currVirtualDisk.controllerKey))
                            diskInfo.UnitNumber = unitMap[currVirtualDisk.controllerKey];
                        disks.Add(diskInfo);
                        diskCntr++;
                    }
                    else if (currDevice.GetType() == typeof(VirtualLsiLogicController))
                    {
                        // Controller codes used by GetAdapterType: LSI Logic, LSI Logic SAS and
                        // BusLogic map to 3, IDE, SATA and AHCI to 1, and paravirtual SCSI to 2.
                        // Any other controller type is ignored.
                        adpMap.Add(currDevice.key, 3);
                        VirtualLsiLogicController exe = currDevice as VirtualLsiLogicController;
                        busMap.Add(currDevice.key, exe.busNumber);
                    }
                    else if (currDevice.GetType() == typeof(VirtualLsiLogicSASController))
                    {
                        adpMap.Add(currDevice.key, 3);
                        VirtualLsiLogicSASController exe = currDevice as VirtualLsiLogicSASController;
                        busMap.Add(currDevice.key, exe.busNumber);
                    }
                    else if (typeof(VirtualIDEController) == currDevice.GetType())
                    {
                        adpMap.Add(currDevice.key, 1);
                        VirtualIDEController exe = currDevice as VirtualIDEController;
                        busMap.Add(currDevice.key, exe.busNumber);
                    }
                    else if (typeof(VirtualSATAController) == currDevice.GetType())
                    {
                        adpMap.Add(currDevice.key, 1);
                        VirtualSATAController exe = currDevice as VirtualSATAController;
                        busMap.Add(currDevice.key, exe.busNumber);
                    }
                    else if (typeof(VirtualAHCIController) == currDevice.GetType())
                    {
                        adpMap.Add(currDevice.key, 1);
                        VirtualAHCIController exe = currDevice as VirtualAHCIController;
                        busMap.Add(currDevice.key, exe.busNumber);
                    }
                    else if (typeof(ParaVirtualSCSIController) == currDevice.GetType())
                    {
                        adpMap.Add(currDevice.key, 2);
                        ParaVirtualSCSIController exe = currDevice as ParaVirtualSCSIController;
                        busMap.Add(currDevice.key, exe.busNumber);
                    }
                    else if (typeof(VirtualBusLogicController) == currDevice.GetType())
                    {
                        adpMap.Add(currDevice.key, 3);
                        VirtualBusLogicController exe = currDevice as VirtualBusLogicController;
                        busMap.Add(currDevice.key, exe.busNumber);
                    }
                }


            }

            catch (Exception ex)
            {
                String str = "Type :" + ex.GetType().ToString() + "; Message: " + ex.Message.ToString();
                CLog.WriteLine("GetDiskinfo Faild; Type :" + ex.GetType().ToString() + "; Message :" + ex.Message.ToString());
                return str;
            }

            return "";
        }
        /// <summary>
        /// Translates the controller codes from GetDiskParams into names: 2 yields "busLogic", 3
        /// "lsiLogic", and any code other than 1, 2 or 3 yields "unknown".
        /// </summary>
        internal string GetAdapterType(int t)
        {
            if (t == 1) return "ide";
            else if (t == 2) return "busLogic";
            else if (t == 3) return "lsiLogic";
            return "unknown";
        }
        /// <summary>
        /// Removes a six-digit numeric suffix after the last "-". For example, "vm1-000001.vmdk"
        /// becomes "vm1.vmdk", while "vm1-flat.vmdk", "vm1-000000.vmdk" (which parses to 0) and
        /// names without "-" come back unchanged.
        /// </summary>
        private string GetOriDiskName(string disk)
        {
            int nSubPos = disk.LastIndexOf("-");
            if (nSubPos < 0)
            {
                return disk;
            }
            string lastBit =  disk.Substring(nSubPos + 1).Replace(".vmdk", "");
            int nGUID = 0;
            if (lastBit.Length == 6)
                int.TryParse(lastBit, out nGUID);
            if (nGUID > 0)
            {
                return disk.Substring(0, nSubPos) + ".vmdk";
            }
            return disk;
        }
        /// <summary>
        /// Applies a reconfigure built from newConfig's disks and the VM's live settings, where
        /// CPU, memory, files and the other general fields come from the current config. Returns
        /// true only when the task result is "sucess"; failures and exceptions are logged and give
        /// false.
        /// </summary>
        public bool ChangeVmConfig(VirtualMachineConfigInfo newConfig, List<string> addDisks = null)
        {
            bool bResult = false;
            try
            {
                VirtualMachineConfigInfo curConfig = GetVmConfig();
                VirtualMachineConfigSpec spec = BuildAddDiskConfigSpc(newConfig, curConfig, addDisks);

                ManagedObjectReference taskFrom = m_SvrUtil.GetSrvConnection()._service.ReconfigVM_Task(m_vmMor, spec);
                string result = m_SvrUtil.WaitForTask(taskFrom);
                if (result.Equals("sucess"))
                {
                    TaskInfo info = null;
                    ObjectContent[] taskBaseInfo = m_SvrUtil.GetObjectProperties(null, taskFrom, new[] { "info" });
                    if (taskBaseInfo != null && taskBaseInfo.Length != 0)
                    {
                        ObjectContent ocTaskBase = taskBaseInfo[0];
                        DynamicProperty[] dpTaskBase = ocTaskBase.propSet;
                        if (dpTaskBase != null && dpTaskBase.Length != 0)
                        {
                            info = (TaskInfo)dpTaskBase[0].val;
                        }
                    }
                    bResult = true;
                }
                else
                {
                    CLog.WriteLine("Virtual Machine " + m_vmMor.Value + " Config could not be recovered. ");
                }
            }
            catch (Exception ex)
            {
                string err = "[Cvm:Esxi.ChangeVmCfg] Type: " + ex.GetType().ToString() + "; Message: " + ex.Message.ToString() + ";";
                CLog.WriteLine("Restore Virtual Machine Error! HResult: " + ex.HResult + ";" + err);
            }
            return bResult;
        }
        /// <summary>
        /// Passes restoreConfig as both the new and the current config, so every disk key is
        /// already present and the spec carries no device changes; only restoreConfig's general
        /// settings are re-applied, and addDisks has no effect.
        /// </summary>
        public bool RestoreVmConfig(VirtualMachineConfigInfo restoreConfig, List<string> addDisks = null)
        {
            bool bResult = false;
            try
            {
                VirtualMachineConfigSpec spec = BuildAddDiskConfigSpc(restoreConfig, restoreConfig, addDisks);
                ManagedObjectReference taskFrom = m_SvrUtil.GetSrvConnection()._service.ReconfigVM_Task(m_vmMor, spec);
                string result = m_SvrUtil.WaitForTask(taskFrom);
                if (result.Equals("sucess"))
                {
                    TaskInfo info = null;
                    ObjectContent[] taskBaseInfo = m_SvrUtil.GetObjectProperties(null, taskFrom, new[] { "info" });
                    if (taskBaseInfo != null && taskBaseInfo.Length != 0)
                    {
                        ObjectContent ocTaskBase = taskBaseInfo[0];
                        DynamicProperty[] dpTaskBase = ocTaskBase.propSet;
                        if (dpTaskBase != null && dpTaskBase.Length != 0)
                        {
                            info = (TaskInfo)dpTaskBase[0].val;
                        }
                    }
                    bResult = true;
                }
                else
                {
                    CLog.WriteLine("Virtual Machine " + m_vmMor.Value + " Config could not be recovered. ");
                }
            }
            catch (Exception ex)
            {
                string err = "Type: " + ex.GetType().ToString() + "; Message: " + ex.Message.ToString() + ";";
                CLog.WriteLine("Restore Virtual Machine Error! HResult: " + ex.HResult + ";" + err);
            }
            return bResult;
        }
        private VirtualMachineConfigSpec BuildAddDiskConfigSpc(VirtualMachineConfigInfo newConfig, VirtualMachineConfigInfo currentConfig, List<string> addDisks = null)
        {
            // All general settings in the spec are taken from currentConfig; newConfig contributes
            // only the disks it adds.
            VirtualDevice[] currentDevices = currentConfig.hardware.device;
            VirtualMachineConfigSpec spec = new VirtualMachineConfigSpec();
            spec.annotation = currentConfig.annotation;
            spec.memoryMB = currentConfig.hardware.memoryMB;
            spec.memoryMBSpecified = true;
            spec.numCPUs = currentConfig.hardware.numCPU;
            spec.numCPUsSpecified = true;
            spec.guestId = currentConfig.guestId;
            spec.files = currentConfig.files;

            VirtualMachineCpuIdInfoSpec[] cpuid = null;
            // Each CPU feature mask entry is wrapped in a spec object, and a null mask stays null
            // in the spec.
            if (currentConfig.cpuFeatureMask != null)
            {
                cpuid = new VirtualMachineCpuIdInfoSpec[currentConfig.cpuFeatureMask.Length];
                for (int i = 0; i < currentConfig.cpuFeatureMask.Length; i++)
                {
                    cpuid[i] = new VirtualMachineCpuIdInfoSpec();
                    cpuid[i].info = currentConfig.cpuFeatureMask[i];
                }
            }
            spec.cpuFeatureMask = cpuid;

            //add vm config.
            spec.annotation = currentConfig.annotation;
            spec.bootOptions = currentConfig.bootOptions;
            spec.extraConfig = currentConfig.extraConfig;
            spec.firmware = currentConfig.firmware;
            spec.flags = currentConfig.flags;
            spec.ftInfo = currentConfig.ftInfo;
            spec.guestAutoLockEnabled = currentConfig.guestAutoLockEnabled;
            spec.guestAutoLockEnabledSpecified = currentConfig.guestAutoLockEnabledSpecified;
            spec.latencySensitivity = currentConfig.latencySensitivity;
            List<VirtualDeviceConfigSpec> deviceChange = new List<VirtualDeviceConfigSpec>();
            // Holds the keys of every current device, not only disks, and is used to decide which
            // disks in newConfig are new; Hashtable.Add throws on a repeated key.
            Hashtable curDiskMap = new Hashtable();
            // The counter advances only when a current disk's unit number equals its running
            // value, in array order. Disks at units 0 and 1 leave it at 2, but in the order 1 then
            // 0 it ends at 1. New disks then take consecutive numbers from that value.
            int unitNumber = 0;
            Dictionary<int, string> fileDescMap = new Dictionary<int, string>();
            for (int i = 0; i < currentDevices.Length; i ++)
            {
                curDiskMap.Add(currentDevices[i].key, currentDevices[i]);
                if (currentDevices[i].GetType() == typeof(VirtualDisk))
                {
                    VirtualDeviceFileBackingInfo curBackingInfo = currentDevices[i].backing as VirtualDeviceFileBackingInfo;
                    fileDescMap.Add(currentDevices[i].key, curBackingInfo != null ? curBackingInfo.fileName : null);
                    if (unitNumber == currentDevices[i].unitNumber)
                    {
                        unitNumber++;
                    }
                }
            }

            for (int k = 0; k < newConfig.hardware.device.Length; k ++)
            {
                if (newConfig.hardware.device[k].GetType() == typeof(VirtualDisk))
                {
                    VirtualDeviceConfigSpec vdspec = new VirtualDeviceConfigSpec();
                    VirtualDisk virtualDisk = (VirtualDisk)newConfig.hardware.device[k];
                    VirtualDiskFlatVer2BackingInfo backingInfo = newConfig.hardware.device[k].backing as VirtualDiskFlatVer2BackingInfo;
                    // A disk whose key is absent from the current devices is treated as new; disks
                    // that already exist produce no change.
                    if (!curDiskMap.ContainsKey(newConfig.hardware.device[k].key))
                    {
                        // By default the new disk's file is created on the datastore at the path
                        // named in newConfig's backing.
                        vdspec.operation = VirtualDeviceConfigSpecOperation.add;
                        vdspec.operationSpecified = true;

                        vdspec.fileOperation = VirtualDeviceConfigSpecFileOperation.create;
                        vdspec.fileOperationSpecified = true;

                        VirtualDisk vd = new VirtualDisk();

                        VirtualDiskFlatVer2BackingInfo diskfileBacking = new VirtualDiskFlatVer2BackingInfo();
                        diskfileBacking.fileName = backingInfo.fileName;

                        // When addDisks is given, an existing file is attached instead of creating
                        // one. The backing file name is normalized by GetOriDiskName, lowercased
                        // and matched against the end of each entry case-insensitively, so "[ds]
                        // vm/vm1-000002.vmdk" matches "[ds2] restore/vm1.vmdk". With no match the
                        // disk is skipped without using a unit number.
                        if (addDisks != null)
                        {
                            string shortDiskFN = backingInfo.fileName.Substring(backingInfo.fileName.LastIndexOf("/") + 1);
                            shortDiskFN = GetOriDiskName(shortDiskFN).ToLower();

                            string addDisk = addDisks.Find(d => d.ToLower().EndsWith(shortDiskFN));
                            if(string.IsNullOrEmpty(addDisk))
                                continue;
                            diskfileBacking.fileName = addDisk;
                            vdspec.fileOperationSpecified = false;
                            vd.key = virtualDisk.key;
                        }
                        // Every added disk is persistent, whatever mode the source disk had.
                        diskfileBacking.diskMode = "persistent";

                        vd.controllerKey = virtualDisk.controllerKey;

                        vd.unitNumber = unitNumber++;
                        vd.backing = diskfileBacking;
                        vd.capacityInKB = virtualDisk.capacityInKB;
                        vd.controllerKeySpecified = true;
                        vd.unitNumberSpecified = true;

                        // Capacity, controller and provisioning flags are copied from newConfig's
                        // disk, so the new or attached disk keeps the source disk's size and thin
                        // or eager-zeroed settings.
                        diskfileBacking.eagerlyScrub = backingInfo.eagerlyScrub;
                        diskfileBacking.eagerlyScrubSpecified = backingInfo.eagerlyScrubSpecified;
                        diskfileBacking.thinProvisioned = backingInfo.thinProvisioned;
                        diskfileBacking.thinProvisionedSpecified = backingInfo.thinProvisionedSpecified;
                        vdspec.device = vd;
                        deviceChange.Add(vdspec);
                    }
                }
            }
            spec.deviceChange = deviceChange.ToArray();
            return spec;
        }

        /// <summary>
        /// Lists the disks of the VM, or of the object passed in snapsMor when it is given, with
        /// path, UUID, mode and a base name.
        /// </summary>
        public List<VmDiskDesc> GetCurentDiskNames(ManagedObjectReference snapsMor = null)
        {
            // we need the property collector object to do these operations. 
            ManagedObjectReference propCollectorRef = m_SvrUtil.GetSrvConnection().ServiceContent.propertyCollector;

            ObjectContent[] ocs = m_SvrUtil.GetObjectProperties(
                propCollectorRef, snapsMor== null ? m_vmMor : snapsMor,
                new[] { "config.hardware.device" });

            ObjectContent oc = ocs[0];
            DynamicProperty[] dps = oc.propSet;
            VirtualDevice[] virtualDevices = (VirtualDevice[])dps[0].val;
            List<VmDiskDesc> disks = new List<VmDiskDesc>();
            if (virtualDevices.Length == 0)
            {
                return disks;
            }

            foreach (VirtualDevice currDevice in virtualDevices)
            {
  
                if (currDevice.GetType() == typeof(VirtualDisk))
                {
                    VirtualDisk currVirtualDisk = (VirtualDisk)currDevice;
                    VmDiskDesc desc = new VmDiskDesc();
                    if (currVirtualDisk.backing.GetType() == typeof(VirtualDiskRawDiskMappingVer1BackingInfo))
                    {
                        VirtualDiskRawDiskMappingVer1BackingInfo backingInfo = (VirtualDiskRawDiskMappingVer1BackingInfo)currDevice.backing;
                        desc.UUID = backingInfo.uuid;
                        desc.DiskPath = backingInfo.fileName;
                        desc.DiskMode = backingInfo.diskMode;
                    }
                    else
                    {
                        VirtualDiskFlatVer2BackingInfo backingInfo = (VirtualDiskFlatVer2BackingInfo)currDevice.backing;
                        desc.UUID = backingInfo.uuid;
                        desc.DiskPath = backingInfo.fileName;
                        desc.DiskMode = backingInfo.diskMode;
                    }
                    desc.DiskName = desc.DiskPath.Substring(desc.DiskPath.LastIndexOf("/") + 1);
                    // Names longer than 12 characters are checked for a "-NNNNNN.vmdk" tail. For
                    // "vm1-000001.vmdk" the last 12 characters are "-000001.vmdk", which trims to
                    // "000001" and parses to 1, giving the base name "vm1.vmdk". A tail that
                    // parses to 0 keeps the full name, and names of 12 characters or fewer get no
                    // base name.
                    if (desc.DiskName.Length > 12)
                    {
                        string subName = desc.DiskName.Substring(desc.DiskName.Length - 12);
                        subName = subName.Substring(0, subName.Length - 5);
                        if (subName.StartsWith("-"))
                            subName = subName.Substring(1);
                        int vNumber = 0;
                        int.TryParse(subName, out vNumber);
                        if(vNumber == 0)
                            desc.DiskBaseName = desc.DiskName;
                        else
                            desc.DiskBaseName = desc.DiskName.Substring(0, desc.DiskName.Length - 12) + ".vmdk";
                    }
                    disks.Add(desc);

                }
            }
            return disks;
        }
        #endregion

        /// <summary>
        /// Merges the VM's disk chains through a server task; returns an empty string on success,
        /// otherwise the task result or the exception message.
        /// </summary>
        public string ConsolidateVMDisks()
        {
            try
            {

                ManagedObjectReference cdTask = m_SvrUtil.GetSrvConnection().Service.ConsolidateVMDisks_Task(m_vmMor);
                string result = m_SvrUtil.WaitForTask(cdTask);
                if (result == "sucess") return "";
                return result;
 
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// Asks the server to reload the VM; returns an empty string on success or the exception
        /// message.
        /// </summary>
        public string  Reload()
        {
            try
                {
                    m_SvrUtil.GetSrvConnection()._service.Reload(m_vmMor);
                }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "";
        }

        /// <summary>
        /// 设置磁盘UUID
        /// </summary>
        /// <param name="disk">磁盘名称</param>
        /// <param name="uuid">磁盘UUID</param>
        public string SetDiskUUID(string disk,string uuid)
        {
            // Datastore and datacenter are resolved outside the try, so a failure there throws to
            // the caller instead of returning "Error:" text.
            var datastore = VsphereDsPlacementResolver.ResolveDatastorePath(m_SvrUtil, disk);
            var datacenterMor = VsphereDsPlacementResolver.ResolveDatastore(m_SvrUtil, datastore).SdkDatacenterMor;
            try
            {
                ManagedObjectReference vdmMor = m_SvrUtil.GetSrvConnection().ServiceContent.virtualDiskManager;
                // Sets the UUID of the named disk file in its datacenter through the
                // VirtualDiskManager; errors are returned as text prefixed with "Error:".
                m_SvrUtil.GetSrvConnection().Service.SetVirtualDiskUuid(vdmMor, disk, datacenterMor, uuid);
                return "";
            }
            catch (Exception ex)
            {
                return "Error:" + ex.Message;
            }

        }

    }
}
