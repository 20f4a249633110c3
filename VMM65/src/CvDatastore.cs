/*
 * Wraps one vSphere datastore, identified by its managed object reference, and runs
 * datastore-level operations through the shared ServiceUtil connection. Update must succeed first:
 * it fills the name, path, size and backing fields from the datastore summary, and the name is
 * what every "[name] relative" path built later depends on. The listing methods start a
 * datastore-browser search task, wait for it, read the results from the task's info, and turn each
 * FileInfo into a CvDatastoreFile through AppendDir. Folder creation, deletion and file copy
 * resolve a datacenter placement through VsphereDsPlacementResolver and call the file manager,
 * reporting SDK failures as returned text instead of throwing.
 */
using System;
using System.Collections.Generic;
using Vim25Api;
using VMHelper.Logging;
using VMHelper;


namespace VMM65
{
    public class CvDatastore
    {
        /// <summary>
        /// Datastore display name from the summary; it forms the bracketed prefix of every
        /// datastore path built here, and null marks an Update that has not run or has failed.
        /// </summary>
        public string m_strDevName {get;set;}
        public string m_strDevUuid { get; set; }
        public string m_strStoragePath { get; set; }
        public string m_strType { get; set; }
        /// <summary>
        /// Capacity in bytes as reported by the summary; Update derives m_llSizeUsed from it.
        /// </summary>
        public long m_llSizeTotal { get; set; }
        public long m_llSizeUsed { get; set; }

        /// <summary>
        /// m_isNas is only ever set to true, by FetchDeviceInfo on NAS info; m_isISCSI is assigned
        /// there from the VMFS local flag.
        /// </summary>
        public bool m_isNas { get; set; }
        public bool m_isISCSI { get; set; }
        public bool Enabled { get; set; }

        /// <summary>
        /// Filled by FetchDeviceInfo with VMFS extent disk names, or with the NAS remote host
        /// followed by the remote path. The list is appended to and never cleared, so each further
        /// FetchDeviceInfo call adds the same names again.
        /// </summary>
        public List<string> m_deviceNames { get; set; }

        /// <summary>
        /// Every property read and browser lookup in this class is issued against this reference,
        /// which the constructor sets.
        /// </summary>
        public ManagedObjectReference m_datastoreMor;
        
        private ServiceUtil m_svrUtil;

        /// <summary>
        /// Holds the code, HResult and message of the last Update failure; GetErrorInfo hands out
        /// this same instance.
        /// </summary>
        private CErrorInfo m_ErrorInfo;

        /// <summary>
        /// Stores the reference and connection only; no server call is made, so IsValid stays false
        /// until Update succeeds.
        /// </summary>
        public CvDatastore(ManagedObjectReference Mor, ServiceUtil svrUtil)
        {
            m_datastoreMor = Mor;
            m_svrUtil = svrUtil;
            m_ErrorInfo = new CErrorInfo();
            m_deviceNames = new List<string>();
        }

        ~CvDatastore()
        {
        	
        }

        /// <summary>
        /// Returns false when m_strDevName is null, which is the state before Update succeeds and
        /// after Update fails.
        /// </summary>
        public bool IsValid()
        {
            if (m_strDevName == null)
                return false;

            return true;
        }

        public CErrorInfo GetErrorInfo()
        {
            return m_ErrorInfo;
        }


