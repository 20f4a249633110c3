/*
 * Runs one virtual machine backup from start to finish. It connects a UNC destination if needed,
 * settles the backup mode and takes a snapshot. It then mounts or creates a backup container,
 * writes config, baseline and disk plan artifacts, and hands the disk transfer to VMDiskCore. Two
 * routes share the method: with m_backupControlSession set, CBT preparation, the snapshot config
 * and per-disk baseline checks drive the mode decision; without it, the change-ID table in the
 * previous point's config.aci does. State flows through clearEntity, m_ErrorInfo, m_iProgress and
 * the callback, and each early exit undoes only what has been set up by then. Once the container
 * is mounted, failures jump to ONVMBACKUP_END so the shared cleanup decides whether to keep the
 * snapshot for resume, discard the target, or finalize sizes and report success.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Vim25Api;
using GARVEVAN;
using VMCommon;
using VMDiskCore;
using VMHelper.Logging;
using RPC.CMN;
using RPC.VM;
using VDDKWrapper;

namespace VMM65
{
    public partial class VhdOperater
    {
        /// <summary>
        /// Returns 0 on success or an error code, always passed through RecordBackupVmReturn.
        /// BackupModel value 1 is the full mode here (clearEntity.isFullBackup, transfer type 4).
        /// Mode resolution or a downgrade may change it along the way, and the final value is what
        /// gets reported as the real mode. strDesPath must be non-null and at least two characters
        /// long, because its first two characters are indexed before any other check.
        /// </summary>
        public int BackupVirtualMachine(CVirtualMachine vm, int BackupModel, int Version, string strThumbprint,
            string strLastVerPath, string strDesPath, string strUserName, string strPW, bool isFreeESXi,string nfsBasePath="")
        {
            MappingID();
            int nRet = 0;
            // Progress is kept in percent. The task total is set to 100 when a fresh backup
            // starts, two preparation steps add 5 each, and cleanup sets 95 and then 100.
            m_iProgress = 0;

            this.m_svrUtil.StartTask();
            m_actualBackupMode = BackupModel;
            // m_actualBackupRoot starts as the bare destination and is replaced with the
            // mode-suffixed container path once the mode is final.
            m_actualBackupRoot = strDesPath ?? string.Empty;
            // The provider named in this log line is the session's provider or, without a session,
            // legacy-free or legacy-paid depending on isFreeESXi.
            CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                "request-check",
                "success",
                0,
                message: "backup-mode=" + BackupModel + ", version=" + Version +
                ", provider=" + (m_backupControlSession == null ? (isFreeESXi ? "legacy-free" : "legacy-paid") : m_backupControlSession.ProviderName)).ToString());
            m_vmdiskProgram = new CVMDiskCoreProgram();
            // The manifest source password comes from m_svrUtil, with an empty string when either
            // the util or its password is null.
            m_vmdiskProgram.ManifestSourcePassword = m_svrUtil != null ? m_svrUtil.GetPassword() ?? string.Empty : string.Empty;
            Hashtable hsLastChangeId = null;
            Vim25Api.ManagedObjectReference snapsMor = null;
            int nCountNumber = 0;
            int nBackupNumber = 0;
            string strCannotBackUpDisks = "";
            // The policy is built from only two facts: whether a control session exists and
            // whether the host is a free ESXi. Its SnapshotRoute later picks how snapshots are
            // removed, and UsesLegacyFreeManagement picks whether the free-host helper and legacy
            // snapshot handling are used.
            EsxiBackupExecutionPolicy backupPolicy = EsxiBackupExecutionPolicy.Create(
                m_backupControlSession != null,
                isFreeESXi);
            // freeEsxi stays null unless legacy free-host management applies; the snapshot removal
            // paths below create it on demand.
            freeEsxi = backupPolicy.UsesLegacyFreeManagement ? new FreeEsxiHelper(m_svrUtil, m_ErrorInfo) : null;
            // Separator used for files inside the backup root. A destination starting with '/' is
            // treated as Unix-style and anything else as Windows; for example, "/mnt/bk" gives
            // "/".
            string cSepa = strDesPath.StartsWith("/") ? "/" : "\\";

            // clearEntity collects what the ClearUp calls need: the last version path, the target
            // directories, the old and new disk names, and the skipped disks.
            clearEntity = new ClearEntity();
            clearEntity.strLastVerPath = strLastVerPath;
            clearEntity.isLocalNFS = false;
            clearEntity.isFreeEsxi = backupPolicy.UsesLegacyFreeManagement;
            // clearEntity.isFullBackup is set again if the legacy route later downgrades the run
            // to full.
            clearEntity.isFullBackup = BackupModel == 1;

            string strOldDesPath = "";
            //<smb_user:password@smbserver/backup_path, non-smb path is nfs or local(f:\)
            if (strDesPath[0] == '\\' && strDesPath[1] == '\\' && !strDesPath.StartsWith("\\\\?\\"))
            {
                string strRemotePath = strDesPath;
                nRet = InlineConnectRemotePath(strRemotePath, strUserName, strPW);
                // A connection failure is reported to the callback as stopped with zero progress.
                // nRet is nonzero inside this branch, so the reported result is Failure.
                if (nRet != 0)
                {
                    if (m_callBack != null)
                    {
                        this.m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), (long)m_iProgress);
                        this.m_callBack.SetTaskItemRealBackupMode(m_iTaskId, vm.GetUUid(), BackupModel);
                        this.m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), emTaskStat.emTaskStat_Stop);
                        this.m_callBack.SetTaskItemResult(m_iTaskId, vm.GetUUid(),
                            (nRet != 0) ? emTaskResult.emTaskResult_Failure : emTaskResult.emTaskResult_Success,
                            this.m_ErrorInfo.GetErrorCode(), this.m_ErrorInfo.GetErrorInfo());
                    }
                    return RecordBackupVmReturn(m_ErrorInfo.GetErrorCode(), BackupModel, Version, isFreeESXi);
                }
                CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed("storage-connect", "success", 0).ToString());
                // The original UNC form is kept in strOldDesPath for StartVMDiskCoreProcess. The
                // rest of the method works on the form returned by NormalPathToPrefixPath.
                strOldDesPath = strDesPath;
                strDesPath = InstantOperater.NormalPathToPrefixPath(strDesPath);
            }
            //< dest path modify...
            string strDiskFileSavePath = "";
            // Mount point assigned to this task and VM. MountExistingDisk and CreateAndMountDisk
            // may replace it through ref, and it is fetched again if the candidate is discarded.
            string strMountPoint = GetMountPoint(m_iTaskId, vm.VmId);

            IntPtr vh = IntPtr.Zero;

            bool bExist = false;

            // These flags steer cleanup. bNeedClear marks an existing resume point that passed
            // validation, bNewTargetCreated means this run created the container file and may
            // delete it, and bCandidateMounted means the incremental or differential candidate is
            // attached.
            bool bNeedClear = false;
            bool bNewTargetCreated = false;
            bool bCandidateMounted = false;
            string lastVerFile = string.Empty;
            string sLastVerPath = string.Empty;
            string diskDirectoryPath = string.Empty;
            Vim25Api.VirtualMachineConfigInfo lastBackupConfig = null;
            VmSnapshotConfigDocument preparedSnapshotConfig = null;
            Vim25Api.VirtualMachineConfigInfo snapshotConfig = null;
            VmSnapshotConfigDocument snapshotDocument = null;
            VmBackupDiskPlanResult diskPlan = null;
            IDictionary<int, ArrayList> validatedChangeExtents = null;
            VmBackupModePreparationResult cbtPreparation = null;
            VmBackupModeDecision cbtModeDecision = null;
            IList<VmBackupDiskBaselineCheck> diskBaselineChecks = new List<VmBackupDiskBaselineCheck>();
            // The caller's mode is kept so the legacy route can tell later whether the run was
            // downgraded to full.
            int requestedBackupMode = BackupModel;
            // Control-session route. CBT is prepared before anything is mounted, so a hard CBT
            // failure leaves only the remote connection to release.
            if (m_backupControlSession != null)
            {
                SetCurrentBackupV3Operation("cbt-prepare", "VhdOperater.PrepareBackupMode");
                cbtPreparation = PrepareBackupMode(vm, BackupModel, strLastVerPath, m_backupControlSession);
                // A missing preparation result is fatal, and so is a failed one that does not
                // allow continuing without CBT. A failure that CanContinueWithoutCbt passes on to
                // mode resolution instead.
                if (cbtPreparation.CbtPreparation == null
                    || (!cbtPreparation.CbtPreparation.Success && !cbtPreparation.CbtPreparation.CanContinueWithoutCbt))
                {
                    // 4217 is used only when PrepareBackupMode returned no CbtPreparation.
                    // Otherwise the provider's own code and message are kept, and the message is
                    // sanitized before it reaches m_ErrorInfo and the logs.
                    int errorCode = cbtPreparation.CbtPreparation == null ? 4217 : cbtPreparation.CbtPreparation.ErrorCode;
                    string errorMessage = cbtPreparation.CbtPreparation == null
                        ? "CBT preparation returned no result."
                        : cbtPreparation.CbtPreparation.ErrorMessage;
                    errorMessage = EsxiBackupControlSanitizer.Sanitize(errorMessage);
                    m_ErrorInfo.SetErrorInfo(errorCode, 0, errorMessage);
                    string cbtPrepareOperation = "VhdOperater.PrepareBackupMode";
                    // The detail records the initial CBT state as missing, read-failed or its
                    // State value, followed by the final state or missing, and then the sanitized
                    // message.
                    string failureDetail = "provider=" + m_backupControlSession.ProviderName +
                        ", initialState=" + (cbtPreparation.InitialCbt == null
                            ? "missing"
                            : cbtPreparation.InitialCbt.Success ? cbtPreparation.InitialCbt.State.ToString() : "read-failed") +
                        ", finalState=" + (cbtPreparation.CbtPreparation == null ? "missing" : cbtPreparation.CbtPreparation.FinalState.ToString()) +
                        ", detail=" + errorMessage;
                    var cbtFailureStep = VMHelper.Logging.V3StructuredLog.Backup.Completed(
                        "cbt-prepare",
                        "failed",
                        errorCode,
                        operation: cbtPrepareOperation,
                        message: failureDetail);
                    CLog.WriteLine(cbtFailureStep.ToString());
                    CFunLog.SetFailureStep(cbtFailureStep);
                    CFunLog.RecordFailure(cbtPrepareOperation, errorCode, failureDetail, null, CFunLog.Args(CFunLog.Mask));
                    InlineDisconnectRemotePath();
                    return RecordBackupVmReturn(errorCode, BackupModel, Version, isFreeESXi);
                }
                // The mode can be settled now, without disk checks, when a full backup was
                // requested, the preparation only allows continuing without CBT, or the initial
                // CBT read is missing, failed or not Enabled. Only an incremental or differential
                // request with CBT already enabled waits until after the snapshot, when per-disk
                // baselines can be validated.
                bool needsModeResolution = BackupModel == 1 ||
                    cbtPreparation.CbtPreparation.CanContinueWithoutCbt ||
                    cbtPreparation.InitialCbt == null ||
                    !cbtPreparation.InitialCbt.Success ||
                    cbtPreparation.InitialCbt.State != EsxiCbtState.Enabled;
                if (needsModeResolution)
                {
                    // diskBaselineChecks is still empty at this point, so this decision rests on
                    // the CBT results alone.
                    cbtModeDecision = new VmBackupModeResolver().Resolve(
                        BackupModel,
                        cbtPreparation.InitialCbt,
                        cbtPreparation.CbtPreparation,
                        diskBaselineChecks);
                    SetCurrentBackupV3Operation("backup-mode-resolve", "VhdOperater.ApplyResolvedBackupMode");
                    // ApplyResolvedBackupMode may rewrite BackupModel, strLastVerPath and
                    // hsLastChangeId. A false return ends the run with its error before any disk
                    // is mounted.
                    if (!ApplyResolvedBackupMode(cbtModeDecision, ref BackupModel, ref strLastVerPath, ref hsLastChangeId))
                    {
                        InlineDisconnectRemotePath();
                        return RecordBackupVmReturn(m_ErrorInfo.GetErrorCode(), BackupModel, Version, isFreeESXi);
                    }
                }
            }
            // Incremental or differential run with a previous point. A candidate container is
            // prepared and mounted before the snapshot so the previous baseline can be read from
            // it.
            if (!string.IsNullOrEmpty(strLastVerPath) && BackupModel != (int)EVMBackupModeType.VDDK_BACKUP_MODE_FULL)//增量or差异备份
            {
                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Get Last Backuppoint ChangeId!");
                CLog.WriteLine("LastVer " + strLastVerPath);

                // ConvertToIP gives the local or socket form of the last version path. It replaces
                // strLastVerPath only when that file exists there, while sLastVerPath is used as
                // the parent either way.
                sLastVerPath = ConvertToIP(strLastVerPath); //local file: "f:\a.vhdx"
                CLog.WriteLine("LastVer1 " + sLastVerPath);
                if (File.Exists(sLastVerPath))
                    strLastVerPath = sLastVerPath;

                // The candidate name is the destination plus " INCR" for mode 3 and " DIFF" for
                // any other non-full mode; for example, D:\bk\vm1 becomes D:\bk\vm1 INCR.
                lastVerFile = strDesPath + (BackupModel == 3 ? " INCR" : " DIFF"); //vhdx file path + model
                // An existing point with this name is mounted as it is; otherwise a new container
                // is created against the previous version.
                bExist = IsExistingBackupPointForV3(lastVerFile);
                int err = 0;
                SetCurrentBackupV3Operation("disk-prepare", "VhdOperater.CreateAndMountDisk");
                bCandidateMounted = bExist
                    ? MountExistingDisk(lastVerFile, ref strMountPoint)
                    : CreateAndMountDisk(lastVerFile, sLastVerPath, ref strMountPoint, out err); //local or socket path
                // On a mount failure, only a file this run just created is detached and deleted;
                // an existing point is left untouched. 4276 is set only if the mount helpers left
                // no error code of their own.
                if (!bCandidateMounted)
                {
                    if (!bExist)
                    {
                        string strFullPathDisk = this.ConvertToIP(lastVerFile);
                        int errmount = 0;
                        VMCommon.VHDHelper.Unmount(strFullPathDisk, ref errmount);
                        if (File.Exists(strFullPathDisk))
                        {
                            File.Delete(strFullPathDisk);
                        }
                    }
                    if (m_ErrorInfo.GetErrorCode() == 0)
                    {
                        m_ErrorInfo.SetErrorInfo(4276, err,
                            "[Vhd:BackupVirtualMachine] Failed to create or mount the backup candidate.");
                    }
                    InlineDisconnectRemotePath();
                    return RecordBackupVmReturn(m_ErrorInfo.GetErrorCode(), BackupModel, Version, isFreeESXi);
                }

                strDiskFileSavePath = lastVerFile;
                // From here on the candidate is the save path, and bNewTargetCreated decides
                // whether later failures may delete its file.
                bNewTargetCreated = !bExist;

                // err is written only by CreateAndMountDisk, so it stays 0 when an existing point
                // was mounted. A nonzero creation code with a successful mount skips reading the
                // previous baseline.
                if (err == 0)
                {
                    if (m_backupControlSession != null)
                    {
                        try
                        {
                            // With a control session, the previous CBT baseline comes from the
                            // mounted candidate. A read failure ends the run before any snapshot
                            // exists, so only the disk, a candidate this run created and the
                            // remote connection need releasing.
                            preparedSnapshotConfig = new VmBackupCbtBaselineStore().Read(strMountPoint);
                        }
                        catch (Exception exception)
                        {
                            // The candidate is detached, and deleted only if this run created it,
                            // before the baseline read error 4242 is recorded.
                            if (bCandidateMounted) RemoveDisk(vh, lastVerFile, strMountPoint, vm.VmId);
                            if (bCandidateMounted && bNewTargetCreated && File.Exists(this.ConvertToIP(lastVerFile)))
                                File.Delete(this.ConvertToIP(lastVerFile));
                            InlineDisconnectRemotePath();
                            m_ErrorInfo.SetErrorInfo(4242, exception.HResult, EsxiBackupControlSanitizer.Sanitize(
                                exception.GetType().FullName + ": " + exception.Message));
                            return RecordBackupVmReturn(m_ErrorInfo.GetErrorCode(), BackupModel, Version, isFreeESXi);
                        }
                    }
                    else
                    {
                        // Legacy route: the previous point's config.aci supplies the per-disk
                        // change IDs and the last backup's VM config.
                        string ccftpath = strMountPoint + cSepa + "config.aci";
                        if (!File.Exists(ccftpath))
                            CLog.WriteLine("file:config.aci does not exist.");
                        hsLastChangeId = new Hashtable();
                        bool ret = GetLastChangeIdTable(ccftpath, ref hsLastChangeId, clearEntity.iscsi);
                        // A failed read clears m_ErrorInfo rather than failing the run. The
                        // resulting empty table makes the check below switch the run to full.
                        if (ret == false)
                            m_ErrorInfo.SetErrorInfo(0, 0, string.Empty);

                        ReadVmCongfigInfo(ccftpath, ref lastBackupConfig);
                    }
                }
            }

            // Legacy downgrade. Without a control session, an incremental or differential run
            // needs a non-empty change-ID table or it runs as full. This also applies when no
            // previous version path was given, because hsLastChangeId is then still null.
            if (m_backupControlSession == null && (hsLastChangeId == null || hsLastChangeId.Count == 0)
                && BackupModel != (int) EVMBackupModeType.VDDK_BACKUP_MODE_FULL)
            {
                BackupModel = (int) EVMBackupModeType.VDDK_BACKUP_MODE_FULL; //use full
                CLog.WriteLine("table is null");
            }


            // Control-session route. The snapshot is taken here, after the candidate is ready, so
            // its config can be compared with the stored baseline.
            if (this.m_backupControlSession != null)
            {
                SetCurrentBackupV3Operation("snapshot-create", "VhdOperater.CreateVMSnapshot");
                if (IsV3CancellationRequested())
                {
                    // A cancellation seen now records the cancellation transfer error and skips
                    // snapshot creation. The null snapsMor then takes the same exit as a failed
                    // snapshot.
                    m_ErrorInfo.SetErrorInfo(
                        VmBackupCancellationPolicyV3.ResolveTransferError(true, 0),
                        0,
                        "Backup cancelled before snapshot creation.");
                }
                snapsMor = IsV3CancellationRequested()
                    ? null
                    : CreateVMSnapshot(false, vm, string.Empty, true);
                if (snapsMor == null)
                {
                    // For a failed or skipped snapshot, the candidate is detached and deleted only
                    // if this run created it, then the recorded error is returned.
                    if (bCandidateMounted)
                    {
                        RemoveDisk(vh, lastVerFile, strMountPoint, vm.VmId);
                        if (bNewTargetCreated)
                        {
                            string strFullPathDisk = this.ConvertToIP(lastVerFile);
                            if (File.Exists(strFullPathDisk))
                            {
                                File.Delete(strFullPathDisk);
                            }
                        }
                    }
                    InlineDisconnectRemotePath();
                    return RecordBackupVmReturn(m_ErrorInfo.GetErrorCode(), BackupModel, Version, isFreeESXi);
                }

                SetCurrentBackupV3Operation("snapshot-config-read", "VhdOperater.ReadSnapshotConfig");
                // Without the snapshot config no baseline comparison or disk plan is possible, so
                // the snapshot is removed and the run fails with 4242.
                snapshotConfig = ReadSnapshotConfig(snapsMor);
                if (snapshotConfig == null)
                {
                    CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                        "snapshot-config-read",
                        "failed",
                        4242,
                        operation: "VhdOperater.ReadSnapshotConfig",
                        message: "snapshot config is missing").ToString());
                    m_ErrorInfo.SetErrorInfo(4242, 0,
                        "[Vhd:BackupVirtualMachine] snapshot config is missing.");
                    m_backupControlSession.RemoveBackupSnapshot(vm, snapsMor);
                    if (bCandidateMounted)
                    {
                        RemoveDisk(vh, lastVerFile, strMountPoint, vm.VmId);
                        if (bNewTargetCreated)
                        {
                            string strFullPathDisk = this.ConvertToIP(lastVerFile);
                            if (File.Exists(strFullPathDisk))
                            {
                                File.Delete(strFullPathDisk);
                            }
                        }
                    }
                    InlineDisconnectRemotePath();
                    return RecordBackupVmReturn(m_ErrorInfo.GetErrorCode(), BackupModel, Version, isFreeESXi);
                }
                CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                    "snapshot-config-read",
                    "success",
                    0,
                    operation: "VhdOperater.ReadSnapshotConfig").ToString());

                // Per-disk validation runs only when the mode is still open, the run is not full,
                // CBT was enabled at the start and a baseline was read from the candidate.
                // Otherwise diskBaselineChecks stays empty.
                if (cbtModeDecision == null &&
                    BackupModel != (int)EVMBackupModeType.VDDK_BACKUP_MODE_FULL &&
                    cbtPreparation.InitialCbt != null &&
                    cbtPreparation.InitialCbt.Success &&
                    cbtPreparation.InitialCbt.State == EsxiCbtState.Enabled &&
                    preparedSnapshotConfig != null)
                {
                    if (snapshotConfig != null)
                    {
                        try
                        {
                            // The snapshot config is normalized with the VM reference, the
                            // snapshot reference and the current UTC time. Each disk is then
                            // checked against the stored baseline by querying changed areas, and
                            // the query gets a cancellation check so a cancel can end it.
                            diskBaselineChecks = new VmBackupDiskBaselineValidator(
                                new VmChangedDiskAreaQuery(
                                    vm,
                                    () => IsV3CancellationRequested())).Validate(
                                new VmSnapshotConfigNormalizer().Normalize(
                                    snapshotConfig,
                                    vm.GetVmMorValue(),
                                    snapsMor.Value,
                                    DateTime.UtcNow).Document,
                                preparedSnapshotConfig,
                                snapsMor);
                        }
                        catch (Exception exception)
                        {
                            // A cancellation, whether thrown as OperationCanceledException or seen
                            // as a pending request, maps to the cancellation transfer error; any
                            // other failure becomes 4262. The snapshot, candidate and connection
                            // are released before returning.
                            int errorCode = exception is OperationCanceledException || IsV3CancellationRequested()
                                ? VmBackupCancellationPolicyV3.ResolveTransferError(true, 0)
                                : 4262;
                            string detail = EsxiBackupControlSanitizer.Sanitize(
                                exception.GetType().FullName + ": " + exception.Message);
                            m_backupControlSession.RemoveBackupSnapshot(vm, snapsMor);
                            if (bCandidateMounted) RemoveDisk(vh, lastVerFile, strMountPoint, vm.VmId);
                            if (bCandidateMounted && bNewTargetCreated && File.Exists(this.ConvertToIP(lastVerFile)))
                                File.Delete(this.ConvertToIP(lastVerFile));
                            InlineDisconnectRemotePath();
                            m_ErrorInfo.SetErrorInfo(errorCode, exception.HResult, detail);
                            return RecordBackupVmReturn(errorCode, BackupModel, Version, isFreeESXi);
                        }
                    }
                }

                if (cbtModeDecision == null)
                {
                    // This is the deferred decision. It now includes the baseline checks, which
                    // are empty when validation was skipped above.
                    cbtModeDecision = new VmBackupModeResolver().Resolve(
                        BackupModel,
                        cbtPreparation.InitialCbt,
                        cbtPreparation.CbtPreparation,
                        diskBaselineChecks);
                    SetCurrentBackupV3Operation("backup-mode-resolve", "VhdOperater.ApplyResolvedBackupMode");
                    if (!ApplyResolvedBackupMode(cbtModeDecision, ref BackupModel, ref strLastVerPath, ref hsLastChangeId))
                    {
                        // A rejected decision at this stage also has a snapshot to remove, besides
                        // the candidate and the connection.
                        m_backupControlSession.RemoveBackupSnapshot(vm, snapsMor);
                        if (bCandidateMounted)
                        {
                            RemoveDisk(vh, lastVerFile, strMountPoint, vm.VmId);
                            if (bNewTargetCreated)
                            {
                                string strFullPathDisk = this.ConvertToIP(lastVerFile);
                                if (File.Exists(strFullPathDisk))
                                {
                                    File.Delete(strFullPathDisk);
                                }
                            }
                        }
                        InlineDisconnectRemotePath();
                        return RecordBackupVmReturn(m_ErrorInfo.GetErrorCode(), BackupModel, Version, isFreeESXi);
                    }
                }
                // Change extents are passed on only for non-full runs and only from checks whose
                // query succeeded with extents. Keys are the current device keys, and ToDictionary
                // requires them to be distinct among the kept checks.
                validatedChangeExtents = BackupModel == (int)EVMBackupModeType.VDDK_BACKUP_MODE_FULL
                    ? null
                    : diskBaselineChecks
                        .Where(x => x != null && x.QuerySucceeded && x.ChangeExtents != null)
                        .ToDictionary(
                            x => x.CurrentDeviceKey,
                            x => x.ChangeExtents);
            }

            // A candidate still mounted while the final mode is full, after either downgrade, is
            // no longer used. It is detached, its drive letter released and its file deleted,
            // whether or not this run created it.
            if (bCandidateMounted && BackupModel == (int)EVMBackupModeType.VDDK_BACKUP_MODE_FULL)//增量or差异备份路径错误，转完整备份
            {
                string fullPathLastVerFile = ConvertToIP(lastVerFile);
                int err = 0;
                bool bRet = VMCommon.VHDHelper.Unmount(fullPathLastVerFile, ref err);
                ReleaseTemporaryDriveLetter(strMountPoint);
                try
                {
                    if (File.Exists(fullPathLastVerFile))
                    {
                        File.Delete(fullPathLastVerFile);
                    }
                }
                catch (Exception ex)
                {
                    // If the file cannot be deleted, the run stops with 4225 and removes the
                    // session snapshot if there is one. The same happens below if the file is
                    // still present after a delete that did not throw.
                    m_ErrorInfo.SetErrorInfo(
                        4225,
                        err,
                        "[Vhd:BackupVirtualMachine] Failed to discard the downgraded backup candidate: " + ex.Message);
                    if (m_backupControlSession != null && snapsMor != null)
                    {
                        m_backupControlSession.RemoveBackupSnapshot(vm, snapsMor);
                    }
                    InlineDisconnectRemotePath();
                    return RecordBackupVmReturn(
                        m_ErrorInfo.GetErrorCode(),
                        BackupModel,
                        Version,
                        isFreeESXi);
                }
                if (File.Exists(fullPathLastVerFile))
                {
                    m_ErrorInfo.SetErrorInfo(
                        4225,
                        err,
                        "[Vhd:BackupVirtualMachine] The downgraded backup candidate still exists after cleanup.");
                    if (m_backupControlSession != null && snapsMor != null)
                    {
                        m_backupControlSession.RemoveBackupSnapshot(vm, snapsMor);
                    }
                    InlineDisconnectRemotePath();
                    return RecordBackupVmReturn(
                        m_ErrorInfo.GetErrorCode(),
                        BackupModel,
                        Version,
                        isFreeESXi);
                }
                // A failed detach is only logged at this point, because the file is already gone.
                if (!bRet)
                {
                    CLog.WriteLine(
                        "[Vhd:BackupVirtualMachine] candidate detach returned " + err +
                        ", but the candidate file was removed successfully.");
                }
                // Candidate state is reset and a fresh mount point fetched, so the full run below
                // mounts or creates its own container.
                bCandidateMounted = false;
                lastVerFile = string.Empty;
                bExist = false;
                bNewTargetCreated = false;
                strDiskFileSavePath = string.Empty;
                strMountPoint = GetMountPoint(m_iTaskId, vm.VmId);
            }

            // The final container name gets the suffix of the final mode. Any value other than
            // incremental or differential, including full, gets " FULL"; for example, D:\bk\vm1
            // becomes D:\bk\vm1 FULL.
            switch (BackupModel)
            {
                case (int)EVMBackupModeType.VDDK_BACKUP_MODE_INCREMENTAL:
                    strDesPath = strDesPath + " INCR";
                    break;
                case (int)EVMBackupModeType.VDDK_BACKUP_MODE_DIFFERENTIAL:
                    strDesPath = strDesPath + " DIFF";
                    break;
                default:
                    strDesPath = strDesPath + " FULL";
                    break;
            }
            strDiskFileSavePath = strDesPath;
            m_actualBackupRoot = strDiskFileSavePath;
            // A candidate created by this run cannot be a point to resume, so the check is
            // skipped. Otherwise an existing point under the final name sends the run down the
            // resume path below.
            if (!bNewTargetCreated)
            {
                bExist = IsExistingBackupPointForV3(strDesPath);
                if (bExist)
                {
                    CLog.WriteLine("[Vhd:BackupVirtual] existing V3 backup point detected:" + strDesPath);
                }
            }
            else if (bNewTargetCreated)
            {
                CLog.WriteLine("[Vhd:BackupVirtual] skip existing V3 backup point check for newly created target:" + strDesPath);
            }

            // Legacy downgrade to full. The last version references and the change table are
            // dropped, and any container already at the FULL path is detached and deleted. The
            // callback is told the real mode.
            if (m_backupControlSession == null && requestedBackupMode != BackupModel &&
                BackupModel == (int)EVMBackupModeType.VDDK_BACKUP_MODE_FULL)
            {
                strLastVerPath = clearEntity.strLastVerPath = string.Empty;
                clearEntity.isFullBackup = true;
                if (hsLastChangeId != null)
                {
                    hsLastChangeId.Clear();
                }
                if (!string.IsNullOrEmpty(strDiskFileSavePath))
                {
                    int errorDowngrade = 0;
                    VMCommon.VHDHelper.Unmount(strDiskFileSavePath, ref errorDowngrade);
                    if (File.Exists(strDiskFileSavePath))
                    {
                        File.Delete(strDiskFileSavePath);
                    }
                }
                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemRealBackupMode(m_iTaskId, vm.GetUUid(), BackupModel);
                }
            }

            diskDirectoryPath = strMountPoint;
            string cfgDirectPath = "";
            string modifiedCfgPath = "";
            List<string> diskList = new List<string>();
            clearEntity.DiskSaveDirectory = diskDirectoryPath;
            // Default change area path inside the mount point. The V3 route and GetSrcVmDiskInfo
            // replace it with the file they actually write.
            string changeAreaPath = strMountPoint + "\\change.aci";
            List<string> newDisks = new List<string>();
            try
            {

                clearEntity.CfgSaveDirectory = strDiskFileSavePath;

                int nDCreateErrorCode = 0;
                SetCurrentBackupV3Operation("disk-prepare", "VhdOperater.CreateAndMountDisk");
                // An already mounted candidate is reused. Otherwise an existing point is mounted,
                // or a new container is created with no parent for full runs and the previous
                // version as parent for the other modes.
                bool bMountSuccess = bCandidateMounted || (bExist
                    ? MountExistingDisk(strDiskFileSavePath, ref strMountPoint)
                    : CreateAndMountDisk(strDiskFileSavePath, BackupModel == (int) EVMBackupModeType.VDDK_BACKUP_MODE_FULL ? string.Empty : sLastVerPath, ref strMountPoint, out nDCreateErrorCode)); //backup path
                if (!bMountSuccess)
                {
                    nRet = m_ErrorInfo.GetErrorCode();
                }
                else
                {
                    // Any container this run created counts as new, so failure cleanup may delete
                    // it.
                    if (!bExist)
                    {
                        bNewTargetCreated = true;
                    }

                    diskDirectoryPath = strMountPoint;
                    clearEntity.DiskSaveDirectory = diskDirectoryPath;

                    // Resume path: an existing backup point continues from the state recorded in
                    // its root instead of starting a new transfer.
                    if (bExist)
                    {
                        // The snapshot taken earlier in this run is not the one a resume continues
                        // from, so it is removed first. A failed removal ends the run with the
                        // provider's error.
                        if (m_backupControlSession != null && snapsMor != null)
                        {
                            EsxiBackupControlResult removeResult = m_backupControlSession.RemoveBackupSnapshot(vm, snapsMor);
                            if (!removeResult.Success)
                            {
                                nRet = removeResult.ErrorCode;
                                m_ErrorInfo.SetErrorInfo(nRet, 0, removeResult.ErrorMessage);
                                goto ONVMBACKUP_END;
                            }
                            snapsMor = null;
                        }

                        // The snapshot reference for the resume is rebuilt from what the backup
                        // root holds, so final cleanup works on that snapshot.
                        snapsMor = BuildSnapshotMorFromRoot(diskDirectoryPath);
                        if (!ValidateV3ResumeCandidate(diskDirectoryPath, vm, cbtModeDecision))
                        {
                            nRet = m_ErrorInfo.GetErrorCode();
                            goto ONVMBACKUP_END;
                        }
                        // bNeedClear is set only after validation passes, so failure cleanup
                        // considers discarding this resume point only from this step on.
                        bNeedClear = true;
                        if (!RecordV3ResumeAttempt(diskDirectoryPath))
                        {
                            nRet = m_ErrorInfo.GetErrorCode();
                            goto ONVMBACKUP_END;
                        }
                        // The resume result goes straight to the common end, where
                        // ShouldKeepSnapshotForResume decides whether another attempt is possible.
                        nRet = RunV3ResumeWorkDir(diskDirectoryPath, vm, clearEntity.diskPercent, clearEntity.startPercent);
                        goto ONVMBACKUP_END;
                    }
                    else
                    {
                        CLog.WriteLine("ESXi Server is Free License? " + isFreeESXi);
                        if (this.m_callBack != null)
                        {
                            this.m_callBack.SetTaskItemStat(this.m_iTaskId, vm.GetUUid(), emTaskStat.emTaskStat_Start);
                            // The task total is 100 because progress is reported in percent.
                            this.m_callBack.SetTaskItemTotalSize(this.m_iTaskId, vm.GetUUid(), 100L);
                        }
                        // Legacy route only: change tracking is checked on the VM before the
                        // snapshot, because the control-session route already prepared CBT.
                        if (m_backupControlSession == null)
                        {
                            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Reconfig ChangeTrackingEnabled!");
                            if (!CheckCBT(backupPolicy.UsesLegacyFreeManagement, vm, false))
                            {
                                nRet = m_ErrorInfo.GetErrorCode();
                                goto ONVMBACKUP_END;
                            }
                        }


                        //back config
                        string source_cfg_path;
                        SetCurrentBackupV3Operation("vm-config-download", "CvmExtention.DownloadConfig");
                        // DownloadConfig signals failure with a string starting with "Error:" and
                        // leaves the details in m_ErrorInfo, which gets a prefix here. An empty
                        // result is a separate failure with 4242.
                        source_cfg_path = DownloadConfig(vm, diskDirectoryPath);
                        if (source_cfg_path.StartsWith("Error:"))
                        {
                            nRet = m_ErrorInfo.GetErrorCode();
                            m_ErrorInfo.m_strErrorInfo = "[Vhd:BackupVirtual] " + m_ErrorInfo.m_strErrorInfo;
                            goto ONVMBACKUP_END;
                        }

                        if (string.IsNullOrEmpty(source_cfg_path))
                        {
                            nRet = 4242;
                            m_ErrorInfo.SetErrorInfo(nRet, 0, "[Vhd:BackupVirtual] backup config failed.");
                            goto ONVMBACKUP_END;
                        }

                        SetCurrentBackupV3Operation("nvram-backup", "VhdOperater.BackupVirtualMachineNvram");
                        BackupVirtualMachineNvram(diskDirectoryPath, vm.m_strVmFile, strMountPoint);
                        // Only the part after the last separator is kept; for example, a path
                        // ending in /vm1.vmx gives vm1.vmx. It is compared with the .vmx files
                        // listed below.
                        cfgDirectPath = source_cfg_path.Substring(source_cfg_path.LastIndexOf(cSepa) + 1);
                        // The control-session route already holds a snapshot, so a new one is
                        // created here only on the legacy route.
                        if (snapsMor == null)
                        {

                            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Create 'welbelor_backup' snapshot!");
                            snapsMor = CreateVMSnapshot(backupPolicy.UsesLegacyFreeManagement, vm, string.Empty, true);
                        }

                        if (snapsMor == null)
                        {
                            nRet = m_ErrorInfo.GetErrorCode();
                            goto ONVMBACKUP_END;
                        }

                        // First progress step, reported once the config and snapshot exist.
                        m_iProgress += 5;
                        if (this.m_callBack != null)
                        {
                            this.m_callBack.SetTaskItemCompletedSize(this.m_iTaskId, vm.GetUUid(), m_iProgress);
                        }

                        // config.aci in the backup root is the legacy config artifact; the retry
                        // path below deletes it and writes it again.
                        string configDirectory = diskDirectoryPath + cSepa + "config.aci";
                        ArrayList diskInfoList = new ArrayList();
                        bool bRetry_acb_Snap = false;
                        // The loop runs at most twice: once normally, and once more after a legacy
                        // 4243 result, because bRetry_acb_Snap blocks a second retry.
                        while (true)
                        {
                            // V3 route. The normalized snapshot config becomes the document from
                            // which the CBT baseline, the legacy config copy, the disk plan and
                            // the change area files are written.
                            if (m_backupV3Request != null)
                            {
                                VmSnapshotConfigResult normalizedSnapshot = new VmSnapshotConfigNormalizer()
                                    .Normalize(snapshotConfig, vm.GetVmMorValue(), snapsMor.Value, DateTime.UtcNow);
                                if (!normalizedSnapshot.Success)
                                {
                                    nRet = 4242;
                                    m_ErrorInfo.SetErrorInfo(nRet, 0,
                                        "[Vhd:BackupVirtualMachine] " + normalizedSnapshot.ErrorMessage);
                                    goto ONVMBACKUP_END;
                                }
                                snapshotDocument = normalizedSnapshot.Document;
                                // NVRAM files in the root are recorded by file name, in ordinal
                                // case-insensitive order.
                                snapshotDocument.Nvram.BackupRelativePaths = Directory
                                    .GetFiles(diskDirectoryPath, "*.nvram")
                                    .Select(Path.GetFileName)
                                    .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                                    .ToList();
                                // The baseline is marked valid only when CBT preparation
                                // succeeded, was verified and ended Enabled. A run without
                                // preparation data stores an invalid baseline.
                                VmBackupCbtBaselineStore.ApplyPreparation(
                                    snapshotDocument,
                                    cbtPreparation != null &&
                                    cbtPreparation.CbtPreparation != null &&
                                    cbtPreparation.CbtPreparation.Success &&
                                    cbtPreparation.CbtPreparation.Verified &&
                                    cbtPreparation.CbtPreparation.FinalState == EsxiCbtState.Enabled);
                                // The saved baseline is what a later incremental run reads back
                                // from its mounted candidate through
                                // VmBackupCbtBaselineStore.Read.
                                new VmBackupCbtBaselineStore().Save(diskDirectoryPath, snapshotDocument);
                                VmLegacyBackupArtifactWriter artifactWriter = new VmLegacyBackupArtifactWriter();
                                // A compatibility copy of the snapshot config, carrying the
                                // baseline validity flag, goes to config.aci for readers of the
                                // legacy layout.
                                artifactWriter.WriteConfig(
                                    configDirectory,
                                    VmBackupCbtBaselineStore.CompatibilityCopy(
                                        snapshotConfig,
                                        snapshotDocument.CbtBaselineValid));
                                SetCurrentBackupV3Operation("disk-plan-build", "VmBackupDiskPlanBuilder.Build");
                                // A full disk read is required when the mode decision asks for it,
                                // or for a full run whose baseline is not valid. Validated extents
                                // are null for full runs.
                                diskPlan = new VmBackupDiskPlanBuilder().Build(new VmBackupDiskPlanRequest
                                {
                                    SnapshotConfig = snapshotDocument,
                                    ValidatedChangeExtents = validatedChangeExtents,
                                    BackupMode = BackupModel,
                                    RequiresFullDiskRead = (cbtModeDecision != null && cbtModeDecision.RequiresFullDiskRead) ||
                                        (BackupModel == (int)EVMBackupModeType.VDDK_BACKUP_MODE_FULL &&
                                            !snapshotDocument.CbtBaselineValid),
                                    BackupRoot = diskDirectoryPath,
                                    VmMor = vm.GetVmMorValue()
                                });
                                // A plan failure keeps the builder's own error code and message.
                                if (!diskPlan.Success)
                                {
                                    var diskPlanFailure = VMHelper.Logging.V3StructuredLog.Backup.Completed(
                                        "disk-plan-build",
                                        "failed",
                                        diskPlan.ErrorCode,
                                        operation: "VmBackupDiskPlanBuilder.Build",
                                        message: diskPlan.ErrorMessage);
                                    CLog.WriteLine(diskPlanFailure.ToString());
                                    nRet = diskPlan.ErrorCode;
                                    m_ErrorInfo.SetErrorInfo(nRet, 0, diskPlan.ErrorMessage);
                                    goto ONVMBACKUP_END;
                                }
                                var diskPlanSuccess = VMHelper.Logging.V3StructuredLog.Backup.Completed(
                                    "disk-plan-build",
                                    "success",
                                    0,
                                    null,
                                    "VmBackupDiskPlanBuilder.Build",
                                    null,
                                    new[]
                                    {
                                        VMHelper.Logging.V3LogField.Value("diskCount", diskPlan.TotalCount),
                                        VMHelper.Logging.V3LogField.Value("skippedCount", diskPlan.SkippedCount)
                                    });
                                CLog.WriteLine(diskPlanSuccess.ToString());

                                // WriteChangeAreas returns the path that replaces the default
                                // change area path. It is handed to the transfer and deleted after
                                // the run.
                                changeAreaPath = artifactWriter.WriteChangeAreas(
                                    diskDirectoryPath,
                                    diskPlan.Disks);
                                // NewDisks and OldDisks are appended together for each planned
                                // disk, so index i in both refers to the same disk for map.txt and
                                // the .vmx rewrite.
                                foreach (VmBackupDiskPlanItem disk in diskPlan.Disks)
                                {
                                    diskInfoList.Add(disk.Transfer);
                                    clearEntity.NewDisks.Add(disk.NewDiskName);
                                    clearEntity.OldDisks.Add(disk.OriginalDiskName);
                                }
                                foreach (VmBackupSkippedDiskPlanItem skippedDisk in diskPlan.SkippedDisks)
                                {
                                    clearEntity.CannotBackupDisks.Add(skippedDisk.Transfer);
                                }
                                // nBackupNumber takes the plan's total disk count and nCountNumber
                                // the skipped count; the checks after the loop compare the two.
                                nBackupNumber = diskPlan.TotalCount;
                                nCountNumber = diskPlan.SkippedCount;
                                strCannotBackUpDisks = diskPlan.CannotBackupDiskText;
                            }
                            else
                            {
                                // Legacy route. The VM config is saved with the snapshot, then
                                // GetSrcVmDiskInfo fills diskInfoList, the counts, the
                                // skipped-disk text and the change area path.
                                if (SaveVmConfig(vm, configDirectory, snapsMor) < 0)
                                {
                                    nRet = m_ErrorInfo.GetErrorCode();
                                    goto ONVMBACKUP_END;
                                }


                                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Get VirtualMachine DiskInfo!");
                                nRet = GetSrcVmDiskInfo(vm, snapsMor, strLastVerPath, diskList, strMountPoint, diskInfoList,
                                    hsLastChangeId, out nBackupNumber, out nCountNumber,
                                    out strCannotBackUpDisks, out changeAreaPath, validatedChangeExtents);
                            }
                            // Both 0 and 4273 continue to the config rewrite; the all-skipped case
                            // is decided there from the counts.
                            if (nRet == 0 || nRet == 4273)
                            {
                                goto ONACBAILBACKUP;
                            }
                            // A legacy 4243 result gets one retry. The code waits three seconds,
                            // removes the snapshot by the policy's route, drops config.aci, takes
                            // a new snapshot, saves the config again and clears the collected
                            // state before looping.
                            if (m_backupV3Request == null && nRet == 4243 && bRetry_acb_Snap == false)
                            {
                                Thread.Sleep(3000);
                                bRetry_acb_Snap = true;

                                if (backupPolicy.SnapshotRoute == EsxiBackupSnapshotRoute.V3Provider)
                                {
                                    EsxiBackupControlResult removeResult = m_backupControlSession.RemoveBackupSnapshot(vm, snapsMor);
                                    if (!removeResult.Success)
                                    {
                                        nRet = removeResult.ErrorCode;
                                        m_ErrorInfo.SetErrorInfo(nRet, 0, removeResult.ErrorMessage);
                                        goto ONVMBACKUP_END;
                                    }
                                }
                                else if (backupPolicy.SnapshotRoute == EsxiBackupSnapshotRoute.LegacyFreeSsh)
                                {
                                    if (freeEsxi == null)
                                    {
                                        freeEsxi = new FreeEsxiHelper(m_svrUtil, m_ErrorInfo);
                                    }
                                    CErrorInfo errRi = freeEsxi.RemoveSnapshot(vm.GetVmMorValue(), vm.m_strName, "acb_backup", snapsMor.Value);
                                    if (errRi.GetErrorCode() != 0)
                                    {
                                        nRet = errRi.GetErrorCode();
                                        m_ErrorInfo = errRi;
                                        goto ONVMBACKUP_END;
                                    }
                                }
                                else
                                {
                                    vm.removeSnapshot(snapsMor, false);
                                    if (vm.GetErrorInfo().GetErrorCode() != 0)
                                    {
                                        m_ErrorInfo = vm.GetErrorInfo();
                                        nRet = m_ErrorInfo.GetErrorCode();
                                        goto ONVMBACKUP_END;
                                    }
                                }
                                if (File.Exists(configDirectory)) //cfg file may not found if failed
                                    File.Delete(configDirectory);

                                //重新创建快照
                                snapsMor = CreateVMSnapshot(backupPolicy.UsesLegacyFreeManagement, vm, string.Empty, true);
                                if (snapsMor == null)
                                {
                                    nRet = m_ErrorInfo.GetErrorCode();
                                    goto ONVMBACKUP_END;
                                }

                                if (SaveVmConfig(vm, configDirectory, snapsMor) < 0)
                                {
                                    nRet = m_ErrorInfo.GetErrorCode();
                                    goto ONVMBACKUP_END;
                                }
                                diskInfoList.Clear();
                                validatedChangeExtents = null;
                                // The error left by the first attempt is cleared so it is not
                                // reported if the retry succeeds.
                                m_ErrorInfo.SetErrorInfo(0, 0, string.Empty);
                                continue;
                            }
                            else
                            {
                                // Any other error ends the run, with its message prefixed.
                                m_ErrorInfo.m_strErrorInfo = "[BackupVirutal]" + m_ErrorInfo.m_strErrorInfo;
                                goto ONVMBACKUP_END;
                            }
                        }

                        ONACBAILBACKUP:


                        bool bFindCfg = false;
                        // Every .vmx file in the root that differs from cfgDirectPath gets its
                        // disk names rewritten from old to new. If several match, the last one
                        // becomes modifiedCfgPath; if none match, the run fails with 4242.
                        string[] cfgfiles = Directory.GetFiles(diskDirectoryPath, "*.vmx");
                        foreach (string cfgfile in cfgfiles)
                        {
                            if (cfgfile != cfgDirectPath)
                            {
                                bFindCfg = true;
                                GARVEVAN.SshIns.InstantHelper.ChangedConfigDiskName(cfgfile, clearEntity.NewDisks, clearEntity.OldDisks, false, true);
                                modifiedCfgPath = cfgfile;
                            }
                        }
                        if (bFindCfg == false)
                        {
                            nRet = 4242;
                            m_ErrorInfo.SetErrorInfo(nRet, 0, "[Vhd:BackupVirutal] modify cfg failed,cannot found vm cfg in back dir.");
                            goto ONVMBACKUP_END;
                        }

                        //===========can not backup disk===========
                        //check total disk and can backup disk,if diskInfoList.Count = 0,must CANNOT_BACKUP_INDEPENDENT
                        string map = Path.Combine(diskDirectoryPath, "map.txt");
                        // map.txt is overwritten with one NEWNAME;OLDNAME line per disk, pairing
                        // the two lists by index.
                        StreamWriter sw = new StreamWriter(map, false);
                        for (int i = 0; i < clearEntity.NewDisks.Count; i++)
                        {
                            sw.WriteLine(clearEntity.NewDisks[i] + ";" + clearEntity.OldDisks[i]);
                        }
                        sw.Close();
                        //<v3.4 if only have DependentDiskMode=independent_nonpersistent&independent_persistent disk then return CANNOT_BACKUP_INDEPENDENT
                        if (diskInfoList.Count == 0 && nCountNumber == nBackupNumber)
                        {
                            nRet = 4273;
                            m_ErrorInfo.SetErrorInfo(nRet, 1, "[Vhd:BackupVirutal] All disk is independent_nonpersistent or independent_persistent mode,can not backup.");
                            CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                            goto ONVMBACKUP_END;
                        }
                        else
                        {
                            // When some but not all disks are skipped, their file names, taken
                            // after the last '/', are removed from the rewritten .vmx; for
                            // example, 1 skipped of 3 removes one entry.
                            if (nCountNumber > 0 && nCountNumber < nBackupNumber) //if total disk is independent_nonpersistent or independent_persistent,don't need modify fvm
                            {
                                CLog.WriteLine(string.Format("Exist can not backup disk，count:{0}", nCountNumber));
                                List<string> willRemoveDisk = clearEntity.CannotBackupDisks.Select(di => di.filename.Substring(di.filename.LastIndexOf("/") + 1)).ToList();
                                GARVEVAN.SshIns.InstantHelper.RemoveDisk(modifiedCfgPath, willRemoveDisk);
                                foreach (BACKUP_DISK_PARAM di in clearEntity.CannotBackupDisks)
                                {
                                    CLog.WriteLine("   ->:" + di.filename);
                                }
                            }
                        }

                        //<v4.8 if don't need backup disk,return with CLog & RPC Type
                        if ((diskInfoList.Count == 0) && (nCountNumber < nBackupNumber))
                        {
                            nRet = 0;
                            CLog.WriteLine("Nothing need to backup!");
                            GARVEVAN.SshIns.InstantHelper.ChangeFlag(newDisks);
                            goto ONVMBACKUP_END;
                        }

                        // A cancellation seen through m_status before the transfer ends the run
                        // with VMM_CANCELLED.
                        if (m_status == (int)emTaskStat.emTS_Cancelling) //already cancel
                        {
                            nRet = VMException.VMM_CANCELLED;
                            goto ONVMBACKUP_END;
                        }

                        // Destination disks that do not exist yet get create=1 and are collected
                        // in newDisks, which ChangeFlag receives after a committed success.
                        foreach (BACKUP_DISK_PARAM di in diskInfoList)
                        {
                            if (!File.Exists(di.desname)) //crete new disk for bypass DiskLib Invalid creation request(60)
                            {
                                di.create = 1;
                                newDisks.Add(di.desname);
                            }
                        }

                        m_iProgress += 5;
                        if (this.m_callBack != null)
                        {
                            this.m_callBack.SetTaskItemCompletedSize(this.m_iTaskId, vm.GetUUid(), m_iProgress);
                        }

                        //--------------------------------
                        // transfer file

                        int type = (BackupModel == 1) ? 4 : 5;
                        string backupConfigPath = "moref=" + vm.GetVmMorValue();
                        // The config string carries only the VM's managed object reference, and
                        // the backup root is passed in local UNC form.
                        EXECUTE_PARAM param = GetBackupArgusment(1, type, Version, backupConfigPath,
                            snapsMor.Value, strThumbprint,
                            changeAreaPath, path2LocalUNC(diskDirectoryPath), diskInfoList);
                        CLog.WriteLine("backupLocalFile:" + (string.IsNullOrEmpty(changeAreaPath) ? "EMPTY" : changeAreaPath));
                        // strbackupLocalFile is the directory of the change area file including
                        // its trailing backslash; for example, X:\bk\change.aci gives X:\bk\. A
                        // path without a backslash gives an empty string.
                        param.strbackupLocalFile = string.IsNullOrEmpty(changeAreaPath) ? "" : changeAreaPath.Substring(0, changeAreaPath.LastIndexOf("\\") + 1);

                        param.strbackupUser = strUserName;
                        param.strbackupPW = strPW;
                        SetCurrentBackupV3Operation("manifest-draft", "VhdOperater.SaveBackupManifestV3");
                        // The manifest draft is written before any data moves. If it fails, no
                        // transfer starts and the error flows to the common cleanup.
                        if (!SaveBackupManifestV3(diskDirectoryPath, vm, snapsMor, BackupModel, Version,
                            diskPlan == null ? null : diskPlan.Disks))
                        {
                            nRet = m_ErrorInfo.GetErrorCode();
                            CFunLog.SetFailureStep(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                                "manifest-draft",
                                "failed",
                                nRet,
                                operation: "VhdOperater.SaveBackupManifestV3",
                                message: m_ErrorInfo.GetErrorInfo()));
                            CFunLog.RecordReturn("SaveBackupManifestV3", nRet, CFunLog.Args(CFunLog.Mask));
                        }
                        else
                        {
                        CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                            "manifest-draft",
                            "success",
                            0,
                            operation: "VhdOperater.SaveBackupManifestV3").ToString());
                        // With a control session, the transfer may start only after
                        // MarkTransferStarted succeeds; otherwise the run returns 4225 without
                        // starting VMDiskCore.
                        if (m_backupControlSession != null && !m_backupControlSession.MarkTransferStarted())
                        {
                            nRet = 4225;
                            m_ErrorInfo.SetErrorInfo(nRet, 0, "Backup management did not reach the snapshot-created stage.");
                            CFunLog.SetFailureStep(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                                "worker-dispatch",
                                "failed",
                                nRet,
                                message: m_ErrorInfo.GetErrorInfo()));
                            CFunLog.RecordReturn("BackupVirtualMachine", nRet, CFunLog.Args(CFunLog.Mask));
                        }
                        else
                        {
                        SetCurrentBackupV3Operation("disk-transfer", "VMDiskCore.Startup");
                        // The original UNC destination and the credentials go to VMDiskCore, which
                        // reports progress through the callback.
                        nRet = StartVMDiskCoreProcess(vm, param, strOldDesPath,
                            strUserName, strPW, this.m_callBack, clearEntity.diskPercent, clearEntity.startPercent, false);
                        bool cancellationRequested = IsV3CancellationRequested();
                        // A cancellation requested during the transfer is mapped by the
                        // cancellation policy together with the transfer's own result.
                        nRet = VmBackupCancellationPolicyV3.ResolveTransferError(
                            cancellationRequested,
                            nRet);
                        if (cancellationRequested)
                        {
                            m_ErrorInfo.SetErrorInfo(nRet, 0,
                                "[Vhd:BackupVirtualMachine] task has been cancel.");
                        }
                        else if (MarkV3ResumeInterrupted(diskDirectoryPath, nRet))
                        {
                            ApplyV3ResumeErrorPolicy(diskDirectoryPath, ref nRet);
                        }
                        else if (nRet == VDiskProcessInterruptedError)
                        {
                            nRet = 4225;
                            m_ErrorInfo.SetErrorInfo(nRet, VDiskProcessInterruptedError,
                                "[Vhd:BackupVirtualMachine] VMDiskCore interrupted before resume checkpoint material was complete.");
                        }
                        else
                        {
                            ApplyV3ResumeErrorPolicy(diskDirectoryPath, ref nRet);
                        }
                        // Only a transfer that ends with 0 commits the manifest. A commit failure
                        // replaces nRet with its error, so the point is treated as failed.
                        if (nRet == 0)
                        {
                            SetCurrentBackupV3Operation("manifest-commit", "VhdOperater.CommitBackupManifestV3");
                            if (!CommitBackupManifestV3(diskDirectoryPath, vm, snapsMor))
                            {
                                nRet = m_ErrorInfo.GetErrorCode();
                                CFunLog.SetFailureStep(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                                    "manifest-commit",
                                    "failed",
                                    nRet,
                                    operation: "VhdOperater.CommitBackupManifestV3",
                                    message: m_ErrorInfo.GetErrorInfo()));
                                CFunLog.RecordReturn("CommitBackupManifestV3", nRet, CFunLog.Args(CFunLog.Mask));
                                goto ONVMBACKUP_END;
                            }
                            CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                                "manifest-commit",
                                "success",
                                0,
                                operation: "VhdOperater.CommitBackupManifestV3").ToString());

                            // Newly created disks are flagged only after the manifest is
                            // committed.
                            GARVEVAN.SshIns.InstantHelper.ChangeFlag(newDisks);
                        }
                        }
                        }

                    }

                    ONVMBACKUP_END:
                    ;
                }
            }
            catch (Exception exCatch)
            {
                // Any exception in the main block becomes 4200, with the backup mode in the
                // message, and falls through to the same cleanup.
                nRet = 4200;
                m_ErrorInfo.SetErrorInfo(nRet, 0,
                    string.Format("[Vhd:BackupVirtual.catch]model:{0}=>backup failed,unknown ex:", BackupModel) +
                    exCatch.Message);
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
            }

            m_iProgress = 95;
            try
            {
                bool cancellationPolicyRequested = IsV3CancellationRequested();
                // When ShouldKeepSnapshotForResume keeps the snapshot for a later resume, it is
                // not removed, and the failure branch below only detaches the container.
                bool keepSnapshotForResume = ShouldKeepSnapshotForResume(nRet, diskDirectoryPath, snapsMor);
                if (!keepSnapshotForResume)
                {
                    if (snapsMor == null)
                    {
                        CLog.WriteLine("    ->snapsMor.Value is null.");
                    }
                    else
                    {
                        string snapshotTarget = snapsMor.Value;
                        // The removal route comes from the policy: the control session through the
                        // recorded cleanup helper, the free-host helper, or the VM object
                        // otherwise.
                        if (backupPolicy.SnapshotRoute == EsxiBackupSnapshotRoute.V3Provider)
                        {
                            SetCurrentBackupV3Operation("snapshot-cleanup", "EsxiBackupControlSession.RemoveBackupSnapshot");
                            EsxiBackupSnapshotCleanup.ExecuteAndRecord(
                                m_ErrorInfo,
                                m_iTaskId,
                                vm.GetVmMorValue(),
                                m_backupControlSession.ProviderName,
                                snapshotTarget,
                                () => m_backupControlSession.RemoveBackupSnapshot(vm, snapsMor),
                                message => CLog.WriteLine(message));
                        }
                        else if (backupPolicy.SnapshotRoute == EsxiBackupSnapshotRoute.LegacyFreeSsh)
                        {
                            CLog.WriteLine("    ->begin rm snap.isFree");
                            if (freeEsxi == null) freeEsxi = new FreeEsxiHelper(m_svrUtil, m_ErrorInfo);
                            CErrorInfo errSs = freeEsxi.RemoveSnapshot(vm.GetVmMorValue(), vm.m_strName, "acb_backup",
                                snapshotTarget);
                            CLog.WriteLine(string.Format("    ->finish rm snapshot:{0}, {1}", errSs.GetErrorCode(),
                                errSs.GetErrorInfo()));
                        }
                        else
                        {
                            // When CheckNetState reports false, the snapshot is removed by name
                            // through the server util. Otherwise it is removed by reference and
                            // then again by the name acb_backup, and each attempt catches its own
                            // exception so cleanup continues.
                            if (!m_svrUtil.CheckNetState())
                            {
                                CLog.WriteLine("Check net state:false");
                                try
                                {
                                    m_svrUtil.RemoveSpecifyVmShotsnap(m_svrUtil.GetIpAddr(), vm.m_strRealUuid,
                                        vm.m_strName, "acb_backup");
                                }
                                catch (Exception ne)
                                {
                                    CLog.WriteLine("    ->remove specify m ss failed:" + ne.Message);
                                }
                            }
                            else
                            {
                                CLog.WriteLine("Check net state:true");
                                try
                                {
                                    vm.removeSnapshot(snapsMor, false);
                                }
                                catch (Exception rsex)
                                {
                                    CLog.WriteLine("removeSnapshot :" + rsex.GetType().ToString() + "; Message :" +
                                                   rsex.Message.ToString());
                                }

                                try
                                {
                                    CLog.WriteLine("last remove 'acb_backup' from SnapshotTree");
                                    vm.removeSnapshot("acb_backup", false);
                                }
                                catch (Exception rsex)
                                {
                                    CLog.WriteLine("lastRemoveSnapshot :" + rsex.GetType().ToString() + "; Message :" +
                                                   rsex.Message.ToString());
                                }
                            }
                        }
                    }
                }
                else
                {
                    CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Retryable backup paused, keep snapshot for the next resume attempt.");
                }

                // Failure cleanup. When the snapshot is kept for resume, the container is only
                // detached and its files stay for the next attempt.
                if (nRet != 0)
                {
                    if (keepSnapshotForResume)
                    {
                        RemoveDisk(vh, strDiskFileSavePath, strMountPoint, vm.VmId);
                        CLog.WriteLine("Retryable backup state retained for the next resume attempt.");
                    }
                    else
                    {
                        RemoveDisk(vh, strDiskFileSavePath, strMountPoint, vm.VmId);
                        // A validated resume point is discarded only if the cancellation policy
                        // does not protect it. ClearUp is told to clear an existing restore point
                        // only when one exists and is not being discarded that way.
                        bool discardResumePoint = bNeedClear &&
                            !VmBackupCancellationPolicyV3.ShouldProtectExistingResumePoint(cancellationPolicyRequested);
                        bool clearExistingRestorePoint = bExist && !discardResumePoint;
                        ClearUp(false, clearExistingRestorePoint);
                        // A target this run created is deleted, and a discarded resume point goes
                        // through DeleteCanceledV3BackupPoint.
                        if (!bExist && File.Exists(strDiskFileSavePath)) File.Delete(strDiskFileSavePath);
                        else if (discardResumePoint) DeleteCanceledV3BackupPoint(
                            strDiskFileSavePath);
                    }

                    m_bFailed = true;
                }
                else
                {
                    // A zero result with every disk of a nonzero count skipped becomes 4273, which
                    // is reported as partial success below.
                    if (nCountNumber == nBackupNumber && nCountNumber > 0)
                        nRet = 4273; //use CaveatRequest

                    CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Backup Success!");

                    if (m_vmdiskProgram != null)
                    {
                        // m_taskTotalsize starts from VMDiskCore's total. A total of 0 means
                        // nothing was transferred, and the size is then summed from the non-.vmdk
                        // files left in the mount point after ClearUp(true, false).
                        m_taskTotalsize = (long) m_vmdiskProgram.GetTotalSize();
                        if (m_taskTotalsize == 0) //backup(change==0 || hole(chang!=0,backup target null)) skip
                        {
                            ClearUp(true, false);
                            string[] vhdfiles = Directory.GetFiles(strMountPoint);
                            foreach (string vhdfile in vhdfiles)
                            {
                                if (vhdfile.EndsWith(".vmdk")) continue;

                                System.IO.FileInfo fi = new System.IO.FileInfo(vhdfile);
                                m_taskTotalsize += fi.Length; //get target vm size
                            }
                        }
                    }

                    // The container is detached before its size is read. A nonzero total is then
                    // replaced by the size of the container file itself.
                    RemoveDisk(vh, strDiskFileSavePath, strMountPoint, vm.VmId);
                    if (m_taskTotalsize > 0) //add vdk size
                    {
                        m_taskTotalsize = InstantOperater.GetFileSize(strDiskFileSavePath);
                    }

                    if (this.m_callBack != null)
                    {
                        this.m_callBack.SetTaskItemTotalSize(this.m_iTaskId, vm.GetUUid(), m_taskTotalsize);
                    }

                    VMBackupMachineDetail rmbmd = new VMBackupMachineDetail();
                    rmbmd.StrUuid = vm.GetUUid();
                    rmbmd.StrName = vm.m_strName;
                    rmbmd.IDataFormat = 3;
                    if (this.m_callBack != null)
                    {
                        this.m_callBack.SetTaskItemBackupDetail(this.m_iTaskId, rmbmd);
                    }

                    // The record file named in clearEntity is deleted only on success.
                    if (!string.IsNullOrEmpty(clearEntity.RecFile) && File.Exists(clearEntity.RecFile))
                        InstantOperater.DeleteFile(clearEntity.RecFile);

                    m_bFailed = false;
                    ClearUp(true, false); //execute after backup success
                }

                // The change area file is deleted after both success and failure, unless
                // clearEntity.iscsi is set.
                if (!string.IsNullOrEmpty(changeAreaPath) && !clearEntity.iscsi && File.Exists(changeAreaPath))
                    InstantOperater.DeleteFile(changeAreaPath);
            }
            finally
            {
                // The disconnect sits in finally, so it runs even if the cleanup above throws.
                InlineDisconnectRemotePath();
            }

            m_iProgress = 100;
            if (this.m_callBack != null)
            {
                this.m_callBack.SetTaskItemCompletedSize(this.m_iTaskId, vm.GetUUid(), m_taskTotalsize);
                this.m_callBack.SetTaskItemRealBackupMode(this.m_iTaskId, vm.GetUUid(), BackupModel);
                this.m_callBack.SetTaskItemStat(this.m_iTaskId, vm.GetUUid(), emTaskStat.emTaskStat_Stop);
                
                // 4273 reports PartSuccess with the skipped-disk text unless the run was marked
                // failed. The all-disks-skipped exit is marked failed and so reports Failure.
                if (nRet == 4273)
                {
                    this.m_callBack.SetTaskItemResult(this.m_iTaskId, vm.GetUUid(),
                        m_bFailed ? emTaskResult.emTaskResult_Failure : emTaskResult.emTaskResult_PartSuccess,
                        nRet, strCannotBackUpDisks);
                }
                else
                {
                    this.m_callBack.SetTaskItemResult(this.m_iTaskId, vm.GetUUid(),
                        (nRet != 0) ? emTaskResult.emTaskResult_Failure : emTaskResult.emTaskResult_Success,
                        this.m_ErrorInfo.GetErrorCode(), this.m_ErrorInfo.GetErrorInfo());
                }
            }

            if (nRet == 0)
            {
                // On success m_ErrorInfo is cleared, so errors left by retries or cleanup are not
                // passed to the caller.
                m_ErrorInfo.SetErrorInfo(0, 0, string.Empty);
            }

            // The final BackupModel, after any resolution or downgrade, is the mode recorded with
            // the return code.
            return RecordBackupVmReturn(nRet, BackupModel, Version, isFreeESXi);
        }

    }
}
