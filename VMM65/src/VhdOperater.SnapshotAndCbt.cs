/*
 * Deletes the local folder that backs an NFS datastore mount and prepares snapshots and change
 * block tracking (CBT) for a VM backup. DeleteLocal turns either a datastore path or a mount
 * directory into a local folder. It lets RemoveUmount detach and delete any disk image listed in
 * that folder's dic.txt, may remove the NFS datastore from the host, and then deletes the folder.
 * CreateVMSnapshot and CheckCBT each take one of three routes: the backup control session when
 * m_backupControlSession is set, the free-host helper when legacy management is requested, or
 * direct calls on the VM. Outcomes go into the shared m_ErrorInfo. PrepareBackupMode,
 * ApplyResolvedBackupMode and ApplyBackupModeDecision turn the CBT outcome into the actual backup
 * mode, record it in m_backupExecutionTrace and pass it to the task callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections;
using System.Threading;
using RPC.TASK;
using System.Diagnostics;
using System.Reflection;

namespace VMM65
{
    public partial class VhdOperater
    {
        /// <summary>
        /// Returns 0 when there is nothing to delete or the folder was removed. It returns 4283
        /// when removing the datastore fails, 4282 when the folder survives or deletion throws, and
        /// 4293 when the NFS path lookup yields an "Error:" text. A non-empty strVMFilePath is used
        /// in place of mountDir.
        /// </summary>
        public int DeleteLocal(string strVMFilePath, string mountDir)
        {
            string devUID = "";
            string ns = "";
            string folder = "";
            string dsName = "";
            CvDatastore ds = null;
            if(!string.IsNullOrEmpty(strVMFilePath))
            {
                CLog.WriteLine("del-folder0:" + strVMFilePath);
                // Takes the text after "] " as the relative path. For example, "[nfs1]
                // vm1/vm1.vmx" gives "vm1/vm1.vmx", and the next step cuts it to "vm1". A path
                // without a later "/" is used whole.
                folder = strVMFilePath.Substring(strVMFilePath.IndexOf("] ") + 2);
                CLog.WriteLine("del-folder1:" + folder);
                if (folder.IndexOf("/") > 0)
                {
                    folder = folder.Substring(0, folder.LastIndexOf("/")).Replace('/', Path.DirectorySeparatorChar);
                    CLog.WriteLine("del-folder2:" + folder);
                }
                // The datastore name lies between the first character and the first "]", so
                // "[nfs1] vm1/vm1.vmx" gives "nfs1".
                dsName = strVMFilePath.Substring(1, strVMFilePath.IndexOf("]") - 1);
                ds = esxi.FindDiskDatastore(dsName);
                // Without a known datastore, or without either a colon-bearing device UUID or
                // device names, there is no local export to resolve, so nothing is deleted and 0
                // is returned.
                if (ds == null || (ds.m_strDevUuid.IndexOf(":") <= 0 && ds.m_deviceNames.Count == 0)) return 0;
                // Uses the text after the first colon of the device UUID, so "host:/exports" gives
                // "/exports". Otherwise it uses the second device name. With only one device name,
                // devUID stays empty and the next check returns 0.
                if (ds.m_strDevUuid.IndexOf(":") > 0)
                    devUID = ds.m_strDevUuid.Split(':')[1];
                else if (ds.m_deviceNames.Count > 1)
                    devUID = ds.m_deviceNames[1];
                if (string.IsNullOrEmpty(devUID))
                {
                    CLog.WriteLine(string.Format("dsDevUID:{0};dsDN:{1}", ds.m_strDevUuid, string.Join(",", ds.m_deviceNames.ToArray())));
                    return 0;
                }
                // Strips one leading slash, so "/exports" becomes "exports" before it is turned
                // into a local path.
                if (devUID.StartsWith("/")) devUID = devUID.Substring(1);
                ns = devUID;
                // Devices with this prefix, compared case-insensitively, are resolved through
                // PShell. The result can begin with "Error:", which is caught by the check further
                // down. The process id output is not used here.
                if (devUID.ToLower().StartsWith("$aomeinfs"))
                {
                    string nspid = "";
                    ns = PShell.GetNfsLocalPath(devUID, out nspid);
                }
                else
                {
                    // On Windows the first character becomes a drive letter, so "d/exports"
                    // becomes "d:\exports".
                    ns = Path.DirectorySeparatorChar == '/' ? "/" + ns : ns.Insert(1, ":").Replace("/", "\\"); // Linux: the export is the local folder
                }
            }
            else
            {
                // The mount directory is split at its last backslash, so "D:\nfs\vm1" gives ns
                // "D:\nfs" and folder "vm1". A value without a backslash returns 0.
                if (string.IsNullOrEmpty(mountDir) || mountDir.LastIndexOf("\\") < 0)
                {
                    CLog.WriteLine("mnt dir is empty");
                    return 0;
                }
                folder = mountDir.Substring(mountDir.LastIndexOf("\\") + 1);
                ns = mountDir.Substring(0, mountDir.LastIndexOf("\\"));
            }
            CLog.WriteLine("nslo:" + ns);
            if (!ns.StartsWith("Error:"))
            {
                CLog.WriteLine("del-local:" + ns);
                string delFolder = Path.Combine(ns, folder);
                string mappedDsName = "";
                // RemoveUmount returns 1 when it deleted the mounted image's folder, 2 when
                // dic.txt exists but nothing was deleted, and 0 without dic.txt. A LocalDS entry
                // fills in the datastore only on the mount-directory route, where dsName is still
                // empty.
                int unmountRs = RemoveUmount(delFolder, out mappedDsName);
                if (!string.IsNullOrEmpty(mappedDsName) && string.IsNullOrEmpty(dsName)) {
                    dsName = mappedDsName;
                    ds = esxi.FindDiskDatastore(dsName);
                }
                // The dependpoint subfolder marks an export shared by several version folders, and
                // only this case can lead to removing the NFS datastore. dependpoint itself is
                // counted among the subdirectories listed below.
                string dependMark = ns + "\\dependpoint";
                if (Directory.Exists(dependMark))
                {
                    CLog.WriteLine("rm dependent.");
                    List<string> checkLstDirs = Directory.GetDirectories(ns).ToList();
                    string lastVerSubF = checkLstDirs.Find(d=>d.EndsWith("\\"+folder));
                    // The flag starts true when RemoveUmount deleted an image folder. The scan
                    // below can also set it. A true flag is one of the triggers for datastore
                    // removal.
                    bool stillHasIns = unmountRs == 1;
                    // Scans only when the target folder is listed, at least three subdirectories
                    // exist and the flag is still false.
                    if (lastVerSubF != null && checkLstDirs.Count >= 3 && !stillHasIns)
                    {
                        foreach (string chkD in checkLstDirs)
                        {
                            string d = chkD.Substring(chkD.LastIndexOf("\\") + 1);
                            // A name such as "vm1_ins_2" has "_" after its first character and
                            // "ins" as its second segment, so it sets the flag. Names without such
                            // an underscore are skipped.
                            if (d.IndexOf("_") <= 0) continue;
                            else if (d.IndexOf("_") > 0 && d.Split('_')[1] == "ins")
                            {
                                stillHasIns = true;
                                break;
                            }
                        }
                    }
                    // Removal happens when at most one subdirectory exists, or when only
                    // dependpoint and the target exist (a count of 2 with the target present), or
                    // when the flag is set. A resolved datastore name and object are also
                    // required.
                    if (((checkLstDirs.Count <= 1 || (lastVerSubF != null && checkLstDirs.Count == 2)) || stillHasIns) && !string.IsNullOrEmpty(dsName) && ds != null)
                    {
                        String resultUnmont = "";
                        // A free host unmounts by datastore name through freeEsxi. Any other host
                        // removes by the datastore's managed object reference. Both refresh VMFS
                        // afterwards.
                        if (esxi.m_bFree)
                        {
                            resultUnmont = freeEsxi.UnmountNfsDatastore(dsName);
                            freeEsxi.RefreshVMFS();
                        }
                        else
                        {
                            resultUnmont = esxi.RemoveNfsDatastore(ds.m_datastoreMor);
                            esxi.RefreshVMFS();
                        }

                        // A non-empty result string means failure, and the method returns 4283
                        // before any folder is deleted.
                        if (!string.IsNullOrEmpty(resultUnmont))
                        {
                            CLog.WriteLine("    unmount datastore failed." + resultUnmont);
                            return 4283;
                        }
                        else CLog.WriteLine("    unmount datastore ok.");

                    }
                }
                // The recursive delete is tried up to three times, and after each try the method
                // returns 0 once the folder is gone.
                if (!Directory.Exists(delFolder)) return 0;
                else
                {
                    // debugCode records the last stage reached ("0", "1", "2", "4" or "6"), so the
                    // exception log shows how far deletion got.
                    string debugCode = "0";
                    try
                    {
                        CLog.WriteLine("del dir:" + delFolder);
                        if (!Directory.Exists(delFolder)) return 0;
                        Directory.Delete(delFolder, true); debugCode = "1";
                        if (!Directory.Exists(delFolder)) return 0;
                        CLog.WriteLine("del dir2:" + delFolder);
                        Directory.Delete(delFolder, true);
                        if (!Directory.Exists(delFolder)) return 0;
                        debugCode = "2";
                        CLog.WriteLine("del dir3:" + delFolder);
                        // Before the last try, files left at the top level are deleted one by one.
                        // Each failure is only logged, so one locked file does not stop the rest.
                        string[] fls = Directory.GetFiles(delFolder);
                        CLog.WriteLine("cannot delete del file count" + fls.Length);
                        foreach (string fl in fls)
                        {
                            try
                            {
                                CLog.WriteLine("del file:" + fl);
                                File.Delete(fl);
                            }
                            catch (Exception ex)
                            {
                                CLog.WriteLine("del file failed:" + ex.Message); 
                            }
                        }
                        debugCode = "4";
                        Directory.Delete(delFolder, true); debugCode = "6";
                        // The folder still exists after the third recursive delete, so 4282 is
                        // returned without an exception.
                        if (Directory.Exists(delFolder))
                        {
                            CLog.WriteLine("cannot delete del dir:" + delFolder);
                            return 4282;
                        }
                        else CLog.WriteLine("del finish");
                    }
                    catch (Exception ex)
                    {
                        // Any exception outside the per-file loop, including one from the first
                        // delete, ends the method with 4282.
                        CLog.WriteLine("del dir:" + delFolder+" failed.debugCode:"+debugCode + ";msg:" + ex.Message);
                        return 4282;
                    }
                    return 0;
                }
            }
            else
            {
                return 4293;
            }
        }

        /// <summary>
        /// Reads dir/dic.txt, whose "LocalDS:" line gives the datastore name and whose "dk:" line
        /// gives a mounted disk image path. The image is detached and deleted, then its containing
        /// folder is removed.
        /// </summary>
        private int RemoveUmount(string dir, out string dsName)
        {
            dsName = "";
            string dkDicFile = dir + Path.DirectorySeparatorChar + "dic.txt";
            if (File.Exists(dkDicFile))
            {
                List<string> dicMap = File.ReadAllLines(dkDicFile).ToList();
                string sDS = dicMap.Find(l=>l.StartsWith("LocalDS:"));
                if (!string.IsNullOrEmpty(sDS))
                    dsName = sDS.Substring("LocalDS:".Length);
                string dkDic = dicMap.Find(l=>l.StartsWith("dk:"));
                if (!string.IsNullOrEmpty(dkDic))
                {
                    CLog.WriteLine("rm dk");
                    // Keeps everything after the first colon, so "dk:C:\img\a.vhd" gives
                    // "C:\img\a.vhd".
                    dkDic = dkDic.Substring(dkDic.IndexOf(":") + 1);
                    // Called before the existence check, so the mount record is removed even when
                    // the image file is already gone.
                    RemoveMountDb(dkDic);
                    if (File.Exists(dkDic))
                    {
                        int ntfsError = 0;
                        // The unmount result is only logged, and deleting the file is tried either
                        // way. A failed delete is logged and not returned.
                        bool umntRs = VMCommon.VHDHelper.Unmount(dkDic, ref ntfsError);
                        CLog.WriteLine("umnt:" + (umntRs ? "success" : "failed"));
                        try
                        {
                            if (File.Exists(dkDic))
                                File.Delete(dkDic);
                        }
                        catch (Exception ex)
                        {
                            CLog.WriteLine("delF failed:" + ex.Message);
                        }
                    }
                    // The image's containing directory is removed, so the path must contain a
                    // path separator. A Directory.Delete exception here is not caught and reaches the
                    // caller.
                    dkDic = dkDic.Substring(0, dkDic.LastIndexOf(Path.DirectorySeparatorChar));
                    // Returns 1 only when the image's folder existed and was deleted; otherwise it
                    // falls through to 2.
                    if (Directory.Exists(dkDic))
                    {
                        Directory.Delete(dkDic, true);
                        return 1;
                    }
                }
                return 2;
            }
            return 0;
        }

        /// <summary>
        /// Returns the new snapshot's reference, or null on failure with m_ErrorInfo set. An empty
        /// name becomes "acb_backup". When a control session exists, it handles the snapshot and
        /// the other two routes are skipped.
        /// </summary>
        private Vim25Api.ManagedObjectReference CreateVMSnapshot(bool useLegacyFreeManagement, CVirtualMachine vm, string snapshotName = "",bool bquisce = true)
        {
            if (m_backupControlSession != null)
            {
                string snapshotNameForProvider = string.IsNullOrEmpty(snapshotName) ? "acb_backup" : snapshotName;
                string caller = "VhdOperater.CreateVMSnapshot";
                // bquisce asks for an application-consistent snapshot, and false asks for
                // crash-consistent. The resolver can change the request depending on whether the
                // disk-library plugin is present in the application's base directory.
                SnapshotConsistency requestedConsistency = bquisce ? SnapshotConsistency.ApplicationConsistent : SnapshotConsistency.CrashConsistent;
                bool diskLibAvailable = VddkRuntimeCapabilities.IsDiskLibPluginAvailable(System.AppDomain.CurrentDomain.BaseDirectory);
                SnapshotConsistencyResolution consistencyResolution =
                    SnapshotConsistencyResolver.Resolve(requestedConsistency, diskLibAvailable);
                EsxiBackupSnapshotResult snapshot =
                    m_backupControlSession.CreateBackupSnapshot(vm, snapshotNameForProvider, consistencyResolution);
                // On failure, the provider's code and message go into m_ErrorInfo. A sanitized
                // detail is logged and recorded as the failure step, and null is returned.
                if (!snapshot.Success)
                {
                    m_ErrorInfo.SetErrorInfo(snapshot.ErrorCode, 0, snapshot.ErrorMessage);
                    string snapshotFailureDetail = "requestedConsistency=" + consistencyResolution.RequestedConsistency +
                                                   ", detail=" + EsxiBackupControlSanitizer.Sanitize(snapshot.ErrorMessage);
                    var snapshotFailureLog = VMHelper.Logging.V3StructuredLog.Backup.Completed(
                        "snapshot-create",
                        "failed",
                        snapshot.ErrorCode,
                        operation: caller,
                        message: snapshotFailureDetail);
                    CLog.WriteLine(snapshotFailureLog.ToString());
                    CFunLog.SetFailureStep(snapshotFailureLog);
                    CFunLog.RecordFailure(caller, snapshot.ErrorCode, snapshotFailureDetail,
                        null, CFunLog.Args(CFunLog.Mask, bquisce));
                    CFunLog.RecordReturn("CreateVMSnapshot", snapshot.ErrorCode, CFunLog.Args(CFunLog.Mask, bquisce));
                    return null;
                }
                CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                    "snapshot-create",
                    "success",
                    0,
                    operation: caller,
                    message: SnapshotConsistencyLogFormatter.Format(snapshot)).ToString());
                // The consistency actually achieved is stored in the backup trace.
                m_backupExecutionTrace.RecordSnapshotConsistency(snapshot.FinalConsistency.ToString());
                return snapshot.SnapshotMor;
            }

            Vim25Api.ManagedObjectReference snapshotr = null;
            int errCode = 0;
            string snapshotNamer = string.IsNullOrEmpty(snapshotName) ? "acb_backup" : snapshotName;
            // StackFrame(1) gives the calling method's name, which prefixes the error texts from
            // the legacy and direct routes.
            string FunctionName = new StackFrame(1).GetMethod().Name;
            if (useLegacyFreeManagement)
            {
                CLog.WriteLine("    ->begin create ss.");
                try
                {
                    FreeEsxiHelper fesxi = new FreeEsxiHelper(m_svrUtil, m_ErrorInfo);
                    m_ErrorInfo = fesxi.CreateSnapshot(vm.GetVmMorValue(), vm.m_strName, snapshotNamer, "");
                    if (m_ErrorInfo.GetErrorCode() != 0) m_ErrorInfo.m_strErrorInfo = "[Vhd:" + FunctionName + ".CreateVMSnapshot]" + m_ErrorInfo.m_strErrorInfo;
                    CLog.WriteLine(string.Format("    ->finish create ss:{0}, {1}", m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo()));
                }
                catch (Exception ex)
                {
                    // An exception from the free-host helper becomes error 4222, keeping the
                    // exception's HResult.
                    errCode = 4222;
                    string exMsg = "Type :" + ex.GetType().ToString() + "; Message: " + ex.Message;
                    m_ErrorInfo.SetErrorInfo(errCode, ex.HResult, "[Vhd:" + FunctionName + ".CreateVMSnapshot] " + exMsg);
                    CLog.WriteLine("Create snapshot Faild; " + exMsg);

                }

                if (m_ErrorInfo.GetErrorCode() == 0)
                {
                    // On success, the helper's info text is the snapshot id, so VM value "12" and
                    // info "5" give the expected reference "12-snapshot-5".
                    string ssr = vm.GetVmMorValue() + "-snapshot-" + m_ErrorInfo.GetErrorInfo();
                    int wait = 60;
                    // Polls once a second until the VM's last snapshot info reports the expected
                    // reference as current. The body runs at most 61 times, since wait counts down
                    // from 60.
                    do
                    {
                        List<Vim25Api.VirtualMachineSnapshotInfo> ssInfos = vm.getSnapshotInfos();

                        if (ssInfos.Count > 0)
                        {
                            if (ssInfos[ssInfos.Count - 1].currentSnapshot.Value == ssr)
                            {
                                snapshotr = ssInfos[ssInfos.Count - 1].currentSnapshot;
                                break;
                            }
                        }
                        Thread.Sleep(1000);
                    } while (wait-- > 0);
                    // If polling never matched, a reference is built from the expected value, so
                    // the caller still gets a snapshot object to work with.
                    if (snapshotr == null)
                    {
                        snapshotr = new Vim25Api.ManagedObjectReference() {  Value = ssr , type = "VirtualMachineSnapshot"};
                    }
                }
            }
            else
            {
                // On the direct route, the VM's own error info replaces m_ErrorInfo, and the
                // reference from create_snapshot is returned even when an error code is set.
                snapshotr = vm.create_snapshot(snapshotNamer, "",bquisce);
                m_ErrorInfo = vm.GetErrorInfo();
                if (m_ErrorInfo.GetErrorCode() != 0) m_ErrorInfo.m_strErrorInfo = "[Vhd:" + FunctionName + ".CreateVMSnapshot]" + m_ErrorInfo.m_strErrorInfo;
            }

            return snapshotr;
        }

        /// <summary>
        /// Reads the CBT state and prepares CBT inside the preparation policy, which also receives
        /// the cancellation check. initial is captured by the lambda so its state is still
        /// available for logging and the trace afterwards. Returns both results together.
        /// </summary>
        private VmBackupModePreparationResult PrepareBackupMode(
            CVirtualMachine vm,
            int requestedMode,
            string lastVersionPath,
            EsxiBackupControlSession controlSession)
        {
            EsxiCbtStateResult initial = null;
            EsxiCbtOperationResult prepared = EsxiCbtPreparationPolicy.Execute(
                controlSession.ProviderName,
                m_ErrorInfo,
                vm.GetErrorInfo(),
                () =>
                {
                    initial = controlSession.ReadCbtState(vm);
                    // A cancellation between reading and preparing returns a Cancelled failure
                    // instead of changing CBT on the VM.
                    if (IsV3CancellationRequested())
                    {
                        return EsxiCbtOperationResult.Failed(
                            controlSession.ProviderName,
                            EsxiCbtState.Unknown,
                            VmBackupCancellationPolicyV3.ResolveTransferError(true, 0),
                            "Backup cancelled.",
                            false,
                            EsxiCbtFailureKind.Cancelled);
                    }

                    return controlSession.PrepareCbt(vm, initial);
                },
                IsV3CancellationRequested);

            // The backup can go on as a full backup (mode 1) without CBT, so a warning is logged
            // with the requested mode and both CBT states.
            if (prepared != null && prepared.CanContinueWithoutCbt)
            {
                CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                    "cbt-prepare",
                    "warning",
                    prepared.ErrorCode,
                    operation: "VhdOperater.PrepareBackupMode",
                    message: "provider=" + prepared.Provider +
                             ", requestedMode=" + requestedMode +
                             ", actualMode=1" +
                             ", reason=CbtUnavailable" +
                             ", initialState=" + (initial == null ? EsxiCbtState.Unknown.ToString() : initial.State.ToString()) +
                             ", finalState=" + prepared.FinalState +
                             ", detail=" + prepared.ErrorMessage).ToString());
            }

            // The initial and final CBT states are recorded, with CbtPreparationFailed as the
            // reason whenever preparation is null or did not succeed.
            m_backupExecutionTrace.RecordCbt(
                initial == null ? null : initial.State.ToString(),
                prepared == null ? null : prepared.FinalState.ToString(),
                prepared != null && prepared.Success ? null : VmBackupModeReason.CbtPreparationFailed.ToString());
            return new VmBackupModePreparationResult(initial, prepared);
        }

        /// <summary>
        /// Mode 1 is a full backup. It drops the last version path and the stored change IDs, and
        /// marks the cleanup entity as full, so nothing incremental is built on an earlier version.
        /// </summary>
        private void ApplyBackupModeDecision(
            VmBackupModeDecision decision,
            ref int backupMode,
            ref string lastVersionPath,
            ref Hashtable changeIdTable)
        {
            backupMode = decision.ActualMode;
            m_actualBackupMode = backupMode;
            if (backupMode == 1)
            {
                lastVersionPath = string.Empty;
                clearEntity.strLastVerPath = string.Empty;
                clearEntity.isFullBackup = true;
                if (changeIdTable != null)
                {
                    changeIdTable.Clear();
                }
            }

            // The callback learns the mode actually used for this task and VM. An empty VM uuid is
            // sent when there is no v3 request.
            if (m_callBack != null)
            {
                m_callBack.SetTaskItemRealBackupMode(
                    m_iTaskId,
                    m_backupV3Request == null ? string.Empty : m_backupV3Request.VmUuid,
                    backupMode);
            }
        }

        /// <summary>
        /// Returns false with error 4225 when the decision is null or cannot proceed, leaving
        /// backupMode and the other ref values untouched. Otherwise it logs the decision and
        /// applies it through ApplyBackupModeDecision.
        /// </summary>
        private bool ApplyResolvedBackupMode(
            VmBackupModeDecision decision,
            ref int backupMode,
            ref string lastVersionPath,
            ref Hashtable changeIdTable)
        {
            if (decision != null)
            {
                // RecordCbt takes all three values, so the states already in the trace are passed
                // back and only the reason is replaced.
                VmBackupExecutionTraceSnapshot existingTrace = m_backupExecutionTrace.Snapshot();
                m_backupExecutionTrace.RecordCbt(
                    existingTrace.InitialCbtState,
                    existingTrace.FinalCbtState,
                    decision.Reason.ToString());
                m_backupExecutionTrace.RecordActualBackupMode(decision.ActualMode);
            }
            if (decision == null || !decision.CanProceed)
            {
                m_ErrorInfo.SetErrorInfo(4225, 0,
                    "[Vhd:BackupVirtualMachine] CBT could not be prepared for backup.");
                CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                    "backup-mode-resolve",
                    "failed",
                    4225,
                    operation: "VhdOperater.ApplyResolvedBackupMode",
                    message: "CBT could not be prepared for backup").ToString());
                return false;
            }

            // The log carries the requested and actual modes under both key styles. The range
            // source is "full_disk" when the decision needs a full disk read.
            CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                "backup-mode-resolve",
                "success",
                0,
                operation: "VhdOperater.ApplyResolvedBackupMode",
                message: "provider=" + (m_backupControlSession == null ? "legacy" : m_backupControlSession.ProviderName) +
                         ", task=" + m_iTaskId +
                         ", requested-mode=" + decision.RequestedMode +
                         ", actual-mode=" + decision.ActualMode +
                         ", requestedMode=" + decision.RequestedMode +
                         ", actualMode=" + decision.ActualMode +
                         ", rangeSource=" + (decision.RequiresFullDiskRead ? "full_disk" : "mode_default") +
                         ", reason=" + DiagnosticToken(decision.Reason.ToString()) +
                         (string.IsNullOrWhiteSpace(decision.DiskId) ? string.Empty : ", disk-id=" + DiagnosticToken(decision.DiskId))).ToString());
            ApplyBackupModeDecision(decision, ref backupMode, ref lastVersionPath, ref changeIdTable);
            return true;
        }

        /// <summary>
        /// Fetches the snapshot's "config" property. It returns null when the reply is empty, when
        /// the value is not a config info object, or when the call throws; an exception is logged
        /// in sanitized form.
        /// </summary>
        private Vim25Api.VirtualMachineConfigInfo ReadSnapshotConfig(Vim25Api.ManagedObjectReference snapshot)
        {
            try
            {
                Vim25Api.ObjectContent[] rs = m_svrUtil.GetObjectProperties(null, snapshot, new string[] { "config" });
                if (rs == null || rs.Length == 0 || rs[0] == null || rs[0].propSet == null || rs[0].propSet.Length == 0)
                {
                    return null;
                }
                return rs[0].propSet[0].val as Vim25Api.VirtualMachineConfigInfo;
            }
            catch (Exception ex)
            {
                CLog.WriteLine("[Vhd:ReadSnapshotConfig] " + EsxiBackupControlSanitizer.Sanitize(ex.GetType().Name + ": " + ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Returns true when CBT is enabled or enabling succeeded. On false, m_ErrorInfo holds the
        /// reason. force makes the control-session and direct routes enable CBT even when it
        /// already looks enabled.
        /// </summary>
        private bool CheckCBT(bool useLegacyFreeManagement, CVirtualMachine vm, bool force = false)
        {
            if (m_backupControlSession != null)
            {
                EsxiBackupControlResult cbt = m_backupControlSession.EnsureCbtEnabled(vm, force);
                if (!cbt.Success)
                {
                    m_ErrorInfo.SetErrorInfo(cbt.ErrorCode, 0, cbt.ErrorMessage);
                    return false;
                }
                return true;
            }

            bool ret = true;
            int errCode = 0;
            string FunctionName = new StackFrame(1).GetMethod().Name;
            if (useLegacyFreeManagement)
            {
                CLog.WriteLine("    ->begin open cbt.");
                // The disk controller indexes tell the free-host helper which disks to enable CBT
                // on.
                List<string> indexs = vm.GetDiskControllerIndex();
                try
                {
                    FreeEsxiHelper fesxi = new FreeEsxiHelper(m_svrUtil, m_ErrorInfo);
                    m_ErrorInfo = fesxi.OpenCBT(vm.GetVmMorValue(), vm.m_strName, indexs);
                    CLog.WriteLine(string.Format("    ->finish open cbt:{0}, {1}", m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo()));
                    ret = m_ErrorInfo.GetErrorCode() == 0;
                    if (!ret) m_ErrorInfo.m_strErrorInfo = "[vhd:" + FunctionName + ".CheckCBT] " + m_ErrorInfo.m_strErrorInfo;
                    // A missing change ID is only logged and does not change the result.
                    if (!CheckChangeID(vm)) CLog.WriteLine("Check changeId:not found changeID!");
                }
                catch (Exception ex)
                {
                    ret = false;
                    // An exception from the helper becomes error 4217.
                    m_ErrorInfo.SetErrorInfo(4217, 0, "[vhd:" + FunctionName + ".CheckCBT] " + ex.Message);
                    CLog.WriteLine("    ->open cbt failed:" + m_ErrorInfo.m_strErrorInfo);
                }
            }
            else
            {
                // The non-short-circuit "|" means the tracking state is read even when force is
                // true. Reconfiguration runs when tracking is off or force is set.
                if (!vm.isEnableChangeTracked() | force)
                {
                    try
                    {
                        ret = vm.ReconfigChangeTrackingEnabled(true);
                        // The VM's error info is copied only when reconfiguration reports failure.
                        if (!ret) m_ErrorInfo = vm.GetErrorInfo();
                    }
                    catch (Exception ex)
                    {
                        errCode = 4217;
                        string exMsg = "[vhd:" + FunctionName + ".CheckCBT] Type :" + ex.GetType().ToString() + "; Message: " + ex.Message.ToString();
                        m_ErrorInfo.SetErrorInfo(errCode, ex.HResult, exMsg);
                        CLog.WriteLine("Open CBT Faild; " + exMsg);
                        ret = false;
                    }
                }
            }
            return ret;

        }

        /// <summary>
        /// Returns true as soon as one virtual disk has a non-empty change ID, when there are no
        /// devices, or when anything throws. It returns false when devices exist but no disk has a
        /// change ID.
        /// </summary>
        private bool CheckChangeID(CVirtualMachine vm)
        {
            try
            {
                Vim25Api.ManagedObjectReference pc = m_svrUtil.GetSrvConnection().ServiceContent.propertyCollector;
                Vim25Api.ObjectContent[] oca = {};

                oca = m_svrUtil.GetObjectProperties(pc, vm.GetMor(), new string[] { "config.hardware.device" });

                Vim25Api.ObjectContent oc = oca[0];
                Vim25Api.DynamicProperty[] dpa = oc.propSet;
                // The device list is the value of the first property on the first returned object.
                Vim25Api.VirtualDevice[] vdevs = (Vim25Api.VirtualDevice[])dpa[0].val;
                if (vdevs.Length == 0) return true;
                foreach (Vim25Api.VirtualDevice vd in vdevs)
                {
                    if (vd.GetType() != typeof(Vim25Api.VirtualDisk))
                    {
                        continue;
                    }
                    Vim25Api.VirtualDisk vDev = (Vim25Api.VirtualDisk)vd as Vim25Api.VirtualDisk;
                    string cid = "";
                    // Raw disk mappings and flat backings hold the change ID in different types.
                    // Any other backing type fails the cast and lands in the catch, which returns
                    // true.
                    if (vDev.backing.GetType() == typeof(Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo))
                    {
                        Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo virtualDisk = (Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo)vd.backing;
                        cid = virtualDisk.changeId;
                    }
                    else
                    {
                        Vim25Api.VirtualDiskFlatVer2BackingInfo virtualDisk = (Vim25Api.VirtualDiskFlatVer2BackingInfo)vd.backing;
                        cid = virtualDisk.changeId;
                    }
                    if (!string.IsNullOrEmpty(cid)) return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                CLog.WriteLine("Check changeId error:" + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Moves a datastore file and returns false with error 4278 on failure. On a free host the
        /// helper is created on first use. Its own error is kept, and 4278 is set only when no
        /// error code is present yet.
        /// </summary>
        private bool MoveFile(string dn, string dest)
        {
            if (clearEntity.isFreeEsxi)
            {
                if (freeEsxi == null)
                    freeEsxi = new FreeEsxiHelper(m_svrUtil, m_ErrorInfo);
                if (!freeEsxi.MoveFile(dn, dest))
                {
                    if (m_ErrorInfo.m_nErrorCode == 0)
                        m_ErrorInfo.SetErrorInfo(4278,1, string.IsNullOrEmpty(m_ErrorInfo.m_strErrorInfo) ? "rename file failed" : m_ErrorInfo.m_strErrorInfo);
                    return false;
                }
            }
            else
            {
                // A non-empty result string from MoveDatastoreFile means the move failed, and it
                // is added to the error text.
                string ret = esxi.MoveDatastoreFile(dn, dest);
                if (!string.IsNullOrEmpty(ret))
                {
                    m_ErrorInfo.SetErrorInfo(4278, 1, "rename file failed:" + ret);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Deletes the VM folder on the target datastore. A free target is addressed through its
        /// storage path joined with "/", and other hosts through the datastore object. Exceptions
        /// are only logged, so the caller never sees a failure.
        /// </summary>
        private void ClearMigrate(CvDatastore ds, string vmDir)
        {
            string dret = "";
            try
            {
                if (desEsxi.m_bFree)
                    dret = freeTargetEsxi.DeleteFoler(ds.m_strStoragePath + "/" + vmDir);
                else
                    dret = ds.DeleteFolder(vmDir, false);
            }
            catch (Exception ex)
            {
                CLog.WriteLine("clear migrate root dir failed:" + ex.Message);
            }
        }
    }
}