        /// <summary>
        /// Reads the datastore's summary property into the fields, then optionally its info
        /// property through FetchDeviceInfo. Returns 0 on success; on any exception, including one
        /// thrown inside FetchDeviceInfo, it returns 4211, sets m_strDevName to null so IsValid
        /// turns false, and records the type and message in m_ErrorInfo.
        /// </summary>
        public int Update(bool retrieveDeviceInfo = true)
        {
            int iRetVal = 0;
            try
            {
                // Only one object and one property are requested, so the first entry of each array
                // is taken as the summary.
                ObjectContent[] availList = m_svrUtil.GetObjectProperties(null, m_datastoreMor, new string[] { "summary" });

                ObjectContent avail = availList[0];
                DynamicProperty availProperty = avail.propSet[0];
                DatastoreSummary datastoreSummary = (DatastoreSummary)availProperty.val;

                Enabled = datastoreSummary.accessible;
                m_strDevName = datastoreSummary.name;
                m_strStoragePath = datastoreSummary.url;
                m_strType = datastoreSummary.type;
                m_strDevUuid = datastoreSummary.datastore.Value;
                m_llSizeTotal = datastoreSummary.capacity;
                // Used space is derived, e.g. a capacity of 500 GB with 120 GB free gives 380 GB
                // used.
                m_llSizeUsed = m_llSizeTotal - datastoreSummary.freeSpace;

                // Pass false to skip the second server round trip when only the summary fields are
                // needed.
                if (retrieveDeviceInfo) 
                	FetchDeviceInfo();
            }
            catch (Exception e)
            {
                m_strDevName = null;
                iRetVal = 4211;
                String strMsg = "Type: " + e.GetType().ToString() + "; Message: " + e.Message + ";";
                m_ErrorInfo.SetErrorInfo(iRetVal, e.HResult, strMsg);
                CLog.WriteLine("Initiliaze Datastore error! HResult: " + e.HResult + "; " + strMsg);
            }

            return iRetVal;
        }

        
         /// <summary>
         /// Reads the datastore's info property and branches on its runtime type: VMFS info adds
         /// one device name per extent, NAS info adds the remote host and path. Any other info type
         /// leaves the flags and list unchanged. Exceptions are not caught here; when called from
         /// Update they are caught and recorded there.
         /// </summary>
         public void FetchDeviceInfo()
        {
            ObjectContent[] availList = m_svrUtil.GetObjectProperties(null, m_datastoreMor, new string[] { "info" });

            ObjectContent avail = availList[0];
            DynamicProperty availProperty = avail.propSet[0];

            var info = availProperty.val as VmfsDatastoreInfo;
            var nasInfo = availProperty.val as NasDatastoreInfo;
            if (info != null)
            {
                // Any VMFS volume whose local flag is false is flagged here; no other property of
                // the volume is checked.
                m_isISCSI = !info.vmfs.local;
                foreach (var extent in info.vmfs.extent)
                {
                    m_deviceNames.Add(extent.diskName); // use this name to match device name.
                }
            }

            if (nasInfo != null)
            {
                m_isNas = true;
                // use this name to get nas device info.
                m_deviceNames.Add(nasInfo.nas.remoteHost);
                m_deviceNames.Add(nasInfo.nas.remotePath);
            }
        }

        

        /// <summary>
        /// Copies sourceDatatoreFile to filePath on the server with CopyDatastoreFile_Task; no file
        /// content is returned. Each path is mapped to its own datastore and then its datacenter,
        /// so source and target may sit in different datacenters. Returns an empty string on
        /// success, the wait text when it does not match the expected value, or the exception
        /// message.
        /// </summary>
        public string GetFileContentFromDatastore(string sourceDatatoreFile,string filePath)
        {
            try
            {
                ManagedObjectReference fileManager = m_svrUtil.GetSrvConnection().ServiceContent.fileManager;

                CvDatastore sds = VsphereDsPlacementResolver.ResolveDatastorePath(m_svrUtil, sourceDatatoreFile);
                CvDatastore tds = VsphereDsPlacementResolver.ResolveDatastorePath(m_svrUtil, filePath);
                VsphereDsPlacement sourcePlacement = VsphereDsPlacementResolver.ResolveDatastore(m_svrUtil, sds);
                VsphereDsPlacement targetPlacement = VsphereDsPlacementResolver.ResolveDatastore(m_svrUtil, tds);

                // The final true lets the copy overwrite a file already present at the target
                // path.
                ManagedObjectReference taskMor = m_svrUtil.GetSrvConnection().Service.CopyDatastoreFile_Task(fileManager, //specified file manager
                    sourceDatatoreFile,sourcePlacement.SdkDatacenterMor,                         // copy constant disk to ...
                    filePath, targetPlacement.SdkDatacenterMor, true);
                
                var tmpVal=m_svrUtil.WaitForTask(taskMor, false);
                // Success is decided by comparing the WaitForTask string with this exact literal;
                // any other text goes back to the caller as the failure reason.
                if (tmpVal.Equals("sucess"))
                {
                    CLog.WriteLine("copy file success.");
                    return "";
                }
                else
                {
                    CLog.WriteLine("copy file " + sourceDatatoreFile + " failed =>" + tmpVal);
                    return tmpVal;
                }
                
            }
            catch (Exception e)
            {
                return e.Message;
            }
            
        }



