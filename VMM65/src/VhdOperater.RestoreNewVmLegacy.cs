/*
 * Restores a backup point as a new virtual machine on a paid ESXi or vCenter host, and sends each
 * new-VM restore request down one of two routes. RestoreNewVirtualMachine picks the route from
 * whether the host is free and the PaidRestoreVmConfigMode app setting, then calls
 * RestoreNewVmLegacy or RestoreNewVmPlanned. The legacy path connects a UNC backup share when
 * needed and mounts the backup image through a differencing disk in a per-task workspace. It then
 * reads the saved VM config and source snapshot, picks a datastore and placement, and runs
 * provisioning, data restore and local cleanup as one transaction. Instance state shared along the
 * way includes m_ErrorInfo, m_callBack progress reporting, m_status for cancellation,
 * m_restoreCancellation, m_wrapprer and the remote share connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Configuration;


using CSharpRPC;

using Newtonsoft.Json;

using RPC.CMN;
using RPC.TASK;


using Thrift.Transport;

using VDDKWrapper;

using Vim25Api;
using VMHelper;
using VMHelper.Restore;

using NetConnClr;


using System.Linq.Expressions;
using System.Management;



namespace VMM65
{
    public partial class VhdOperater
    {
        /// <summary>
        /// Returns 0 on success or an emErrCode value on failure, with the detail text left in
        /// m_ErrorInfo. Every failure after the try block starts is collected in iRetCode rather
        /// than returned early, so local cleanup, task reporting and share disconnection still run
        /// at the end.
        /// </summary>
        public int RestoreNewVmLegacy(
            CvExsi vExsi, 
            string strThumbprint, 
            string strSubUuid, 
            string strNewVmName, 
            string strDatestoreName,
            string strBackupPath, 
            List<string> listVerPaths, 
            List<RESTORE_DISK> listDisks,
            int newCpus, 
            long newMemorySize, 
            string strUserName, 
            string strPW)
        {
            // A null host is rejected the same way as a free one. This happens before the task
            // starts or anything is logged, so the callback never hears about this item.
            if (vExsi == null || vExsi.m_bFree)
            {
                const int unsupportedCode = (int)emErrCode.RESTORE_NEW_FAILED;
                m_ErrorInfo.SetErrorInfo(unsupportedCode, 0, "PaidSdk Legacy restore requires a paid ESXi target");
                return unsupportedCode;
            }

            MappingID();
            CLog.WriteLine("vmm65 ver:" + codeVer);
            // The log context fetched here goes to the transaction and to the fallback local
            // cleanup further down.
            var restoreLog = RequireRestoreLogContext("PaidSdkLegacy");
            int iRetCode = 0;
            m_svrUtil.StartTask();
            string strNasPath = "";
            CVirtualMachine vm = null;
            // Item1 holds an error message and is empty on success. Item2 is the datastore list
            // that FindRestoreDatastore searches later. The listing runs before the try block, so
            // a failure here returns without sending any callback status and without any share to
            // disconnect.
            Tuple<string, List<CvDatastore>> tuple = vExsi.ListDatastore(false);
            if (!string.IsNullOrEmpty(tuple.Item1))
            {
                m_ErrorInfo.SetErrorInfo((int)emErrCode.LIST_DATASTORE_FAILED, 0, "[Vhd:RestoreNewVM.1] List datastore failed:" + tuple.Item1);
                CFunLog.SetFailureStep(RestoreStageLog.Create("vm-create-or-register", "failed", m_ErrorInfo.m_nErrorCode, "datastore-discovery", null, tuple.Item1));
                // Paths, names and credentials are masked in the return record, and the two lists
                // are reduced to their counts.
                CFunLog.RecordReturn("RestoreNewVmLegacy", m_ErrorInfo.m_nErrorCode, CFunLog.Args(
                    CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, CFunLog.Mask,
                    "VersionCount:" + (listVerPaths == null ? 0 : listVerPaths.Count),
                    "DiskCount:" + (listDisks == null ? 0 : listDisks.Count),
                    newCpus,
                    newMemorySize,
                    CFunLog.Mask,
                    CFunLog.Mask));
                return m_ErrorInfo.m_nErrorCode;
            }
            // These are declared outside the try block so the cleanup after the catch can still
            // reach the workspace paths when a later step throws.
            string tmpRestoreDir = "";
            VmRestoreVolumeWorkspace childVolumeWorkspace = null;



            // Track local cleanup here so a VM creation failure still removes the differencing disk.
            bool localCleanupHandled = false;
            // An empty saveDisk and tmpRestoreDir mean no local files were created, so the
            // fallback cleanup is skipped.
            string saveDisk    = "";
            string mountPoint = "";
            try
            {
                // A fresh wrapper is made for each call. On success its GetTaskTotalSize supplies
                // the real size reported to the callback.
                m_wrapprer = new CVDDkOperater(strNewVmName);
                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemStat(m_iTaskId, strSubUuid, emTaskStat.TASK_STAT_RUNNING);
                    // The total starts at 100 so that progress reads as a percentage. It is
                    // replaced by the real total size only after a successful commit.
                    m_callBack.SetTaskItemTotalSize(m_iTaskId, strSubUuid, 100L);
                }
                bool remoteConnected = true;
                // A leading double backslash marks a UNC share that must be connected with the
                // given credentials first. A null path, or one shorter than two characters, makes
                // this indexing throw, and the outer catch reports that as RESTORE_EXCEPTION.
                if (strBackupPath[0] == '\\' && strBackupPath[1] == '\\')
                {
                    m_ErrorInfo.m_nErrorCode = InlineConnectRemotePath(strBackupPath, strUserName, strPW);
                    if (m_ErrorInfo.m_nErrorCode != 0)
                    {
                        iRetCode = m_ErrorInfo.GetErrorCode();
                        m_ErrorInfo.m_strErrorInfo = "[Vhd:RestoreNewVM.2] connect to remote path failed.";
                        remoteConnected = false;
                    }
                    else
                    {
                        // strNasPath is set only when the connection succeeds, so the final
                        // DisConnectRemotePath call only targets a share that was actually
                        // connected.
                        strNasPath = strBackupPath;
                    }
                }
                // When the share connection failed, every remaining step is skipped and control
                // falls through to cleanup and reporting with the connection error code.
                if (remoteConnected)
                {
                    // The workspace is rooted at the task's "res" mount point. Its temporary
                    // directory is created if missing because the differencing disk and mount live
                    // beneath it.
                    childVolumeWorkspace = VmRestoreVolumeWorkspace.Create(GetMountPoint(m_iTaskId, "res"));
                    tmpRestoreDir = childVolumeWorkspace.TemporaryDirectory;
                    if (!Directory.Exists(tmpRestoreDir))
                        Directory.CreateDirectory(tmpRestoreDir);

                    // Splits the backup path at its last slash or backslash. For
                    // "\\nas\share\bk\vm01" the prefix is "vm01" and the search directory is
                    // "\\nas\share\bk".
                    string p_strPointVmPath = strBackupPath.Substring(strBackupPath.LastIndexOfAny(new[] { '\\', '/' }) + 1);
                    strBackupPath = strBackupPath.Substring(0, strBackupPath.LastIndexOfAny(new[] { '\\', '/' }));
                    string mountTargetPath = "";
                    // The first file starting with the prefix that is not a .json file becomes the
                    // mount target. Directory.GetFiles does not guarantee any order. If nothing
                    // matches, mountTargetPath stays empty.
                    foreach (string filePath in Directory.GetFiles(strBackupPath, p_strPointVmPath + "*"))
                    {
                        if (filePath.EndsWith(".json"))
                        {
                            continue;
                        }
                        mountTargetPath = filePath;
                        break;
                    }
                    saveDisk = childVolumeWorkspace.DifferencingDiskPath;
                    int createAndMountDiskReturnLine = 0;
                    // Creates the differencing disk at saveDisk on top of the backup image and
                    // mounts it, returning the mount point by ref. This keeps the backup file
                    // itself from being written.
                    if (!CreateAndMountDisk(saveDisk, mountTargetPath, ref mountPoint, out createAndMountDiskReturnLine))
                    {
                        iRetCode = (int)emErrCode.GET_V2P_TRACSK_FAILED;
                        // The generic message overwrites m_ErrorInfo only when the reported line
                        // is 1 or no error has been recorded yet. This keeps a more specific error
                        // set inside CreateAndMountDisk.
                        if (createAndMountDiskReturnLine == 1 || m_ErrorInfo.GetErrorCode() == 0)
                        {
                            m_ErrorInfo.SetErrorInfo(iRetCode, 0, "[Vhd:RestoreNewVM.3] create and mnt disk failed.");
                        }
                        CFunLog.SetFailureStep(RestoreStageLog.Create("restore-point-mount", "failed", iRetCode, "restore-point-mount", null, m_ErrorInfo.GetErrorInfo()));
                    }
                    else
                    {
                        // From here on, mountPoint is the workspace's own view of the mounted
                        // volume, and files such as config.aci are resolved through the workspace.
                        childVolumeWorkspace.UseMountedVolume(mountPoint);
                        mountPoint = childVolumeWorkspace.MountedVolumePath;
                        CLog.WriteLine(RestoreStageLog.Format("restore-point-mount", "success", 0, "restore-point-mount"));
                        // The caller's version list is replaced in place by the single mount
                        // point. As a result, the VersionCount in the failure record reads 1 after
                        // this step.
                        listVerPaths.Clear();
                        listVerPaths.Add(mountPoint);
                        // A stop request that arrived during the mount ends the restore here,
                        // before any config is read or host objects are created.
                        if (m_status == (int)TaskStat.TASK_STAT_STOP)
                        {
                            iRetCode = (int)emErrCode.TASK_CANCEL;
                            m_ErrorInfo.SetErrorInfo(iRetCode, 0, "task has been cancel");
                        }
                        else
                        {
                            VirtualMachineConfigInfo configInfo = null;
                            string localCongfigPath = childVolumeWorkspace.Resolve("config.aci");
                            // ReadVmCongfigInfo fills configInfo and records its own error on
                            // failure. That is why the return code is taken from m_ErrorInfo
                            // instead of a fixed value.
                            if (!ReadVmCongfigInfo(localCongfigPath, ref configInfo))
                            {
                                iRetCode = m_ErrorInfo.GetErrorCode();
                                CFunLog.SetFailureStep(RestoreStageLog.Create("restore-point-mount", "failed", iRetCode, "source-config-read", null, m_ErrorInfo.GetErrorInfo()));
                            }
                            else
                            {
                                CLog.WriteLine(RestoreStageLog.Format("restore-point-mount", "success", 0, "source-config-read"));
                                // The snapshot loader's error code and message are joined as
                                // "code: message" for m_ErrorInfo and the failure log.
                                var sourceSnapshot = new VmRestoreSourceSnapshotLoader().Load(mountPoint, configInfo);
                                if (!sourceSnapshot.Success)
                                {
                                    const int sourceSnapshotFailureCode = (int)emErrCode.RESTORE_NEW_FAILED;
                                    iRetCode = sourceSnapshotFailureCode;
                                    var sourceSnapshotFailure = sourceSnapshot.ErrorCode + ": " + sourceSnapshot.ErrorMessage;
                                    m_ErrorInfo.SetErrorInfo(sourceSnapshotFailureCode, 0, sourceSnapshotFailure);
                                    CFunLog.SetFailureStep(RestoreStageLog.Create("source-config-read", "failed", sourceSnapshotFailureCode, "source-snapshot-load", null, sourceSnapshotFailure));
                                }
                                else
                                {
                                    // With no datastore named, the first datastore URL in the
                                    // saved config is used, with one trailing slash or backslash
                                    // trimmed. For example, "/vmfs/volumes/ds1/" becomes
                                    // "/vmfs/volumes/ds1".
                                    if (string.IsNullOrEmpty(strDatestoreName)) 
                                    {
                                        if (configInfo.datastoreUrl.Length != 0)
                                        {
                                            strDatestoreName = configInfo.datastoreUrl[0].url;
                                            if (strDatestoreName.EndsWith("\\") || strDatestoreName.EndsWith("/"))
                                            {
                                                strDatestoreName = strDatestoreName.Substring(0, strDatestoreName.Length - 1);
                                            }
                                        }
                                        else
                                        {
                                            // Without datastore URLs, the name comes from the
                                            // first device whose exact type is VirtualDisk.
                                            // Subclasses are skipped because GetType is compared
                                            // directly. A backing of another type fails the cast
                                            // and ends in the outer catch.
                                            foreach (VirtualDevice device in configInfo.hardware.device)
                                            {
                                                if (device.GetType() != typeof(VirtualDisk))
                                                {
                                                    continue;
                                                }
                                                VirtualDiskFlatVer2BackingInfo diskinfo = (VirtualDiskFlatVer2BackingInfo)device.backing;
                                                // Takes the text between the leading bracket and the
                                                // first "]". For example, "[ds1] vm01/vm01.vmdk"
                                                // yields "ds1".
                                                strDatestoreName = diskinfo.fileName.Substring(1, diskinfo.fileName.IndexOf("]") - 1);
                                                break;
                                            }
                                        }
                                    }

                                    // The chosen name is matched against the datastores listed at
                                    // the start. No match ends the restore with
                                    // DATASTORE_NOT_EXIST.
                                    CvDatastore cvDatastore = FindRestoreDatastore(tuple.Item2, strDatestoreName);
                                    if (cvDatastore == null)
                                    {
                                        iRetCode = (int)emErrCode.DATASTORE_NOT_EXIST;
                                        m_ErrorInfo.SetErrorInfo(iRetCode, 0, "[Vhd:RestoreNewVM.4] Specification datastore path does not exist.");
                                        CFunLog.SetFailureStep(RestoreStageLog.Create("vm-create-or-register", "failed", iRetCode, "datastore-select", null, m_ErrorInfo.GetErrorInfo()));
                                    }
                                    else
                                    {
                                        IdentifyRestoreCase(sourceSnapshot.Snapshot, cvDatastore);
                                        VsphereDsPlacement targetPlacement = null;
                                        bool placementResolved = true;
                                        // Resolves the host, datastore and datacenter references
                                        // that the VM will be created under. Any exception here
                                        // becomes DATASTORE_NOT_EXIST carrying the exception text,
                                        // and placementResolved stops the remaining steps.
                                        try
                                        {
                                            ManagedObjectReference hostMoref = vExsi.GetHostMoref();
                                            targetPlacement = VsphereDsPlacementResolver.ResolveTarget(vExsi.GetService(), hostMoref, cvDatastore);
                                            string connectionKind = targetPlacement.IsVCenter ? "vCenter" : "Esxi";
                                            // The success log records whether the connection is
                                            // vCenter or a single ESXi host. The datacenter
                                            // reference may be null, which is written as "null".
                                            CLog.WriteLine(RestoreStageLog.Format(
                                                "vm-create-or-register",
                                                "success",
                                                0,
                                                "target-placement-resolve",
                                                null,
                                                "connectionKind=" + connectionKind
                                                + ", hostMor=" + hostMoref.type + ":" + hostMoref.Value
                                                + ", datastoreMor=" + targetPlacement.DatastoreMor.type + ":" + targetPlacement.DatastoreMor.Value
                                                + ", datacenterMor=" + (targetPlacement.SdkDatacenterMor == null ? "null" : targetPlacement.SdkDatacenterMor.type + ":" + targetPlacement.SdkDatacenterMor.Value)
                                                + ", datacenterPath=" + targetPlacement.DatacenterInventoryPath));
                                        }
                                        catch (Exception exception)
                                        {
                                            iRetCode = (int)emErrCode.DATASTORE_NOT_EXIST;
                                            m_ErrorInfo.SetErrorInfo(iRetCode, 0, exception.Message);
                                            CFunLog.SetFailureStep(RestoreStageLog.Create(
                                                "vm-create-or-register",
                                                "failed",
                                                iRetCode,
                                                "target-placement-resolve",
                                                null,
                                                exception.Message));
                                            placementResolved = false;
                                        }
                                        if (placementResolved)
                                        {
                                            // A positive override wins over the source config.
                                            // newMemorySize is in bytes and is converted to MB, so
                                            // 4294967296 becomes 4096. Zero or negative values
                                            // keep the source VM's CPU count and memory.
                                            int restoredCpus = newCpus > 0 ? newCpus : configInfo.hardware.numCPU;
                                            long restoredMemoryMb = newMemorySize > 0 ? newMemorySize / 1024 / 1024 : configInfo.hardware.memoryMB;
                                            var legacyFlow = new PaidSdkLegacyRestoreFlow(new PaidSdkLegacyRestoreOperations(vExsi));
                                            // The target directory name is derived from the new VM
                                            // name through NormalizeDirectoryName. The context
                                            // bundles everything the provisioning and restore
                                            // steps need, so neither step reads these locals
                                            // directly.
                                            var legacyContext = new PaidSdkLegacyRestoreContext(
                                                configInfo,
                                                strNewVmName,
                                                cvDatastore,
                                                cvDatastore.m_strDevName,
                                                cvDatastore.m_strStoragePath,
                                                VmRestoreTargetSpec.NormalizeDirectoryName(strNewVmName),
                                                restoredCpus,
                                                restoredMemoryMb,
                                                listDisks,
                                                m_iTaskId,
                                                restoreLog,
                                                targetPlacement);
                                            // The source is stored in m_restoreCancellation for
                                            // the duration of the transaction. A stop that arrived
                                            // just before this is turned into an immediate cancel
                                            // so the transaction sees it.
                                            CancellationTokenSource restoreCancellation = new CancellationTokenSource();
                                            m_restoreCancellation = restoreCancellation;
                                            if (m_status == (int)TaskStat.TASK_STAT_STOP)
                                            {
                                                restoreCancellation.Cancel();
                                            }
                                            // Local cleanup is rooted at the parent of the
                                            // temporary directory, which also covers the
                                            // differencing disk in the same workspace.
                                            var localCleanup = new VmRestoreLocalCleanup(
                                                new FileSystemVmRestoreLocalCleanupOperations(),
                                                Path.GetDirectoryName(tmpRestoreDir));
                                            VmRestoreTransactionResult restoreTransaction;
                                            try
                                            {
                                                // The runner is given three steps: provisioning a VM
                                                // lease, restoring data into the leased VM, and
                                                // local cleanup. On failure it reports an error
                                                // code, a message and cleanup diagnostics, and it
                                                // reports whether manual cleanup is still needed.
                                                restoreTransaction = new VmRestoreTransactionRunner().Execute(
                                                    "PaidSdkLegacy",
                                                    legacyContext.LogContext,
                                                    token => legacyFlow.Provision(legacyContext, token),
                                                    (lease, token) => RestoreLegacyProvisionedNewVirtualMachine(
                                                    lease,
                                                    legacyContext,
                                                    mountPoint,
                                                    strThumbprint,
                                                    strNasPath,
                                                    strUserName,
                                                    strPW,
                                                    strSubUuid,
                                                    token),
                                                    token =>
                                                    {
                                                        // The flag is set as soon as the runner invokes this
                                                        // step, even if the cleanup then fails. This stops
                                                        // the fallback cleanup below from running a second
                                                        // time. The runner's token is ignored and
                                                        // CancellationToken.None is passed instead, so a
                                                        // cancelled restore still removes its local files.
                                                        localCleanupHandled = true;
                                                        return localCleanup.Execute(
                                                            saveDisk,
                                                            tmpRestoreDir,
                                                            CancellationToken.None,
                                                            legacyContext.LogContext);
                                                    },
                                                    restoreCancellation.Token);
                                            }
                                            finally
                                            {
                                                // The field is cleared only if it still refers to
                                                // this source, so a source published by another call
                                                // is not dropped. The source is disposed whether or
                                                // not the transaction threw.
                                                if (ReferenceEquals(m_restoreCancellation, restoreCancellation))
                                                {
                                                    m_restoreCancellation = null;
                                                }
                                                restoreCancellation.Dispose();
                                            }
                                            vm = restoreTransaction.Lease == null
                                                ? null
                                                : restoreTransaction.Lease.VirtualMachine;
                                            // The failure text is built up step by step, for
                                            // example "copy failed; cleanup: disk busy; automatic
                                            // cleanup did not complete; manual cleanup is
                                            // required". When manual cleanup is required, the
                                            // failure is logged under the restore-operation stage
                                            // instead of vm-create-or-register.
                                            if (!restoreTransaction.Success)
                                            {
                                                iRetCode = restoreTransaction.ErrorCode;
                                                var operationFailure = restoreTransaction.ErrorMessage;
                                                if (!string.IsNullOrEmpty(restoreTransaction.CleanupDiagnostics))
                                                {
                                                    operationFailure += "; cleanup: " + restoreTransaction.CleanupDiagnostics;
                                                }
                                                if (restoreTransaction.ManualCleanupRequired)
                                                {
                                                    operationFailure += "; automatic cleanup did not complete; manual cleanup is required";
                                                }
                                                m_ErrorInfo.SetErrorInfo(iRetCode, 0, operationFailure);
                                                CFunLog.SetFailureStep(RestoreStageLog.Create(
                                                    restoreTransaction.ManualCleanupRequired ? "restore-operation" : "vm-create-or-register",
                                                    "failed",
                                                    iRetCode,
                                                    restoreTransaction.ManualCleanupRequired ? "manual-cleanup" : "transaction",
                                                    null,
                                                    operationFailure));
                                            }
                                            else
                                            {
                                                CLog.WriteLine(RestoreStageLog.Format("vm-create-or-register", "success", 0, "restore-commit"));
                                                // Progress stops at 99 here. It reaches 100 only
                                                // after local cleanup and the final return code
                                                // check below.
                                                m_iProgress = 99;
                                                m_taskTotalsize = (long)m_wrapprer.GetTaskTotalSize();
                                                if (m_callBack != null)
                                                {
                                                    m_callBack.SetTaskItemCompletedSize(m_iTaskId, strSubUuid, m_iProgress);
                                                    m_callBack.SetTaskItemTotalSize(m_iTaskId, strSubUuid, m_taskTotalsize);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the steps above, including index, cast and null errors, is
                // reported as RESTORE_EXCEPTION, with the exception's HResult kept as the
                // secondary code.
                iRetCode = (int)emErrCode.RESTORE_EXCEPTION;
                m_ErrorInfo.SetErrorInfo(iRetCode, ex.HResult, "[Vhd:RestoreNewVm.catch] Restore new vm Ex.code:" + iRetCode + ",msg:" + ex.Message);
                CFunLog.SetFailureStep(RestoreStageLog.Create("vm-create-or-register", "failed", iRetCode, "restore-commit", null, ex.Message));
            }

            // The fallback cleanup runs only when the transaction's cleanup step never did, for
            // example after an early failure or an exception, and only when some local path was
            // created.
            if (!localCleanupHandled && (!string.IsNullOrEmpty(saveDisk) || !string.IsNullOrEmpty(tmpRestoreDir)))
            {
                // The cleanup root is the parent of the temporary directory, or the parent of the
                // differencing disk when only that path is known.
                string cleanupDirectory = string.IsNullOrEmpty(tmpRestoreDir)
                    ? Path.GetDirectoryName(saveDisk)
                    : Path.GetDirectoryName(tmpRestoreDir);
                if (!string.IsNullOrEmpty(cleanupDirectory))
                {
                    var cleanupResult = new VmRestoreLocalCleanup(new FileSystemVmRestoreLocalCleanupOperations(), cleanupDirectory)
                        .Execute(saveDisk, tmpRestoreDir, CancellationToken.None, restoreLog);
                    if (!cleanupResult.Success)
                    {
                        string cleanupFailure = m_ErrorInfo.GetErrorInfo();
                        // A cleanup failure keeps any earlier error code and only appends its
                        // message. When the restore itself had succeeded, it turns the result into
                        // GET_V2P_TRACSK_FAILED.
                        if (iRetCode == 0)
                        {
                            iRetCode = (int)emErrCode.GET_V2P_TRACSK_FAILED;
                        }
                        m_ErrorInfo.SetErrorInfo(
                            iRetCode,
                            0,
                            string.IsNullOrEmpty(cleanupFailure)
                            ? "cleanup: " + cleanupResult.Message
                            : cleanupFailure + "; cleanup: " + cleanupResult.Message);
                        CFunLog.SetFailureStep(RestoreStageLog.Create(
                            "restore-operation",
                            "failed",
                            iRetCode,
                            "restore-point-mount",
                            null,
                            cleanupResult.Message));
                    }
                    else if (iRetCode == 0)
                    {
                        CLog.WriteLine(RestoreStageLog.Format("restore-operation", "success", 0, "restore-point-mount"));
                    }
                }
            }

            // On failure, the callback receives the last progress value reached rather than 100.
            if (iRetCode == 0)
                m_iProgress = 100;

            try
            {
                // The item is always marked finished. The result follows iRetCode, while the
                // reported code and text come from m_ErrorInfo.
                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemCompletedSize(m_iTaskId, strSubUuid, m_iProgress);
                    m_callBack.SetTaskItemStat(m_iTaskId, strSubUuid, emTaskStat.TASK_STAT_FINISH);
                    m_callBack.SetTaskItemResult(m_iTaskId, strSubUuid,
                                                (iRetCode != 0 ? emTaskResult.TASK_RESULT_FAILED : emTaskResult.TASK_RESULT_SUCCESS),
                                                m_ErrorInfo.GetErrorCode(),
                                                m_ErrorInfo.GetErrorInfo());
                }
            }
            finally
            {
                // With _mgr set, the inline connection made by InlineConnectRemotePath is
                // released. Otherwise the share path recorded in strNasPath is disconnected, if
                // one was connected. This runs even when the callback throws.
                if (_mgr != null) InlineDisconnectRemotePath();
                else
                    if (strNasPath != "") DisConnectRemotePath(strNasPath);
            }


            // Cancellation is treated as a normal outcome, so only other failures get a return
            // record.
            if (iRetCode != 0 && iRetCode != (int)emErrCode.TASK_CANCEL)
                CFunLog.RecordReturn("RestoreNewVmLegacy", iRetCode, CFunLog.Args(
                    CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, CFunLog.Mask,
                    "VersionCount:" + (listVerPaths == null ? 0 : listVerPaths.Count),
                    "DiskCount:" + (listDisks == null ? 0 : listDisks.Count),
                    newCpus,
                    newMemorySize,
                    CFunLog.Mask,
                    CFunLog.Mask));

            return iRetCode;
        }

        /// <summary>
        /// Public entry point for restoring a backup as a new VM. It returns 0 or an emErrCode
        /// value, with details in m_ErrorInfo.
        /// </summary>
        public int RestoreNewVirtualMachine(CvExsi vExsi, string strThumbprint,
            string strSubUuid, string strNewVmName, string strDatestoreName,
            string strBackupPath, List<string> listVerPaths, List<RESTORE_DISK> listDisks, int newCpus, long newMemorySize,
            string strUserName, string strPW)
        {
            // The compatibility log context is set up here, before either route runs.
            EnsureCompatibilityRestoreLogContext();
            VmRestoreNewVmRoute selectedRoute;
            string selectionMessage;
            // A null host counts as not free when the route is chosen. If no route can be
            // selected, the selector's message is reported with RESTORE_NEW_FAILED and neither
            // restore runs.
            if (!VmRestoreNewVmRouteSelector.TrySelect(
                vExsi != null && vExsi.m_bFree,
                ConfigurationManager.AppSettings["PaidRestoreVmConfigMode"],
                out selectedRoute,
                out selectionMessage))
            {
                const int selectionFailedCode = (int)emErrCode.RESTORE_NEW_FAILED;
                m_ErrorInfo.SetErrorInfo(selectionFailedCode, 0, selectionMessage);
                return selectionFailedCode;
            }
            // Only the legacy route receives the per-disk list. The planned route is called with
            // the same arguments except listDisks.
            if (selectedRoute == VmRestoreNewVmRoute.PaidSdkLegacy)
            {
                return RestoreNewVmLegacy(
                    vExsi,
                    strThumbprint,
                    strSubUuid,
                    strNewVmName,
                    strDatestoreName,
                    strBackupPath,
                    listVerPaths,
                    listDisks,
                    newCpus,
                    newMemorySize,
                    strUserName,
                    strPW);
            }
            return RestoreNewVmPlanned(
                vExsi,
                strThumbprint,
                strSubUuid,
                strNewVmName,
                strDatestoreName,
                strBackupPath,
                listVerPaths,
                newCpus,
                newMemorySize,
                strUserName,
                strPW);
        }

    }
}
