/*
 * Restores a backup as a new virtual machine on an ESXi host, and scans today's newest job log for
 * the VM for disk-encoding or disk-space errors. Both public entry points feed one core routine;
 * the image-based one first validates an exact restore image and defaults the chain to that image.
 * The core lists datastores, connects a UNC backup share when needed, mounts the chosen image
 * through a differencing disk in a per-task workspace, and reads config.aci into a source
 * snapshot. It then picks a datastore and a free-SSH or paid-SDK provider, builds an execution
 * plan, and hands it to a coordinator that provisions the VM, restores it and cleans up locally.
 * Failures break out of a do/while(false) block with retCode and m_ErrorInfo set, and shared
 * cleanup, progress reporting and share disconnection follow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using RPC.CMN;
using System.Linq;
using RPC.TASK;
using System.Configuration;
using Vim25Api;
using VDDKWrapper;
namespace VMM65
{
    public partial class VhdOperater
    {
        #region
        /// <summary>
        /// 检查编码错误
        /// </summary>
        /// <param name="strNewVmName"></param>
        /// <returns></returns>
        private bool CheckEncodeError(string strNewVmName)
        {
            // Any exception here, such as a missing log folder or an unreadable file, is caught
            // and reported as "no encoding error", so a log problem does not change the caller's
            // result.
            try
            {
                // The log folder sits beside the application folder: for a base directory
                // C:\App\bin\ the trailing backslash is stripped first so LastIndexOf finds the
                // separator before "bin", giving C:\App and then C:\App\Log\Vmbackup. A path with
                // no backslash makes Substring throw, which the catch turns into false.
                string logPath = AppDomain.CurrentDomain.BaseDirectory;
                if (logPath.EndsWith(@"\"))
                    logPath = logPath.Substring(0, logPath.Length - 1);
                logPath = logPath.Substring(0, logPath.LastIndexOf(@"\"));
                logPath += @"\Log\Vmbackup";
                // The pattern is the VM name, an underscore, today's local date as eight digits,
                // then any suffix ending in .log, so logs from earlier days are never read.
                List<string> logFileList = Directory.GetFiles(logPath, strNewVmName + "_" + DateTime.Now.ToString("yyyyMMdd") + "*.log").ToList();

                if (logFileList.Count > 0)
                {
                    // The file whose name sorts last is read. It is the newest log only when the
                    // part after the date sorts in time order.
                    List<string> logFileListOrdered = logFileList.OrderByDescending(f => f).ToList();
                    string logfile = logFileListOrdered[0];
                    string[] lines = File.ReadAllLines(logfile);
                    foreach (string strTemp in lines)
                    {
                        // Each line is checked in turn against three markers, and the scan stops
                        // at the first line that matches.
                        if (strTemp.IndexOf("DiskLib error 61") > 0 || strTemp.IndexOf("Disk encoding error") >= 0 || strTemp.IndexOf("encoding error") > 0)
                        {
                            CLog.WriteLine("Check log,Disk encoding error.");
                            return true;
                        }
                    }
                }
                // Reached both when no log exists for today and when the newest log has no marker.
                return false;

            }
            catch(Exception ex)
            {
                CLog.WriteLine("parse log error:" + ex.Message);
                return false;
            }
           
        }

        /// <summary>
        /// Returns 4253 when today's newest log for the VM contains " Error 8 ". Otherwise it
        /// returns the caller's error code unchanged, including when the log cannot be read, so
        /// callers can pass their current code in and have it replaced only when disk space was the
        /// cause.
        /// </summary>
        private int CheckDiskSpace(string strNewVmName, int error)
        {
            try
            {
                // Same log folder derivation as in CheckEncodeError: the parent of the base
                // directory plus \Log\Vmbackup.
                string logPath = AppDomain.CurrentDomain.BaseDirectory;
                if (logPath.EndsWith(@"\"))
                    logPath = logPath.Substring(0, logPath.Length - 1);
                logPath = logPath.Substring(0, logPath.LastIndexOf(@"\"));
                logPath += @"\Log\Vmbackup";
                List<string> logFileList = Directory.GetFiles(logPath, strNewVmName + "_" + DateTime.Now.ToString("yyyyMMdd") + "*.log").ToList();

                if (logFileList.Count > 0)
                {
                    // As above, only the log whose name sorts last is scanned.
                    List<string> logFileListOrdered = logFileList.OrderByDescending(f => f).ToList();
                    string logfile = logFileListOrdered[0];
                    string[] lines = File.ReadAllLines(logfile);
                    foreach (string strTemp in lines)
                    {
                        // The spaces on both sides stop longer codes such as "Error 80" or "Error
                        // 81" from matching.
                        if (strTemp.IndexOf(" Error 8 ") > 0)
                        {
                            CLog.WriteLine("Check log,Error 8, disk space no enough.");
                            // Only the message text of m_ErrorInfo is overwritten, not its code.
                            // The caller gets 4253 through the return value.
                            m_ErrorInfo.m_strErrorInfo = "[CheckDiskSpace] Check log,Error 8, disk space no enough.";
                            return 4253;
                        }
                        
                    }
                }
                // No match, or no log for today: the incoming code passes through.
                return error;

            }
            catch (Exception ex)
            {
                CLog.WriteLine("parse log error:" + ex.Message);
                return error;
            }

        }

        /// <summary>
        /// Applies the same mapping as the log scan, but to a code: 8 becomes 4253, while 0 and
        /// every other value are returned as given.
        /// </summary>
        internal static int ClassifyDiskTransferError(int error)
        {
            return error == 8 ? 4253 : error;
        }
        #endregion
        #region NewVM

        /// <summary>
        /// Passes null as the exact image path, so the core selects the image by legacy prefix from
        /// strBackupPath. The core clears listVerPaths and refills it with the mounted volume path,
        /// so the caller's list is changed.
        /// </summary>
        public int RestoreNewVmPlanned(CvExsi vExsi, string strThumbprint, string strSubUuid, string strNewVmName, string strDatestoreName, string strBackupPath, List<string> listVerPaths, int newCpus, Int64 newMemorySize, string strUserName, string strPW)
        {
            return RestoreNewVmPlannedCore(vExsi, strThumbprint, strSubUuid, strNewVmName, strDatestoreName, strBackupPath, listVerPaths, newCpus, newMemorySize, strUserName, strPW, null);
        }

        /// <summary>
        /// Checks the exact restore image before anything else, so a bad image fails with 4260
        /// before task state, datastore listing or share connection begin. On that path the task
        /// callback is not called.
        /// </summary>
        public int RestoreNewVmPlannedFromImage(
            CvExsi targetEsxi,
            string thumbprint,
            string sourceUuid,
            string targetVmName,
            string targetDatastore,
            string restoreImagePath,
            IList<string> imageChainPaths,
            int newCpus,
            Int64 newMemorySize,
            string storageUserName,
            string storagePassword)
        {
            // The core selects this same path again with SelectExact, because it is passed in as
            // exactRestoreImagePath.
            VmRestoreImageSelectionResult selected = VmRestoreImageSelector.SelectExact(restoreImagePath);
            if (!selected.Success)
            {
                int selectionCode = 4260;
                m_ErrorInfo.SetErrorInfo(selectionCode, 0, selected.ErrorMessage);
                // Records the failure under the restore-point-mount stage, with the selector's own
                // error code and message joined by a colon.
                CFunLog.SetFailureStep(VMHelper.Restore.RestoreStageLog.Create(
                    "restore-point-mount",
                    "failed",
                    selectionCode,
                    "restore-point-mount",
                    null,
                    selected.ErrorCode + ": " + selected.ErrorMessage));
                return selectionCode;
            }

            // Copies the caller's chain, so the core's Clear and Add on listVerPaths never touch
            // the caller's list. A null or empty chain becomes a one-element chain of the selected
            // image.
            List<string> chain = imageChainPaths == null
                ? new List<string>()
                : new List<string>(imageChainPaths);
            if (chain.Count == 0)
                chain.Add(selected.ImagePath);
            // selected.ImagePath is passed both as the backup path and as the exact path, so the
            // core's UNC share check looks at the image path itself.
            return RestoreNewVmPlannedCore(
                targetEsxi,
                thumbprint,
                sourceUuid,
                targetVmName,
                targetDatastore,
                selected.ImagePath,
                chain,
                newCpus,
                newMemorySize,
                storageUserName,
                storagePassword,
                selected.ImagePath);
        }

        private int RestoreNewVmPlannedCore(CvExsi vExsi, string strThumbprint, string strSubUuid, string strNewVmName, string strDatestoreName, string strBackupPath, List<string> listVerPaths, int newCpus, Int64 newMemorySize, string strUserName, string strPW, string exactRestoreImagePath)
        {
            // inPara holds the connection details and state that the coordinator callbacks
            // capture. A flag they set, such as localCleanupHandled, is therefore visible after
            // Execute returns.
            InParaData inPara = new InParaData();
            inPara.vExsi = vExsi;
            inPara.bim = this;
            inPara.strThumbprint = strThumbprint;
            inPara.strUserName = strUserName;
            inPara.strPW = strPW;
            inPara.strSubUuid = strSubUuid;
            //Log the current version information of the interface. First, confirm whether the external interface has been updated.
            MappingID();
            CLog.WriteLine("vmm65 ver:" + codeVer);
            #region 预校验恢复环境        
            // This one flag decides the backend label, whether a FreeEsxiHelper is created, and
            // later the provider kind used for the execution policy.
            inPara.isFreeESXi = inPara.vExsi.m_bFree; 
            string managementBackend = inPara.isFreeESXi ? "FreeSsh" : "PaidSdk";
            // The same log context is passed to the plan builder and to both cleanup paths, so
            // their log lines share one context.
            VMHelper.Restore.RestoreV3LogContext restoreLogContext = RequireRestoreLogContext(managementBackend);
            int retCode = 0; //0 success; > 0 other error
            // volumeCount stays 0 until the source snapshot loads, and it is only used in the
            // RecordReturn arguments.
            int volumeCount = 0;
            m_svrUtil.StartTask();
            inPara.strNasPath = "";
            CVirtualMachine pCurrentVm = null;
            freeEsxi = inPara.isFreeESXi ? new FreeEsxiHelper(m_svrUtil, m_ErrorInfo) : null;
            // Datastores are listed once, before the main block. A non-empty Item1 is the error
            // text, and Item2 is the list that FindRestoreDatastore searches later.
            Tuple<string,List<CvDatastore>> getDatastoreRet = vExsi.ListDatastore(false);
            if(!string.IsNullOrEmpty(getDatastoreRet.Item1))
            {
                // This early failure returns directly: no callback result, no progress report and
                // no share disconnect, since nothing has been connected yet.
                m_ErrorInfo.SetErrorInfo(4257, 0, "[Vhd:RestoreNewVM.1] List datastore failed:" + getDatastoreRet.Item1);
                CFunLog.SetFailureStep(VMHelper.Restore.RestoreStageLog.Create(
                    "vm-create-or-register",
                    "failed",
                    m_ErrorInfo.m_nErrorCode,
                    "datastore-discovery",
                    null,
                    getDatastoreRet.Item1));
                CFunLog.RecordReturn("RestoreNewVmPlanned", m_ErrorInfo.m_nErrorCode, CFunLog.Args(CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, "VersionCount:" + (listVerPaths == null ? 0 : listVerPaths.Count), "DiskCount:" + volumeCount, newCpus, newMemorySize, CFunLog.Mask, CFunLog.Mask));

                return m_ErrorInfo.m_nErrorCode;
            }

            // These are set before the try so the cleanup after it can tell what was prepared.
            // Empty strings mean there is no workspace or differencing disk to remove.
            inPara.tmpRestoreDir = "";
            VmRestoreVolumeWorkspace workspace = null;
            inPara.localCleanupHandled = false;
            string savedisk = "";
            string strMountedPath = "";
            #endregion

            #region 恢复准备   
            try
            {
                // The do/while(false) lets each failure break straight to the shared cleanup,
                // result reporting and disconnect code below the try.
                do
                {
                    // A new wrapper per restore, named after the new VM. Its task total size is
                    // read once the restore succeeds.
                    m_wrapprer = new CVDDkOperater(strNewVmName);
                    if (m_callBack != null)
                    {
                        // The total size starts at 100, so completed size works as a percentage
                        // until the real total replaces it at the end.
                        m_callBack.SetTaskItemStat(m_iTaskId, inPara.strSubUuid, (emTaskStat)emTaskStat.STARTING);
                        m_callBack.SetTaskItemTotalSize(m_iTaskId, inPara.strSubUuid, 100);
                    }
                    //mount nas
                    if (strBackupPath[0] == '\\' && strBackupPath[1] == '\\')
                    {
                        //2 connect nas share folder
                        if (!m_externalRemotePathAccess)
                        {
                            // The share is connected with the caller's credentials only when
                            // remote access is not managed externally. A non-zero code stops the
                            // restore before any workspace exists.
                            m_ErrorInfo.m_nErrorCode = InlineConnectRemotePath(strBackupPath, inPara.strUserName, inPara.strPW);
                            if (m_ErrorInfo.m_nErrorCode != 0)
                            {
                                // The code just stored in m_ErrorInfo is read back as the task
                                // result.
                                retCode = m_ErrorInfo.GetErrorCode();
                                m_ErrorInfo.m_strErrorInfo = "[Vhd:RestoreNewVM.2] connect to remote path failed.";
                                break;
                            }
                        }
                        // Set for both connection modes. It is passed to RestoreProvisionedVm and
                        // decides whether DisConnectRemotePath runs at the end.
                        inPara.strNasPath = strBackupPath;
                    }
                    // The workspace is rooted at this task's "res" mount point. It supplies the
                    // temporary directory, the differencing disk path, and later the mounted
                    // volume and file resolution.
                    workspace = VmRestoreVolumeWorkspace.Create(GetMountPoint(m_iTaskId, "res"));

                    inPara.tmpRestoreDir = workspace.TemporaryDirectory;
                    if (!Directory.Exists(inPara.tmpRestoreDir))
                        Directory.CreateDirectory(inPara.tmpRestoreDir);
                    strMountedPath = string.Empty;
                    // A null exact path, from the legacy entry point, selects by prefix from
                    // strBackupPath. Otherwise the exact path is validated again.
                    VmRestoreImageSelectionResult selectedImage = exactRestoreImagePath == null
                        ? VmRestoreImageSelector.SelectLegacyPrefix(strBackupPath)
                        : VmRestoreImageSelector.SelectExact(exactRestoreImagePath);
                    if (!selectedImage.Success)
                    {
                        retCode = 4260;
                        m_ErrorInfo.SetErrorInfo(retCode, 0, selectedImage.ErrorCode
                            + ": " + selectedImage.ErrorMessage);
                        CFunLog.SetFailureStep(VMHelper.Restore.RestoreStageLog.Create(
                            "restore-point-mount",
                            "failed",
                            retCode,
                            "restore-point-mount",
                            null,
                            m_ErrorInfo.GetErrorInfo()));
                        break;
                    }
                    string restoreImagePath = selectedImage.ImagePath;
                    // savedisk is assigned before mounting so that, if mounting fails, the
                    // post-block cleanup still knows which differencing disk to remove.
                    savedisk = workspace.DifferencingDiskPath;
                    int createMountCode = 0;
                    // A failed mount always ends with 4260. The generic message is written only
                    // when createMountCode is 1; otherwise whatever CreateAndMountDisk left in
                    // m_ErrorInfo is kept and logged.
                    if (!CreateAndMountDisk(savedisk, restoreImagePath, ref strMountedPath, out createMountCode))
                    {
                        retCode = 4260;
                        if (createMountCode == 1
                            || retCode == 0)
                        {
                            retCode = 4260;
                            m_ErrorInfo.SetErrorInfo(retCode, 0, "[Vhd:RestoreNewVM.3] create and mnt disk failed.");
                        }
                        CFunLog.SetFailureStep(VMHelper.Restore.RestoreStageLog.Create(
                            "restore-point-mount",
                            "failed",
                            retCode,
                            "restore-point-mount",
                            null,
                            m_ErrorInfo.GetErrorInfo()));
                        break;
                    }
                    // After the workspace adopts the volume, strMountedPath is read back from it,
                    // and every later path uses the workspace's value.
                    workspace.UseMountedVolume(strMountedPath);
                    strMountedPath = workspace.MountedVolumePath;

                    // The version list is replaced by the single mounted volume path. Through the
                    // image entry point this is the private copy.
                    listVerPaths.Clear();
                    listVerPaths.Add(strMountedPath);
                    CLog.WriteLine(VMHelper.Restore.RestoreStageLog.Format(
                        "restore-point-mount",
                        "success",
                        0,
                        "restore-point-mount"));
                    // Cancellation is checked once the mount is done. A cancelled task is still
                    // cleaned up below, but ERROR_TASK_CANCELED keeps it out of RecordReturn.
                    if (m_status == (int)emTaskStat.ABORTED)
                    {
                        retCode = (int)emTaskResult.ERROR_TASK_CANCELED;   
                        m_ErrorInfo.SetErrorInfo((int)emTaskResult.ERROR_TASK_CANCELED, 0, "task has been cancel");
                        break;
                    }
            #endregion
                    #region 读取备份文件中的配置信息config.aci
                
                    VirtualMachineConfigInfo  vmConfigInfo = null;
                    ArrayList volList = new ArrayList();
                    // config.aci is resolved inside the mounted restore point, not on the backup
                    // path.
                    string strConfigFile = workspace.Resolve("config.aci");
                    // On failure the code is whatever ReadVmCongfigInfo stored in m_ErrorInfo.
                    if(!ReadVmCongfigInfo(strConfigFile, ref vmConfigInfo))
                    {
                        retCode = m_ErrorInfo.GetErrorCode();
                        CFunLog.SetFailureStep(VMHelper.Restore.RestoreStageLog.Create(
                            "restore-point-mount",
                            "failed",
                            retCode,
                            "source-config-read",
                            null,
                            m_ErrorInfo.GetErrorInfo()));
                        break;
                    }
                    CLog.WriteLine(VMHelper.Restore.RestoreStageLog.Format(
                        "restore-point-mount",
                        "success",
                        0,
                        "source-config-read"));

                    // The snapshot combines the mounted volume with the parsed configuration, and
                    // its disk list sets volumeCount.
                    VmRestoreSourceSnapshotLoadResult sourceSnapshot = new VmRestoreSourceSnapshotLoader().Load(
                        strMountedPath,
                        vmConfigInfo);
                    if (!sourceSnapshot.Success)
                    {
                        retCode = 4218;
                        string error = sourceSnapshot.ErrorCode + ": " + sourceSnapshot.ErrorMessage;
                        m_ErrorInfo.SetErrorInfo(retCode, 0, error);
                        CFunLog.SetFailureStep(VMHelper.Restore.RestoreStageLog.Create(
                            "source-config-read",
                            "failed",
                            retCode,
                            "source-snapshot-load",
                            null,
                            error));
                        break;
                    }
                    volumeCount = sourceSnapshot.Snapshot.Disks.Count;
                    // Only warnings with the not-found-in-config code are logged. Warnings with
                    // any other code are not written here.
                    foreach (var warning in sourceSnapshot.Warnings.Where(
                        item => item.Code == VmRestoreSourceSnapshotLoader.V5011NotFoundInConfigCode))
                    {
                        CLog.WriteLine(VMHelper.Restore.RestoreStageLog.Format(
                            "source-config-read",
                            "warning",
                            0,
                            "source-snapshot-load",
                            null,
                            warning.Code + ": " + warning.Message));
                    }
                    CLog.WriteLine(VMHelper.Restore.RestoreStageLog.Format(
                        "source-config-read",
                        "success",
                        0,
                        "source-snapshot-load",
                        null,
                        "source=config.aci"));
                    #endregion

                    #region 开始执行恢复 
          
                    // With no datastore given, the name comes from the backup's configuration:
                    // first the first datastore URL, e.g. "/vmfs/volumes/ds1/" becomes
                    // "/vmfs/volumes/ds1" once the trailing slash is removed.
                    if (String.IsNullOrEmpty(strDatestoreName))
                    {
                        if (vmConfigInfo.datastoreUrl.Length > 0)
                        {
                            //Only need to ganrantee that this datastore is available
                            strDatestoreName = vmConfigInfo.datastoreUrl[0].url;
                            //去掉末尾的"\"或”/“
                        
                            if (strDatestoreName.Substring(strDatestoreName.Length - 1, 1).Equals("\\") || strDatestoreName.Substring(strDatestoreName.Length - 1, 1).Equals("/"))
                            {
                                strDatestoreName = strDatestoreName.Substring(0, strDatestoreName.Length - 1);
                            }

                        }
                        else
                        {
                            //get datastore from configinfo file hardware infomation
                            foreach (VirtualDevice vdev in vmConfigInfo.hardware.device)
                            {
                                // Otherwise each device whose exact type is VirtualDisk is read.
                                // The name between the brackets of its backing file, e.g. "ds1"
                                // from "[ds1] vm/vm.vmdk", is taken, and the last disk in the list
                                // wins. A backing that is not VirtualDiskFlatVer2BackingInfo
                                // throws on the cast and ends in the catch with 4200.
                                if (vdev.GetType() == typeof(VirtualDisk))
                                {
                                    VirtualDisk disk = (VirtualDisk)vdev;
                                    VirtualDiskFlatVer2BackingInfo vfInfo = (VirtualDiskFlatVer2BackingInfo)vdev.backing;
                                    strDatestoreName = vfInfo.fileName.Substring(1, vfInfo.fileName.IndexOf("]") - 1);
                                }
                            }
                        }
                    }
                  
                    // The name is looked up in the list fetched at the start. No match ends the
                    // restore with ERROR_DATASTORE_NOTEXIST.
                    CvDatastore datastoreRet = FindRestoreDatastore(getDatastoreRet.Item2, strDatestoreName);
                    if (datastoreRet == null)
                    {
                        retCode =  (int)emTaskResult.ERROR_DATASTORE_NOTEXIST;
                        m_ErrorInfo.SetErrorInfo((int)emTaskResult.ERROR_DATASTORE_NOTEXIST, 0, "[Vhd:RestoreNewVM.4] Specification datastore path does not exist.");
                        CFunLog.SetFailureStep(VMHelper.Restore.RestoreStageLog.Create(
                            "vm-create-or-register",
                            "failed",
                            m_ErrorInfo.m_nErrorCode,
                            "datastore-select",
                            null,
                            m_ErrorInfo.GetErrorInfo()));
                        break;
                    }
                    // Runs before the target spec is built, which reads m_restoreCaseSeed for the
                    // target server and host UUIDs.
                    IdentifyRestoreCase(sourceSnapshot.Snapshot, datastoreRet);

                    // The user's CPU and memory values become overrides that the plan builder
                    // applies on top of the source snapshot.
                    VmRestoreConfigurationOverrides restoreOverrides =
                        VmRestoreConfigurationOverrides.FromUserInput(newCpus, newMemorySize);
                    // The provider kind comes from the same free-ESXi flag that chose the backend
                    // label.
                    VmRestoreProviderKind providerKind =
                        VmRestoreExecutionPolicy.Create(inPara.isFreeESXi).ProviderKind;
                    VsphereDsPlacement targetPlacement = null;

                    // Only the paid SDK path resolves a host and datastore placement. For free
                    // SSH, targetPlacement stays null in the spec.
                    if (providerKind == VmRestoreProviderKind.PaidSdk)
                    {
                        try
                        {
                            Vim25Api.ManagedObjectReference hostMor = inPara.vExsi.GetHostMoref();
                            targetPlacement = VsphereDsPlacementResolver.ResolveTarget(
                                inPara.vExsi.GetService(),
                                hostMor,
                                datastoreRet);
                            // The log line records whether the connection goes through vCenter,
                            // plus the host, datastore and datacenter references; a missing
                            // datacenter reference is logged as "null".
                            string connkind = targetPlacement.IsVCenter ? "vCenter" : "Esxi";
                            CLog.WriteLine(VMHelper.Restore.RestoreStageLog.Format(
                                "vm-create-or-register",
                                "success",
                                0,
                                "target-placement-resolve",
                                null,
                                "connectionKind=" + connkind
                                + ", hostMor=" + hostMor.type + ":" + hostMor.Value
                                + ", datastoreMor=" + targetPlacement.DatastoreMor.type
                                + ":" + targetPlacement.DatastoreMor.Value
                                + ", datacenterMor="
                                + (targetPlacement.SdkDatacenterMor == null
                                   ? "null"
                                   : targetPlacement.SdkDatacenterMor.type + ":"
                                     + targetPlacement.SdkDatacenterMor.Value)
                                + ", datacenterPath="
                                + targetPlacement.DatacenterInventoryPath));
                        }
                        catch (Exception placementEx)
                        {
                            // Any exception from resolving placement ends the restore with 4252
                            // and its message.
                            retCode = 4252;
                            m_ErrorInfo.SetErrorInfo(retCode, 0, placementEx.Message);
                            CFunLog.SetFailureStep(VMHelper.Restore.RestoreStageLog.Create(
                                "vm-create-or-register",
                                "failed",
                                retCode,
                                "target-placement-resolve",
                                null,
                                placementEx.Message));
                            break;
                        }
                    }

                    VmRestoreTargetSpec targetSpec;
                    try
                    {
                        // A missing restore case seed passes null UUIDs. Only ArgumentException
                        // from the constructor is mapped to 4218 here; any other exception reaches
                        // the outer catch and becomes 4200.
                        targetSpec = new VmRestoreTargetSpec(
                            providerKind,
                            VmRestoreHardwareCompatibilityMode.PreserveSourceVersion,
                            strNewVmName,
                            datastoreRet,
                            datastoreRet.m_strDevName,
                            datastoreRet.m_strStoragePath,
                            m_restoreCaseSeed == null ? null : m_restoreCaseSeed.TargetServerUuid,
                            m_restoreCaseSeed == null ? null : m_restoreCaseSeed.TargetHostUuid,
                            datastoreRet.m_strDevUuid,
                            targetPlacement);
                    }
                    catch (ArgumentException targetSpecEx)
                    {
                        retCode = 4218;
                        m_ErrorInfo.SetErrorInfo(retCode, 0, targetSpecEx.Message);
                        CLog.WriteLine(VMHelper.Restore.RestoreStageLog.Format(
                            "vm-create-or-register",
                            "failed",
                            retCode,
                            "target-spec-build",
                            null,
                            targetSpecEx.Message));
                        break;
                    }
                    CLog.WriteLine(VMHelper.Restore.RestoreStageLog.Format(
                        "vm-create-or-register",
                        "success",
                        0,
                        "target-spec-build",
                        null,
                        "provider=" + managementBackend));
                    // The plan merges the source snapshot, the overrides and the target spec, and
                    // its error code becomes the task result on failure.
                    VmRestoreExecutionPlanBuildResult draft = new VmRestoreExecutionPlanBuilder().Build(
                        sourceSnapshot.Snapshot,
                        restoreOverrides,
                        targetSpec,
                        restoreLogContext);
                    if (!draft.Success)
                    {
                        retCode = draft.ErrorCode;
                        m_ErrorInfo.SetErrorInfo(retCode, 0, draft.ErrorMessage);
                        CLog.WriteLine(VMHelper.Restore.RestoreStageLog.Format(
                            "vm-create-or-register",
                            "failed",
                            retCode,
                            "execution-plan-build",
                            null,
                            draft.ErrorMessage));
                        break;
                    }
                    // The draft plan is stored on inPara; the coordinator later passes the
                    // committed plan to the restore callback.
                    inPara.draftPlan = draft.Plan;
                    CLog.WriteLine(VMHelper.Restore.RestoreStageLog.Format(
                        "vm-create-or-register",
                        "success",
                        0,
                        "execution-plan-build",
                        null,
                        "provider=" + managementBackend
                        + " disks=" + inPara.draftPlan.HardwarePlan.Disks.Count));

                    IVmRestoreProvisioner planProvisioner = null;
                    ITargetEsxiCapabilityReader capabilityReader = null;
                    // The branch follows the provider kind recorded in the plan's target, not the
                    // free flag directly.
                    if (inPara.draftPlan.Target.ProviderKind == VmRestoreProviderKind.FreeSsh)
                    {
                        VMHelper.Restore.RestoreSshVmCreationMode freeSshMode;
                        string modeError;
                        // The creation mode comes from the FreeRestoreVmCreationMode app setting.
                        // A value that does not parse stops the restore with 4223 and the parser's
                        // message.
                        if (!FreeRestoreVmCreationModeParser.TryParse(
                                ConfigurationManager.AppSettings["FreeRestoreVmCreationMode"],
                                out freeSshMode,
                                out modeError))
                        {
                            retCode = 4223;
                            m_ErrorInfo.SetErrorInfo(retCode, 0, "[RestoreNewVM:FreeSsh] " + modeError);
                            CLog.WriteLine(VMHelper.Restore.RestoreStageLog.Format(
                                "vm-create-or-register",
                                "failed",
                                retCode,
                                "configuration-compile",
                                null,
                                modeError));
                            break;
                        }
                        CLog.WriteLine(VMHelper.Restore.RestoreStageLog.Format(
                            "vm-create-or-register",
                            "success",
                            0,
                            "configuration-compile",
                            null,
                            "provider=FreeSsh mode=" + freeSshMode));
                        // SSH on port 22 uses the address and credentials of the existing service
                        // connection. The same transport serves both the SSH client and the
                        // capability source.
                        VMHelper.Restore.RestoreSshTransport transport =
                            new VMHelper.Restore.RestoreSshTransport(
                                inPara.vExsi.GetService().GetIpAddr(),
                                22,
                                inPara.vExsi.GetService().GetUserName(),
                                inPara.vExsi.GetService().GetPassword());
                        VMHelper.Restore.EsxiRestoreSshClient sshClient =
                            new VMHelper.Restore.EsxiRestoreSshClient(
                                transport,
                                freeSshMode,
                                new CLogRestoreTraceSink());
                        // After the VM is created over SSH, the delegate registers its numeric id
                        // and name with vExsi through AddVirtualMachine.
                        planProvisioner = new FreeSshVmRestoreProvisioner(
                            sshClient,
                            delegate (int vmId, string vmName)
                            {
                                return inPara.vExsi.AddVirtualMachine(
                                    vmId.ToString(), vmName);
                            });
                        // The observed version has the form "version build-N", or is empty when
                        // the host config or its product info is missing.
                        string freeSshVersionObservation = inPara.vExsi.ConfigInfo == null
                            || inPara.vExsi.ConfigInfo.product == null
                            ? string.Empty
                            : inPara.vExsi.ConfigInfo.product.version +
                              " build-" + inPara.vExsi.ConfigInfo.product.build;
                        capabilityReader = new FreeSshTargetEsxiCapabilityReader(
                            new CvExsiFreeSshTargetCapabilitySource(
                                freeSshVersionObservation,
                                transport,
                                null));
                    }
                    else
                    {
                        // The paid path wraps vExsi both for provisioning and for reading the
                        // target's capabilities.
                        PaidSdkVmRestoreOperations paidSdkOperations =
                            new PaidSdkVmRestoreOperations(inPara.vExsi);
                        planProvisioner = new PaidSdkVmRestoreProvisioner(paidSdkOperations);
                        capabilityReader = new PaidSdkTargetEsxiCapabilityReader(
                            new PaidSdkTargetCapabilityOperations(inPara.vExsi));
                    }

                    VmRestoreCoordinator restoreCoordinator = new VmRestoreCoordinator(
                        capabilityReader,
                        planProvisioner);
                    // The token source is published in m_restoreCancellation so another caller can
                    // cancel while Execute runs. If an abort was already recorded, it is cancelled
                    // at once so the coordinator sees it from the start.
                    CancellationTokenSource restoreCancellation = new CancellationTokenSource();
                    m_restoreCancellation = restoreCancellation;
                    if (m_status == (int)emTaskStat.ABORTED)
                        restoreCancellation.Cancel();
                    FileSystemVmRestoreLocalCleanupOperations localCleanupOperations =
                        new FileSystemVmRestoreLocalCleanupOperations();
                    // Local cleanup is rooted at the parent of the temporary directory, the folder
                    // that contains the workspace files.
                    inPara.localCleanup = new VmRestoreLocalCleanup(
                        localCleanupOperations,
                        Path.GetDirectoryName(inPara.tmpRestoreDir));
                    VmRestoreTransactionResult transaction;
                    try
                    {
                        // The coordinator gets two callbacks: one restores data into the
                        // provisioned VM lease with the committed plan, and one removes the
                        // differencing disk and temporary directory.
                        transaction = restoreCoordinator.Execute(
                            inPara.draftPlan,
                            delegate (
                                VmRestoreProvisioningLease lease,
                                VmRestoreExecutionPlan committedPlan,
                                CancellationToken token)
                            {
                                return this.RestoreProvisionedVm(
                                    lease,
                                    committedPlan,
                                    inPara.strThumbprint,
                                    inPara.strNasPath,
                                    inPara.strUserName,
                                    inPara.strPW,
                                    inPara.strSubUuid,
                                    inPara.isFreeESXi,
                                    token);
                            },
                            delegate (CancellationToken token)
                            {
                                // The flag is set before cleanup runs, so the fallback cleanup
                                // after the block is skipped even when this cleanup fails or
                                // throws.
                                inPara.localCleanupHandled = true;
                                return inPara.localCleanup.Execute(
                                    savedisk,
                                    inPara.tmpRestoreDir,
                                    token,
                                    restoreLogContext);
                            },
                            restoreCancellation.Token);
                    }
                    finally
                    {
                        // The field is cleared only if it still refers to this source, so a
                        // different source stored meanwhile is left in place. The source is then
                        // disposed either way.
                        if (object.ReferenceEquals(m_restoreCancellation, restoreCancellation))
                            m_restoreCancellation = null;
                        restoreCancellation.Dispose();
                    }

                    // The VM is taken from the lease even on failure, whenever a lease was
                    // returned.
                    pCurrentVm = transaction.Lease == null ? null : transaction.Lease.VirtualMachine;
                    if (!transaction.Success)
                    {
                        // The coordinator's error message is extended with its cleanup
                        // diagnostics, and with a manual-cleanup notice when automatic cleanup did
                        // not complete.
                        retCode = transaction.ErrorCode;
                        string transactionError = transaction.ErrorMessage;
                        if (!string.IsNullOrEmpty(transaction.CleanupDiagnostics))
                            transactionError += "; cleanup: " + transaction.CleanupDiagnostics;
                        if (transaction.ManualCleanupRequired)
                        {
                            transactionError += "; automatic cleanup did not complete; manual cleanup is required";
                            // Each cleanup diagnostic is logged as its own warning, giving its
                            // code, resource kind and message.
                            foreach (VmRestoreCleanupDiagnostic diagnostic in transaction.CleanupDetails)
                            {
                                CLog.WriteLine(VMHelper.Restore.RestoreStageLog.Format(
                                    "restore-operation",
                                    "warning",
                                    retCode,
                                    "resource-cleanup",
                                    null,
                                    diagnostic.Code + " " + diagnostic.ResourceKind
                                    + " " + diagnostic.Message));
                            }
                        }
                        m_ErrorInfo.SetErrorInfo(retCode, 0, transactionError);
                        // When manual cleanup is required, the failure is filed under
                        // restore-operation/manual-cleanup rather than the transaction step.
                        CFunLog.SetFailureStep(VMHelper.Restore.RestoreStageLog.Create(
                            transaction.ManualCleanupRequired
                                ? "restore-operation"
                                : "vm-create-or-register",
                            "failed",
                            retCode,
                            transaction.ManualCleanupRequired
                                ? "manual-cleanup"
                                : "transaction",
                            null,
                            transactionError));
                        break;
                    }

                    CLog.WriteLine(VMHelper.Restore.RestoreStageLog.Format(
                        "vm-create-or-register",
                        "success",
                        0,
                        "restore-commit"));

                    // Progress stops at 99 here, and the final report raises it to 100 only when
                    // retCode is still 0.
                    m_iProgress = 99;
                    // The wrapper's real total replaces the placeholder total of 100 set at the
                    // start.
                    m_taskTotalsize = m_wrapprer.GetTaskTotalSize();
                    if (m_callBack != null)
                    {
                        m_callBack.SetTaskItemCompletedSize(m_iTaskId, inPara.strSubUuid, m_iProgress);
                        m_callBack.SetTaskItemTotalSize(m_iTaskId, inPara.strSubUuid, m_taskTotalsize);
                    }
                    #endregion
                } while (false);
            }
            catch (System.Exception ex)
            {
                // Any exception escaping the block becomes 4200, keeping its HResult and message.
                retCode = 4200;
                m_ErrorInfo.SetErrorInfo(retCode, ex.HResult,
                    string.Format("[Vhd:RestoreNewVm.catch] Restore new vm Ex.code:{0},msg:{1}", retCode, ex.Message));
                CFunLog.SetFailureStep(VMHelper.Restore.RestoreStageLog.Create(
                    "vm-create-or-register",
                    "failed",
                    retCode,
                    "restore-commit",
                    null,
                    ex.Message));
            }

            // The fallback cleanup runs only when the coordinator's cleanup callback never ran and
            // a differencing disk or temporary directory was prepared.
            if (!inPara.localCleanupHandled
                && (!string.IsNullOrEmpty(savedisk) || !string.IsNullOrEmpty(inPara.tmpRestoreDir)))
            {
                // The cleanup root is the parent of the temporary directory, or the parent of the
                // differencing disk when no temporary directory was set.
                string path = string.IsNullOrEmpty(inPara.tmpRestoreDir)
                    ? Path.GetDirectoryName(savedisk)
                    : Path.GetDirectoryName(inPara.tmpRestoreDir);
                if (!string.IsNullOrEmpty(path))
                {
                    VmRestoreLocalCleanup cleanup = new VmRestoreLocalCleanup(
                        new FileSystemVmRestoreLocalCleanupOperations(),
                        path);
                    VmRestoreLocalCleanupResult cleanupResult = cleanup.Execute(
                        savedisk,
                        inPara.tmpRestoreDir,
                        CancellationToken.None,
                        restoreLogContext);
                    // A failed cleanup turns a successful restore into 4260. An existing failure
                    // keeps its code, and the cleanup detail is appended to the prior message.
                    if (!cleanupResult.Success)
                    {
                        string prior = m_ErrorInfo.GetErrorInfo();
                        if (retCode == 0)
                            retCode = 4260;
                        string detail = cleanupResult.Message;
                        m_ErrorInfo.SetErrorInfo(
                            retCode,
                            0,
                            string.IsNullOrEmpty(prior) ? "cleanup: " + detail : prior + "; cleanup: " + detail);
                        CFunLog.SetFailureStep(VMHelper.Restore.RestoreStageLog.Create(
                            "restore-operation",
                            "failed",
                            retCode,
                            "restore-point-mount",
                            null,
                            detail));
                    }
                    else if (retCode == 0)
                    {
                        // Success of this step is logged only when the restore itself succeeded.
                        CLog.WriteLine(VMHelper.Restore.RestoreStageLog.Format(
                            "restore-operation",
                            "success",
                            0,
                            "restore-point-mount"));
                    }
                }
            }
            //!!! This is very IMPORTANT, should never remove
            //3 report restore task progress
            if (retCode == 0)
                m_iProgress = 100;
            // The final state, STOPPED plus SUCCESS or FAILED with m_ErrorInfo's code and text, is
            // reported once on every path that reached the main block.
            try
            {
                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemCompletedSize(m_iTaskId, inPara.strSubUuid, (int)m_iProgress);
                    m_callBack.SetTaskItemStat(m_iTaskId, inPara.strSubUuid, (emTaskStat)emTaskStat.STOPPED);
                    m_callBack.SetTaskItemResult(
                        m_iTaskId,
                        inPara.strSubUuid,
                        retCode != 0 ? (emTaskResult)emTaskResult.FAILED : (emTaskResult)emTaskResult.SUCCESS,
                        m_ErrorInfo.GetErrorCode(),
                        m_ErrorInfo.GetErrorInfo());//int taskSubtaskThId, string sSubUuid, emTaskResult emTaskResult, int errorCode, string strErrorInfo
                }
            }
            finally
            {
                // Disconnection is in a finally so it runs even if a callback throws. External
                // access is left connected, an inline connection is closed when _mgr exists, and
                // otherwise a recorded share path is disconnected.
                if (m_externalRemotePathAccess)
                {
                }
                else if (_mgr != null)
                {
                    InlineDisconnectRemotePath();
                }
                else
                {
                    if (inPara.strNasPath != "")
                    {
                        DisConnectRemotePath(inPara.strNasPath);
                    }
                }
            }

            // Successful and cancelled restores are not recorded as failed returns.
            if (retCode != 0 && retCode != (int)emTaskResult.ERROR_TASK_CANCELED)
            {
                CFunLog.RecordReturn("RestoreNewVmPlanned", retCode, CFunLog.Args(CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, "VersionCount:" + (listVerPaths == null ? 0 : listVerPaths.Count), "DiskCount:" + volumeCount, newCpus, newMemorySize, CFunLog.Mask, CFunLog.Mask));
            }
            // Returns 0 on success, otherwise the first failing step's code or the cleanup code
            // 4260.
            return retCode;

        }
        #endregion
    }


}