        /// <summary>
        /// Lists only the folders at the root of this datastore: the search path is just "[name]"
        /// and AppendSearchResults is called with onlyDirectory true. Needs m_strDevName from
        /// Update. Returns null when the task fails or yields no usable result, and an empty list
        /// when the root holds no folders; a failed browser lookup is not caught.
        /// </summary>
        public List<CvDatastoreFile> ListDirectory() {

            VimPortType service = m_svrUtil.GetSrvConnection().Service;
            // browser for datastore.
            ObjectContent[] objContent = m_svrUtil.GetObjectProperties(null, m_datastoreMor, new string[] { "browser" });
            // The datastore's browser object runs the search; the first property of the first
            // returned object is taken as its reference.
            ManagedObjectReference browser = objContent[0].propSet[0].val as ManagedObjectReference;

            // Requests owner, size, type and modification time for each entry, with folders sorted
            // ahead of files.
            HostDatastoreBrowserSearchSpec browserSpec = new HostDatastoreBrowserSearchSpec();
            browserSpec.details = new FileQueryFlags();
            browserSpec.details.fileOwner = true;
            browserSpec.details.fileSize = true;
            browserSpec.details.fileType = true;
            browserSpec.details.modification = true;
            browserSpec.details.fileOwnerSpecified = true;
            browserSpec.sortFoldersFirst = true;

            string dirPath = "[" + m_strDevName + "]";
            ManagedObjectReference taskMor = service.SearchDatastore_Task(browser, dirPath, browserSpec);
            // Blocks until the task ends or the 10800 limit passed in the wait options runs out.
            var taskResult = m_svrUtil.WaitForTaskResult(taskMor, VsphereTaskWaitOptions.ForSdkTask("datastore-discovery", "VimPortType.SearchDatastore_Task", 10800, false));
            // HResult for the log: 0 on success, else the task's own non-zero HResult, else E_FAIL
            // (0x80004005) when the task gave none or no result came back.
            int taskHResult = taskResult != null && taskResult.Success ? 0 : taskResult?.HResult is int code && code != 0 ? code : unchecked((int)0x80004005);
            CLog.WriteLine(V3StructuredLog.Restore.Completed("datastore-discovery", taskHResult == 0 ? "success" : "failed", taskHResult, null, "VimPortType.SearchDatastore_Task", null, new[] { V3LogField.Value("path", dirPath), V3LogField.Value("datastoreMor", ManagedObjectIdentity(m_datastoreMor)), V3LogField.Value("sdkTask", taskMor == null ? "*" : taskMor.Value), V3LogField.Value("sdkState", taskResult == null ? "missing-result" : taskResult.State) }, taskHResult == 0 || taskResult == null ? null : taskResult.ToDiagnosticText()).ToString());
            if (taskResult == null || !taskResult.Success)
                return null;
           
            // The wait result only tells whether the task succeeded; the search results themselves
            // are read from the task's info property.
            TaskInfo Info = m_svrUtil.GetDynamicProperty(taskMor, "info") as TaskInfo;
            if (Info == null || Info.state != TaskInfoState.success) return null;

            List<CvDatastoreFile> dirs = new List<CvDatastoreFile>();
            // The result can arrive as one results object or as an array of them, so both shapes
            // are handled.
            HostDatastoreBrowserSearchResults val=Info.result as HostDatastoreBrowserSearchResults;
            if (val != null)
            {
            	AppendSearchResults(dirs, val, true);
            	return dirs;	
            }else{
            	HostDatastoreBrowserSearchResults[] vals = Info.result as HostDatastoreBrowserSearchResults[];
            	if (vals == null) return null;
            	
            	foreach (var val2 in vals)
	            {
	            	AppendSearchResults(dirs, val2, true);
	            }
	            return dirs;
            }
        }

        /// <summary>
        /// Searches one folder, or with searchAllSub every folder beneath it through
        /// SearchDatastoreSubFolders_Task. A path without a leading "[" is taken as relative to
        /// this datastore, e.g. "vm1" becomes "[ds1] vm1" when m_strDevName is "ds1". onlyDirectory
        /// keeps only folder entries. Returns null, after logging why, when the task fails, its
        /// info is not in the success state or no search result exists; an empty list means nothing
        /// matched.
        /// </summary>
        public List<CvDatastoreFile> ListSubDirectory(string path, bool onlyDirectory = false, bool searchAllSub = false)
        {
            VimPortType service = m_svrUtil.GetSrvConnection().Service;
            // browser for datastore.
            ObjectContent[] objContent = m_svrUtil.GetObjectProperties(null, m_datastoreMor, new string[] { "browser" });
            ManagedObjectReference browser = objContent[0].propSet[0].val as ManagedObjectReference;

            HostDatastoreBrowserSearchSpec browserSpec = new HostDatastoreBrowserSearchSpec();
            browserSpec.details = new FileQueryFlags();
            browserSpec.details.fileOwner = true;
            browserSpec.details.fileSize = true;
            browserSpec.details.fileType = true;
            browserSpec.details.modification = true;
            browserSpec.details.fileOwnerSpecified = true;
            browserSpec.sortFoldersFirst = true;

            string dirPath = path;
            if (!path.StartsWith("["))
                dirPath = "[" + m_strDevName + "] " + path;

            ManagedObjectReference taskMor = null;
            // Tracks which SDK method was actually called so the wait options and the structured
            // log name the right one.
            string sdkMethod = "VimPortType.SearchDatastore_Task";
            if (searchAllSub)
            {
                taskMor = service.SearchDatastoreSubFolders_Task(browser, dirPath, browserSpec);
                sdkMethod = "VimPortType.SearchDatastoreSubFolders_Task";
            }
            else
            {
                taskMor = service.SearchDatastore_Task(browser, dirPath, browserSpec);
            }

            var taskResult = m_svrUtil.WaitForTaskResult(taskMor,
                VsphereTaskWaitOptions.ForSdkTask("datastore-discovery", sdkMethod, 10800, false));
            int taskHResult = taskResult != null && taskResult.Success ? 0 : taskResult?.HResult is int code && code != 0 ? code : unchecked((int)0x80004005);
            CLog.WriteLine(V3StructuredLog.Restore.Completed("datastore-discovery", taskHResult == 0 ? "success" : "failed", taskHResult, null, sdkMethod, null, new[] { V3LogField.Value("path", dirPath), V3LogField.Value("searchAllSub", searchAllSub), V3LogField.Value("datastoreMor", ManagedObjectIdentity(m_datastoreMor)), V3LogField.Value("sdkTask", taskMor == null ? "*" : taskMor.Value), V3LogField.Value("sdkState", taskResult == null ? "missing-result" : taskResult.State) }, taskHResult == 0 || taskResult == null ? null : taskResult.ToDiagnosticText()).ToString());

            if (taskResult == null || !taskResult.Success)
            {
                CLog.WriteLine("List datastore failed:" + (taskResult == null ? "vSphere task observation returned no result." : taskResult.ToDiagnosticText()));
                return null;
            }

            TaskInfo Info = m_svrUtil.GetDynamicProperty(taskMor, "info") as TaskInfo;
            if (Info == null || Info.state != TaskInfoState.success)
            {
                CLog.WriteLine("List datastore failed:task result is unavailable after successful wait.");
                return null;
            }

            List<CvDatastoreFile> dirs = new List<CvDatastoreFile>();
            var val = Info.result as HostDatastoreBrowserSearchResults;
            if (val != null)
            {
                if (val.file != null)
                {
                    foreach (FileInfo file in val.file)
                    {
                        AppendDir(dirs, onlyDirectory, file, val.folderPath);
                    }
                }
                return dirs;
            }

            var vals = Info.result as HostDatastoreBrowserSearchResults[];
            if (vals == null)
            {
                CLog.WriteLine("List datastore failed:task completed without a datastore search result.");
                return null;
            }

            foreach (var val2 in vals)
            {
                // In the recursive result, entries that are null or hold no files are skipped
                // rather than ending the listing.
                if (val2 == null || val2.file == null)
                {
                    continue;
                }

                foreach (FileInfo file in val2.file)
                {
                    AppendDir(dirs, onlyDirectory, file, val2.folderPath);
                }
            }

            return dirs;
        }

        /// <summary>
        /// Used by ListDirectory: feeds each FileInfo of one results object into AppendDir together
        /// with that object's folder path; a null object or file array adds nothing.
        /// </summary>
        private void AppendSearchResults(List<CvDatastoreFile> dirs, HostDatastoreBrowserSearchResults results, bool onlyDirectory)
        {
            if (results == null || results.file == null)
                return;

            foreach (FileInfo file in results.file)
            {
                AppendDir(dirs, onlyDirectory, file, results.folderPath);
            }
        }
        
        

        /// <summary>
        /// Converts one FileInfo into a CvDatastoreFile and adds it to dirs, unless onlyDirectory
        /// is set and the entry's exact type is not FolderFileInfo.
        /// </summary>
        private void AppendDir(List<CvDatastoreFile> dirs, bool onlyDirectory, FileInfo ret, string folderPath)
        {
            if (! (onlyDirectory && ret.GetType() != typeof(FolderFileInfo)))
            {
                // FullPath joins folder and entry with "/" only when folderPath is non-empty and
                // does not start with "[": folderPath "vm1" with path "a.vmdk" gives "vm1/a.vmdk",
                // while "[ds1] vm1" gives just "a.vmdk". CreateTime holds the modification time as
                // DateTime ticks.
                CvDatastoreFile dir = new CvDatastoreFile()
                {
                    CreateTime = ret.modification.Ticks,
                    FileSize = ret.fileSize,
                    Owner = ret.owner,
                    Path = ret.path,
                    FullPath = string.IsNullOrEmpty(folderPath) || folderPath.StartsWith("[") ? ret.path : folderPath + "/" + ret.path,
                };

                // Types are compared exactly, so any FileInfo subclass other than these four
                // leaves category unset.
                if (ret.GetType() == typeof(FolderFileInfo))
                    dir.category = "Folder";
                if (ret.GetType() == typeof(FileInfo))
                    dir.category = "File";
                if (ret.GetType() == typeof(VmConfigFileInfo))
                    dir.category = "cfg";
                if (ret.GetType() == typeof(VmDiskFileInfo))
                    dir.category = "Disk";

                dirs.Add(dir);
            }
        }

        // create a sub-folder.
        // ref: http://pubs.vmware.com/vi3/sdk/ReferenceGuide/vim.host.DatastoreBrowser.html
        // ignoreCreate if true, means only get the folder name. no need to create it.
        public string CreateFolder(string fn, out string factName,bool ignoreCreate=false, string defaultDirName= "dortavikInstantRecovery_migrate")
        {
            factName = fn;
            var service = m_svrUtil.GetSrvConnection().Service;
            var fileManager = m_svrUtil.GetSrvConnection().ServiceContent.fileManager;

            string path = fn;
            string findName = fn;
            try
            {
                CLog.WriteLine("prepare create folder:"+factName);

                string tmpName = fn;
                if (!fn.StartsWith("[" + m_strDevName + "]")) path = "[" + m_strDevName + "] " + fn;
                else
                {
                    tmpName = tmpName.Substring(tmpName.IndexOf(" ") + 1).Trim();
                }

                // Only root folders are compared, as ListDirectory returns nothing else; a failed
                // listing counts as no folders, so the plain name is then used.
                var cs = ListDirectory();
                if (cs == null) cs = new List<CvDatastoreFile>();
                findName = tmpName;
                // At most 999 names are checked; if every one exists, the loop ends with 999
                // appended and that last name is not checked.
                for (var i = 1; i < 1000; i++)
                {
                    var fi = cs.Find(d => d.category == "Folder" && d.FullPath == findName);
                    if (fi == null)
                    {
                        break;
                    }
                    findName = tmpName + i.ToString();
                }
            }
            catch (Exception ex)
            {
                var err = "Error:Create datastore subfolder:" + path + " Ex:" + ex.Message;
                CLog.WriteLine(err);
                return err;
            }

            try
            {
                factName = findName;

                if (!ignoreCreate)
                {
                    // The folder is created under this datastore's prefix using the chosen name.
                    path = "[" + m_strDevName + "] " + findName;
                    CLog.WriteLine("finally create folder:" + findName);
                    VsphereDsPlacement placement = VsphereDsPlacementResolver.ResolveDatastore(m_svrUtil, this);
                    // The final true asks the server to create any missing parent folders as well.
                    service.MakeDirectory(fileManager, path, placement.SdkDatacenterMor, true);
                }

                return findName;
            }
            catch (Exception e)
            {
                string err = "Error:Create datastore subfolder:" + path + " failed:" + e.Message;
                CLog.WriteLine(err);
                return err;
            }
        }

        /// <summary>
        /// Resolves the placement for this datastore before entering the other overload, outside
        /// its try block, so resolution errors reach the caller as exceptions.
        /// </summary>
        internal string CreateRestoreFolderExact(string folderName, int taskId)
        {
            return CreateRestoreFolderExact(folderName, taskId, VsphereDsPlacementResolver.ResolveDatastore(m_svrUtil, this));
        }

        /// <summary>
        /// Creates folderName exactly as given, with no search for a free name. The placement is
        /// first validated against this datastore's reference; a rejection there is reported like a
        /// MakeDirectory failure, with code 4233 and "*" as the datacenter in the logs, since
        /// datacenterMor is still null. Returns an empty string on success or text starting
        /// "Error:".
        /// </summary>
        internal string CreateRestoreFolderExact(string folderName, int taskId, VsphereDsPlacement placement)
        {
            VimPortType service = m_svrUtil.GetSrvConnection().Service;
            ManagedObjectReference fileManager = m_svrUtil.GetSrvConnection().ServiceContent.fileManager;

            string path = folderName;
            if (!path.StartsWith("[", StringComparison.Ordinal))
                path = "[" + m_strDevName + "] " + path;

            ManagedObjectReference datacenterMor = null;
            try
            {
                VsphereDsPlacementResolver.ValidateDatastore(placement, m_datastoreMor);
                datacenterMor = placement.SdkDatacenterMor;
                service.MakeDirectory(fileManager, path, datacenterMor, true);
                CLog.WriteLine(V3StructuredLog.Restore.Completed("vm-directory-create", "success", 0, null, "VimPortType.MakeDirectory", null, null, "path=" + path + ", datastoreMor=" + ManagedObjectIdentity(m_datastoreMor) + ", datacenterMor=" + ManagedObjectIdentity(datacenterMor)).ToString());
                return string.Empty;
            }
            catch (Exception e)
            {
                int hr = 4233;
                string diagnostic = e.GetType().Name + ": " + e.Message;
                // The failure is recorded as the current failure step, as a CFunLog failure
                // record, and as a log line.
                CFunLog.SetFailureStep(V3StructuredLog.Restore.Completed("vm-directory-create", "failed", hr, null, "VimPortType.MakeDirectory", null, null, diagnostic + "; path=" + path + ", datastoreMor=" + ManagedObjectIdentity(m_datastoreMor) + ", datacenterMor=" + ManagedObjectIdentity(datacenterMor)));
                CFunLog.RecordFailure("VimPortType.MakeDirectory", hr, e.Message, diagnostic, CFunLog.Args(CFunLog.Mask, path, CFunLog.Mask, true));
                CLog.WriteLine(V3StructuredLog.Restore.Completed("vm-directory-create", "failed", hr, null, "VimPortType.MakeDirectory", null, null, diagnostic + "; path=" + path + ", datastoreMor=" + ManagedObjectIdentity(m_datastoreMor) + ", datacenterMor=" + ManagedObjectIdentity(datacenterMor)).ToString());
                return "Error:Create datastore subfolder:" + path + " failed:" + e.Message;
            }
        }

        /// <summary>
        /// Formats a reference as "type:value" for logs, e.g. "Datastore:datastore-12"; a null
        /// reference gives "*" and a null part becomes empty.
        /// </summary>
        private static string ManagedObjectIdentity(ManagedObjectReference managedObject)
        {
            return managedObject == null ? "*" : (managedObject.type ?? string.Empty) + ":" + (managedObject.Value ?? string.Empty);
        }

        /// <summary>
        /// Creates folderName on this datastore, adding the prefix unless it starts with "[",
        /// without the free-name search of the other overload. Returns an empty string or text
        /// starting "Error:".
        /// </summary>
        public string CreateFolder(string folderName)
        {
            var service = m_svrUtil.GetSrvConnection().Service;
            var fileManager = m_svrUtil.GetSrvConnection().ServiceContent.fileManager;

            try
            {
                string path = folderName;
                if (!path.StartsWith("[")) path = "[" + m_strDevName + "] " + path;
                CLog.WriteLine("finally create folder:" + path);
                VsphereDsPlacement placement = VsphereDsPlacementResolver.ResolveDatastore(m_svrUtil, this);
                service.MakeDirectory(fileManager, path, placement.SdkDatacenterMor, true);
                return "";
            }
            catch (Exception e)
            {
                string err = "Error:Create datastore subfolder:" + folderName + " failed:" + e.Message;
                CLog.WriteLine(err);
                return err;
            }
        }

        /// <summary>
        /// Starts DeleteDatastoreFile_Task and returns an empty string as soon as the task exists,
        /// without waiting, so an empty result does not mean the item is gone; DeleteFolderAndWait
        /// reports the task outcome.
        /// </summary>
        public string DeleteFolder(string fn, bool isFile = false)
        {
            VimPortType service = m_svrUtil.GetSrvConnection().Service;
            ManagedObjectReference fileManager = m_svrUtil.GetSrvConnection().ServiceContent.fileManager;

            // fn keeps its own prefix only when it starts with this datastore's bracketed name,
            // ignoring case; any other text, even one starting with "[", gets the prefix added.
            string path = "[" + m_strDevName + "] " + fn;
            if (fn.ToLower().StartsWith(("[" + m_strDevName + "]").ToLower())) path = fn;
            try
            {
                VsphereDsPlacement placement = VsphereDsPlacementResolver.ResolveDatastore(m_svrUtil, this);
                var taskMor = service.DeleteDatastoreFile_Task(fileManager, path, placement.SdkDatacenterMor);
                return "";
            }
            catch (Exception ex)
            {
                CLog.WriteLine("delete datastore folder/file failed:" + ex.Message);
                return "delete datastore folder/file failed:" + ex.Message;
            }
        }

        internal string DeleteFolderAndWait(string fn)
        {
            return DeleteFolderAndWait(fn, VsphereDsPlacementResolver.ResolveDatastore(m_svrUtil, this));
        }

        /// <summary>
        /// Validates the placement against this datastore, deletes the item, waits for the task and
        /// logs the outcome as a resource-cleanup step. Returns an empty string only when the task
        /// succeeded, otherwise "delete datastore folder failed: " followed by the task diagnostics
        /// or the exception message.
        /// </summary>
        internal string DeleteFolderAndWait(string fn, VsphereDsPlacement placement)
        {
            VimPortType service = m_svrUtil.GetSrvConnection().Service;
            ManagedObjectReference fileManager = m_svrUtil.GetSrvConnection().ServiceContent.fileManager;

            string path = "[" + m_strDevName + "] " + fn;
            if (fn.StartsWith("[" + m_strDevName + "]", StringComparison.OrdinalIgnoreCase)) path = fn;

            ManagedObjectReference datacenterMor = null;
            ManagedObjectReference taskMor = null;
            try
            {
                VsphereDsPlacementResolver.ValidateDatastore(placement, m_datastoreMor);
                datacenterMor = placement.SdkDatacenterMor;
                taskMor = service.DeleteDatastoreFile_Task(fileManager, path, datacenterMor);
                var taskResult = m_svrUtil.WaitForTaskResult(taskMor,
                    VsphereTaskWaitOptions.ForSdkTask("resource-cleanup", "VimPortType.DeleteDatastoreFile_Task", 10800, false));
                int taskHResult = taskResult != null && taskResult.Success ? 0 : taskResult?.HResult is int code && code != 0 ? code : unchecked((int)0x80004005);
                CLog.WriteLine(V3StructuredLog.Restore.Completed("resource-cleanup", taskHResult == 0 ? "success" : "failed", taskHResult, null, "VimPortType.DeleteDatastoreFile_Task", null, new[] { V3LogField.Value("path", path), V3LogField.Value("datastoreMor", ManagedObjectIdentity(m_datastoreMor)), V3LogField.Value("datacenterMor", ManagedObjectIdentity(datacenterMor)), V3LogField.Value("sdkTask", taskMor == null ? "*" : taskMor.Value), V3LogField.Value("sdkState", taskResult == null ? "missing-result" : taskResult.State) }, taskHResult == 0 || taskResult == null ? null : taskResult.ToDiagnosticText()).ToString());
                string resultText = taskResult == null ? "vSphere task observation returned no result." : taskResult.ToDiagnosticText();
                return taskResult != null && taskResult.Success ? string.Empty : "delete datastore folder failed: " + resultText;
            }
            catch (Exception ex)
            {
                // An exception with an HResult of 0 is logged as E_FAIL, so a failure is never
                // recorded with code 0.
                CLog.WriteLine(V3StructuredLog.Restore.Completed("resource-cleanup", "failed", ex.HResult == 0 ? unchecked((int)0x80004005) : ex.HResult, null, "VimPortType.DeleteDatastoreFile_Task", null, new[] { V3LogField.Value("path", path), V3LogField.Value("datastoreMor", ManagedObjectIdentity(m_datastoreMor)), V3LogField.Value("datacenterMor", ManagedObjectIdentity(datacenterMor)), V3LogField.Value("sdkTask", taskMor == null ? "*" : taskMor.Value), V3LogField.Value("sdkState", "exception") }, ex.GetType().Name + ": " + ex.Message).ToString());
                return "delete datastore folder failed: " + ex.Message;
            }
        }
    }    
}
