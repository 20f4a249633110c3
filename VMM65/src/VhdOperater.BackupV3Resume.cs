/*
 * Decides whether a paused V3 backup can resume, and runs the resume. It reads the manifest under
 * the backup root and checks the backup mode, the resume plan, the paused state, the attempt count
 * and the error whitelist. It then checks the VM identity, that the snapshot still exists, and
 * that each disk's target file and each segment's checkpoint file are present. RunV3ResumeWorkDir
 * then restarts VMDiskCore on the work directory in a worker thread, polling progress and
 * cancellation every two seconds, and commits the manifest once the transfer reports complete.
 * Every rejection goes through FailV3ResumeCandidate, which stores the code in m_ErrorInfo so
 * callers read the reason from there.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using RPC;
using RPC.CMN;
using RPC.TASK;
using Vim25Api;

namespace VMM65
{
    public partial class VhdOperater
    {
        /// <summary>
        /// Marks every disk and segment that is neither completed (for disks, also completed_no_ranges,
        /// in any letter case) nor disk_data_committed as
        /// paused_retry_scheduled. Unfinished segments also get an interrupted-process lastError,
        /// so that the resume policy can treat the interruption as resumable. Segments that already
        /// have a lastError keep their other fields.
        /// </summary>
        private void MarkInterruptedDisksForResume(JArray disks)
        {
            // A null array returns with nothing changed.
            if (disks == null)
            {
                return;
            }

            foreach (JObject disk in disks.OfType<JObject>())
            {
                // A missing disk status reads as an empty string, so such a disk is paused.
                string diskStatus = (string)disk["status"] ?? "";
                // The two completed forms match in any letter case, but disk_data_committed must
                // match exactly.
                if (!string.Equals(diskStatus, "completed", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(diskStatus, "completed_no_ranges", StringComparison.OrdinalIgnoreCase) &&
                    diskStatus != "disk_data_committed")
                {
                    disk["status"] = "paused_retry_scheduled";
                }

                // Segments are visited even when the disk itself stayed completed, so a completed
                // disk can still have unfinished segments paused.
                JArray segments = disk["segments"] as JArray;
                if (segments == null)
                {
                    continue;
                }

                // OfType skips array entries that are not JSON objects.
                foreach (JObject segment in segments.OfType<JObject>())
                {
                    string segmentStatus = (string)segment["status"] ?? "";
                    // Unlike the disk check, this comparison is case-sensitive and does not exempt
                    // completed_no_ranges, so a segment marked "Completed" is paused again.
                    if (segmentStatus == "completed" || segmentStatus == "disk_data_committed")
                    {
                        continue;
                    }

                    segment["status"] = "paused_retry_scheduled";
                    // A lastError that is present but is not an object also yields null here and
                    // is replaced by a new object.
                    JObject lastError = segment["lastError"] as JObject;
                    if (lastError == null)
                    {
                        lastError = new JObject();
                        segment["lastError"] = lastError;
                    }
                    // The code, category and message are overwritten even when an earlier error
                    // was recorded.
                    lastError["code"] = VDiskProcessInterruptedError;
                    lastError["category"] = "vmdiskcore_process_interrupted";
                    lastError["message"] = "VMDiskCore.exe interrupted during V3 backup transfer.";
                }
            }
        }

        /// <summary>
        /// Reads a JSON number as a long. A null token or any value that fails conversion yields 0
        /// instead of throwing, so missing or malformed counters read as zero.
        /// </summary>
        private static long GetJsonInt64(JToken token)
        {
            if (token == null)
            {
                return 0;
            }

            try
            {
                return token.Value<long>();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Accepts a disk with an empty segment list in two shapes. One is status
        /// completed_no_ranges (any case) with ranges absent or empty. The other is status
        /// completed with a ranges array present and empty. Both also need allocatedBytes and
        /// segmentCount to be zero, and missing values count as 0. Example: "completed" with no
        /// ranges key gives false, while "completed_no_ranges" with no ranges and no allocatedBytes
        /// gives true.
        /// </summary>
        private static bool IsV3CompletedNoRangeDisk(JObject disk, JArray segments)
        {
            if (disk == null || segments == null || segments.Count != 0)
            {
                return false;
            }

            string diskStatus = (string)disk["status"] ?? "";
            JArray ranges = disk["ranges"] as JArray;
            if (string.Equals(diskStatus, "completed_no_ranges", StringComparison.OrdinalIgnoreCase))
            {
                return (ranges == null || ranges.Count == 0) &&
                       GetJsonInt64(disk["allocatedBytes"]) == 0 &&
                       GetJsonInt64(disk["segmentCount"]) == 0;
            }

            return string.Equals(diskStatus, "completed", StringComparison.OrdinalIgnoreCase) &&
                   ranges != null && ranges.Count == 0 &&
                   GetJsonInt64(disk["allocatedBytes"]) == 0 &&
                   GetJsonInt64(disk["segmentCount"]) == 0;
        }

        /// <summary>
        /// Limit on resume attempts, read from the ResumeMaxAttemptCount setting.
        /// ValidateV3ResumeCandidate rejects the resume once the stored count reaches it.
        /// </summary>
        private static long GetResumeMaxAttemptCount()
        {
            return UtilConfig.ReadInt("ResumeMaxAttemptCount", 3, 1, 100);
        }

        /// <summary>
        /// Runs the checks in a fixed order and stops at the first failure, returning false with
        /// m_ErrorInfo set. Any exception, including a load failure or a malformed checkpoint file
        /// read in ValidateV3ResumeDisk, becomes ErrorVmBackupResumeManifestStateInvalid.
        /// </summary>
        private bool ValidateV3ResumeCandidate(string backupRoot, CVirtualMachine vm, VmBackupModeDecision decision)
        {
            // Without a V3 request there is nothing to compare against, so the resume is accepted
            // unchecked.
            if (m_backupV3Request == null)
            {
                return true;
            }

            try
            {
                BackupManifestStoreV3 store = new BackupManifestStoreV3();
                JObject manifest = store.Load(backupRoot);
                // A missing backupMode reads as 0 and fails the 1–3 range check. A missing
                // requestedBackupMode falls back to the actual mode; for example, backupMode 2
                // with request mode 2 passes.
                int actualMode = (int?)manifest["backupMode"] ?? 0;
                int requestedMode = (int?)manifest["requestedBackupMode"] ?? actualMode;
                if (requestedMode != m_backupV3Request.BackupMode ||
                    actualMode < 1 ||
                    actualMode > 3)
                {
                    return FailV3ResumeCandidate(
                        EnumError.ErrorVmBackupResumeManifestStateInvalid,
                        "Resume backup mode does not match the requested backup.");
                }
                JArray rootDisks = manifest["disks"] as JArray;
                // All() is true on an empty list, so the Count check makes a manifest with no
                // disks count as not all-disk.
                bool actualAllDisk = rootDisks != null && rootDisks.Count > 0 &&
                    rootDisks.All(disk => (string)disk["rangeSource"] == "full_disk");
                // Change-tracking output counts as used when the manifest or any single disk
                // carries a non-blank parentPath.
                bool changeTrackingOutputUsed = !string.IsNullOrWhiteSpace((string)manifest["parentPath"]) ||
                    (rootDisks != null && rootDisks.Any(disk => !string.IsNullOrWhiteSpace((string)disk["parentPath"])));
                // A null decision skips the plan check entirely.
                if (decision != null && !decision.AcceptsResume(requestedMode, actualMode, actualAllDisk, changeTrackingOutputUsed))
                {
                    return FailV3ResumeCandidate(
                        EnumError.ErrorVmBackupResumeManifestStateInvalid,
                        "Resume plan conflicts with the current actual mode or full disk requirement.");
                }
                // Any disk sourced from full_disk needs actual mode 1 and a planner rangeSource of
                // full_disk. A missing planner compares as null and so fails this check.
                if (rootDisks != null && rootDisks.OfType<JObject>().Any(disk =>
                    (string)disk["rangeSource"] == "full_disk" &&
                    (actualMode != 1 ||
                     (string)manifest["planner"]?["rangeSource"] != "full_disk")))
                {
                    return FailV3ResumeCandidate(
                        EnumError.ErrorVmBackupResumeManifestStateInvalid,
                        "Resume full disk ranges conflict with the backup mode.");
                }
                if (!VmBackupResumeErrorPolicyV3.IsPausedResumeScheduled(manifest))
                {
                    return FailV3ResumeCandidate(
                        EnumError.ErrorVmBackupResumeManifestStateInvalid,
                        "[Vhd:ValidateV3ResumeCandidate] manifest is not paused for resume");
                }

                // Example: with a limit of 3, a stored count of 3 is rejected. A manifest without
                // oneShotResume reads as 0 attempts.
                long resumeMaxAttemptCount = GetResumeMaxAttemptCount();
                long resumeAttemptCount = GetJsonInt64(manifest["oneShotResume"]?["resumeAttemptCount"]);
                if (resumeAttemptCount >= resumeMaxAttemptCount)
                {
                    return FailV3ResumeCandidate(
                        EnumError.ErrorVmBackupResumeRetryLimitExceeded,
                        "[Vhd:ValidateV3ResumeCandidate] resume retry limit exceeded:" + resumeAttemptCount);
                }
                // Passing 0 as the fallback means a result of 0 is taken as "this lastError is not
                // resumable".
                if (VmBackupResumeErrorPolicyV3.MapPausedResumeError(manifest, 0) == 0)
                {
                    return FailV3ResumeCandidate(
                        EnumError.ErrorVmBackupResumeManifestStateInvalid,
                        "[Vhd:ValidateV3ResumeCandidate] lastError is not in resume whitelist");
                }

                // A differing backupRoot is only logged, not rejected, so a backup read from
                // another path can still resume.
                string manifestBackupRoot = (string)manifest["backupRoot"] ?? "";
                if (!string.IsNullOrWhiteSpace(manifestBackupRoot) && !SameFullPath(manifestBackupRoot, backupRoot))
                {
                    CLog.WriteLine("[Vhd:ValidateV3ResumeCandidate] ignore backupRoot mismatch, manifest:" + manifestBackupRoot +
                        ", current:" + backupRoot);
                }

                string targetRootPath = (string)manifest["target"]?["rootPath"] ?? "";
                if (!string.IsNullOrWhiteSpace(targetRootPath) && !SameFullPath(targetRootPath, backupRoot))
                {
                    CLog.WriteLine("[Vhd:ValidateV3ResumeCandidate] ignore target rootPath mismatch, manifest:" + targetRootPath +
                        ", current:" + backupRoot);
                }

                // The identity block is mandatory, because the snapshot reference below comes only
                // from it.
                JObject sourceIdentity = manifest["sourceIdentity"] as JObject;
                if (sourceIdentity == null)
                {
                    return FailV3ResumeCandidate(
                        EnumError.ErrorVmBackupResumeVmIdentityMismatch,
                        "[Vhd:ValidateV3ResumeCandidate] sourceIdentity is missing");
                }

                // A blank stored vmMor skips the check. A null vm compares as empty and therefore
                // fails against any stored value.
                string expectedVmMor = (string)sourceIdentity["vmMor"] ?? "";
                string actualVmMor = vm == null ? "" : (vm.GetVmMorValue() ?? "");
                if (!string.IsNullOrWhiteSpace(expectedVmMor) && !string.Equals(expectedVmMor, actualVmMor, StringComparison.OrdinalIgnoreCase))
                {
                    return FailV3ResumeCandidate(
                        EnumError.ErrorVmBackupResumeVmIdentityMismatch,
                        "[Vhd:ValidateV3ResumeCandidate] vmMor mismatch");
                }

                // The UUID is compared only when both sides are non-blank, so this check is looser
                // than the vmMor check.
                string expectedUuid = (string)sourceIdentity["vmInstanceUuid"] ?? "";
                string actualUuid = vm == null ? "" : (vm.m_strRealUuid ?? "");
                if (!string.IsNullOrWhiteSpace(expectedUuid) && !string.IsNullOrWhiteSpace(actualUuid) &&
                    !string.Equals(expectedUuid, actualUuid, StringComparison.OrdinalIgnoreCase))
                {
                    return FailV3ResumeCandidate(
                        EnumError.ErrorVmBackupResumeVmIdentityMismatch,
                        "[Vhd:ValidateV3ResumeCandidate] vmInstanceUuid mismatch");
                }

                // The resume reads from the original snapshot, so it must be named in the manifest
                // and still be present in the VM's snapshot tree.
                string snapshotMor = (string)sourceIdentity["snapshotMor"] ?? "";
                if (string.IsNullOrWhiteSpace(snapshotMor))
                {
                    return FailV3ResumeCandidate(
                        EnumError.ErrorVmBackupResumeSnapshotMissing,
                        "[Vhd:ValidateV3ResumeCandidate] snapshotMor is missing");
                }

                if (!SnapshotExists(vm, snapshotMor))
                {
                    return FailV3ResumeCandidate(
                        EnumError.ErrorVmBackupResumeSnapshotMissing,
                        "[Vhd:ValidateV3ResumeCandidate] snapshotMor is not present on ESXi");
                }

                // The disk list was read earlier as rootDisks, where a null value was tolerated;
                // here a missing or empty list rejects the resume.
                JArray disks = manifest["disks"] as JArray;
                if (disks == null || disks.Count == 0)
                {
                    return FailV3ResumeCandidate(
                        EnumError.ErrorVmBackupResumeManifestStateInvalid,
                        "[Vhd:ValidateV3ResumeCandidate] disks are missing");
                }

                // Non-object entries are skipped, and the first disk that fails ends validation
                // with that disk's error already recorded.
                foreach (JObject disk in disks.OfType<JObject>())
                {
                    if (!ValidateV3ResumeDisk(backupRoot, disk))
                    {
                        return false;
                    }
                }

                CLog.WriteLine("[Vhd:ValidateV3ResumeCandidate] resume candidate accepted:" + backupRoot);
                return true;
            }
            catch (Exception ex)
            {
                return FailV3ResumeCandidate(
                    EnumError.ErrorVmBackupResumeManifestStateInvalid,
                    "[Vhd:ValidateV3ResumeCandidate] validation failed:" + ex.Message);
            }
        }

        /// <summary>
        /// Increments oneShotResume.resumeAttemptCount, creating the block if absent, and stamps
        /// the time in round-trip ("o") format before saving. This stored count is what
        /// ValidateV3ResumeCandidate compares with the limit. A load or save failure records
        /// ErrorVmBackupManifestUpdateFailed with the exception's HResult and returns false.
        /// </summary>
        private bool RecordV3ResumeAttempt(string backupRoot)
        {
            try
            {
                BackupManifestStoreV3 store = new BackupManifestStoreV3();
                JObject manifest = store.Load(backupRoot);
                JObject oneShotResume = manifest["oneShotResume"] as JObject;
                if (oneShotResume == null)
                {
                    oneShotResume = new JObject();
                    manifest["oneShotResume"] = oneShotResume;
                }

                // A missing count reads as 0, so the first recorded attempt stores 1.
                long resumeAttemptCount = GetJsonInt64(oneShotResume["resumeAttemptCount"]) + 1;
                oneShotResume["resumeAttemptCount"] = resumeAttemptCount;
                oneShotResume["lastResumeAttemptAtUtc"] = DateTime.UtcNow.ToString("o");
                store.Save(backupRoot, manifest);
                CLog.WriteLine("[Vhd:RecordV3ResumeAttempt] resumeAttemptCount:" + resumeAttemptCount + ", backupRoot:" + backupRoot);
                return true;
            }
            catch (Exception ex)
            {
                m_ErrorInfo.SetErrorInfo(
                    (int)EnumError.ErrorVmBackupManifestUpdateFailed,
                    ex.HResult,
                    "[Vhd:RecordV3ResumeAttempt] failed:" + ex.Message);
                CLog.WriteLine(m_ErrorInfo.GetErrorInfo());
                return false;
            }
        }

        /// <summary>
        /// Maps VMDiskCore's 0–100 transfer percent into the task's overall progress as
        /// startProgress + transfer × percent / 100. Example: startProgress 10, percent 80 and
        /// transfer 50 give 10 + 50 × 80 / 100 = 50. Returns 0 on success or an error code that is
        /// also set in m_ErrorInfo.
        /// </summary>
        private int RunV3ResumeWorkDir(string backupRoot, CVirtualMachine vm, int percent, int startProgress)
        {
            try
            {
                // The VMDiskCore program object is created once and reused by later calls.
                if (m_vmdiskProgram == null)
                {
                    m_vmdiskProgram = new VMDiskCore.CVMDiskCoreProgram();
                }

                // A missing server utility leaves the manifest source password as an empty string.
                m_vmdiskProgram.ManifestSourcePassword = m_svrUtil != null ? (m_svrUtil.GetPassword() ?? "") : "";
                m_vmdiskProgram.VMDiskCoreExePath = m_backupV3Request != null ? m_backupV3Request.VMDiskCoreExePath : null;
                CLog.WriteLine("[Vhd:RunV3ResumeWorkDir] resume workDir:" + backupRoot);

                // The item is reset to running with a total of 100 before the transfer starts, so
                // later percentages are relative to that total.
                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), emTaskStat.TaskStat_Running);
                    m_callBack.SetTaskItemTotalSize(m_iTaskId, vm.GetUUid(), 100);
                    m_callBack.SetTaskActionProgress(emVMTaskAction.VMTaskAction_BackupPercent, 0);
                }

                // The worker thread assigns error, and it is read only after Join has reported the
                // thread finished.
                int error = 0;
                const int heartbeatPollIntervalMs = 2000;
                // The worker maps IDs before starting the work directory. Any exception there
                // becomes ErrorCreateVhd with the HResult recorded.
                Thread th = new Thread(new ParameterizedThreadStart((obj) =>
                {
                    try
                    {
                        MappingID();
                        error = m_vmdiskProgram.StartupWorkDir(backupRoot, vm.m_strName);
                    }
                    catch (Exception ex)
                    {
                        error = (int)EnumError.ErrorCreateVhd;
                        m_ErrorInfo.SetErrorInfo(error, ex.HResult, "[Vhd:RunV3ResumeWorkDir] VMDiskCore startup failed:" + ex.Message);
                        CLog.WriteLine(m_ErrorInfo.GetErrorInfo());
                    }
                }));

                th.Start();
                int lastprogress = 0;
                int lastVDiskProgress = -1;
                // Join with a timeout returns false while the worker is alive, so this body runs
                // about every two seconds and the loop ends once the worker exits.
                while (!th.Join(heartbeatPollIntervalMs))
                {
                    // While the task is in the cancel state, Stopped is requested again on every
                    // poll until the worker exits.
                    if (m_status == (int)emBackupVmTaskStat.BackupVmTaskStat_Cancel)
                    {
                        m_vmdiskProgram.Stopped();
                    }

                    int transferPercent = m_vmdiskProgram.GetProgress();
                    // Overall progress only moves forward; a zero or negative transfer percent
                    // leaves it unchanged.
                    if (transferPercent > 0 && m_iProgress < startProgress + transferPercent * percent / 100)
                    {
                        m_iProgress = startProgress + transferPercent * percent / 100;
                    }

                    if (m_callBack != null && m_status != (int)emBackupVmTaskStat.BackupVmTaskStat_Cancel)
                    {
                        // The raw transfer percent is sent only when it changes, and negative
                        // values are never sent.
                        if (transferPercent >= 0 && transferPercent != lastVDiskProgress)
                        {
                            m_callBack.SetTaskActionProgress(emVMTaskAction.VMTaskAction_BackupPercent, transferPercent);
                            lastVDiskProgress = transferPercent;
                        }

                        // Overall progress is reported only when it differs from the last value
                        // sent, which keeps callback traffic to changes.
                        if (m_iProgress > 0 && m_iProgress != lastprogress)
                        {
                            m_callBack.SetTaskActionProgressAndItemCompleted(m_iTaskId, vm.GetUUid(), m_iProgress);
                            lastprogress = m_iProgress;
                        }
                    }
                }

                // Cancellation is checked only after the worker has exited, and the cancellation
                // policy may replace the exit code.
                bool cancelRequested = IsV3CancellationRequested();
                error = VmBackupCancellationPolicyV3.ResolveTransferError(cancelRequested, error);
                CLog.WriteLine("[Vhd:RunV3ResumeWorkDir] VMDiskCore exit:" + error);
                if (cancelRequested)
                {
                    m_ErrorInfo.SetErrorInfo(error, 0, "[Vhd:RunV3ResumeWorkDir] task has been cancel.");
                    return error;
                }

                // The error policy may rewrite the code through ref. A message set by the worker
                // or the policy is kept, and the generic exit-code message is used only when none
                // is set.
                if (error != 0)
                {
                    ApplyV3ResumeErrorPolicy(backupRoot, ref error);
                    if (m_ErrorInfo.GetErrorCode() == 0)
                    {
                        m_ErrorInfo.SetErrorInfo(error, 0, "[Vhd:RunV3ResumeWorkDir] VMDiskCore failed, exitCode:" + error);
                    }
                    return error;
                }

                // An exit code of 0 is not enough; the saved manifest must also report the
                // transfer as completed before committing.
                BackupManifestStoreV3 managedStore = new BackupManifestStoreV3();
                JObject managedManifest = managedStore.Load(backupRoot);
                if (!managedStore.IsTransferCompleted(managedManifest))
                {
                    m_ErrorInfo.SetErrorInfo(
                        (int)EnumError.ErrorVmBackupManifestUpdateFailed,
                        0,
                        "[Vhd:RunV3ResumeWorkDir] transfer is not completed, status:" + (string)managedManifest["status"]);
                    CLog.WriteLine(m_ErrorInfo.GetErrorInfo());
                    return m_ErrorInfo.GetErrorCode();
                }

                // The snapshot reference comes from the manifest and may be null when the manifest
                // has none; it is passed to the commit as is.
                ManagedObjectReference snapshotMor = BuildSnapshotMorFromManifest(managedManifest);
                if (!CommitBackupManifestV3(backupRoot, vm, snapshotMor))
                {
                    return m_ErrorInfo.GetErrorCode();
                }

                // The final 100% is reported only when the task was not cancelled during the
                // commit.
                if (m_callBack != null && m_status != (int)emBackupVmTaskStat.BackupVmTaskStat_Cancel)
                {
                    m_callBack.SetTaskActionProgress(
                        emVMTaskAction.VMTaskAction_BackupComplete,
                        100);
                }

                return 0;
            }
            catch (Exception ex)
            {
                // Any unexpected exception in the resume is reported as a manifest update failure.
                m_ErrorInfo.SetErrorInfo((int)EnumError.ErrorVmBackupManifestUpdateFailed, ex.HResult, "[Vhd:RunV3ResumeWorkDir] resume failed:" + ex.Message);
                CLog.WriteLine(m_ErrorInfo.GetErrorInfo());
                return m_ErrorInfo.GetErrorCode();
            }
        }

        /// <summary>
        /// Builds a VirtualMachineSnapshot reference from sourceIdentity.snapshotMor. A null
        /// manifest, a missing identity or a blank value gives null.
        /// </summary>
        private ManagedObjectReference BuildSnapshotMorFromManifest(JObject manifest)
        {
            string snapshotMorValue = (string)manifest?["sourceIdentity"]?["snapshotMor"] ?? "";
            if (string.IsNullOrWhiteSpace(snapshotMorValue))
            {
                return null;
            }

            return new ManagedObjectReference
            {
                Value = snapshotMorValue,
                type = "VirtualMachineSnapshot"
            };
        }

        /// <summary>
        /// Loads the manifest and delegates to BuildSnapshotMorFromManifest; a load failure is
        /// logged and yields null.
        /// </summary>
        private ManagedObjectReference BuildSnapshotMorFromRoot(string backupRoot)
        {
            try
            {
                BackupManifestStoreV3 store = new BackupManifestStoreV3();
                JObject manifest = store.Load(backupRoot);
                return BuildSnapshotMorFromManifest(manifest);
            }
            catch (Exception ex)
            {
                CLog.WriteLine("[Vhd:BuildSnapshotMorFromRoot] failed:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Checks one disk: it needs a diskId and a targetPath, and the target file must exist
        /// under the backup root. Each segment needs a checkpoint file at
        /// backupRoot\checkpoints\&lt;segmentId&gt;.checkpoint.json whose diskId, segmentId and
        /// targetPath match the manifest in any letter case. Example: segment s1 is looked up at
        /// checkpoints\s1.checkpoint.json. JSON parse errors are not caught here and reach the
        /// caller's catch.
        /// </summary>
        private bool ValidateV3ResumeDisk(string backupRoot, JObject disk)
        {
            string diskId = (string)disk["diskId"] ?? "";
            string targetPath = (string)disk["targetPath"] ?? "";
            if (string.IsNullOrWhiteSpace(diskId) || string.IsNullOrWhiteSpace(targetPath))
            {
                return FailV3ResumeCandidate(
                    EnumError.ErrorVmBackupResumeCheckpointIdentityMismatch,
                    "[Vhd:ValidateV3ResumeCandidate] disk identity is missing");
            }

            // targetPath is taken as relative to the backup root; Path.Combine returns targetPath
            // itself when it is rooted.
            string targetFile = Path.Combine(backupRoot, targetPath);
            if (!File.Exists(targetFile))
            {
                return FailV3ResumeCandidate(
                    EnumError.ErrorVmBackupResumeDiskTargetMissing,
                    "[Vhd:ValidateV3ResumeCandidate] disk target is missing:" + targetPath);
            }

            JArray segments = disk["segments"] as JArray;
            if (segments == null)
            {
                return FailV3ResumeCandidate(
                    EnumError.ErrorVmBackupResumeCheckpointMissing,
                    "[Vhd:ValidateV3ResumeCandidate] disk segments are missing:" + diskId);
            }
            // An empty segment list is valid only for a disk that completed with no ranges;
            // otherwise it counts as a missing checkpoint.
            if (segments.Count == 0)
            {
                if (IsV3CompletedNoRangeDisk(disk, segments))
                {
                    CLog.WriteLine("[Vhd:ValidateV3ResumeCandidate] completed no-range disk accepted:" + diskId);
                    return true;
                }

                return FailV3ResumeCandidate(
                    EnumError.ErrorVmBackupResumeCheckpointMissing,
                    "[Vhd:ValidateV3ResumeCandidate] disk segments are missing:" + diskId);
            }

            // Non-object segment entries are skipped without any check.
            foreach (JObject segment in segments.OfType<JObject>())
            {
                string segmentId = (string)segment["segmentId"] ?? "";
                if (string.IsNullOrWhiteSpace(segmentId))
                {
                    return FailV3ResumeCandidate(
                        EnumError.ErrorVmBackupResumeCheckpointMissing,
                        "[Vhd:ValidateV3ResumeCandidate] segmentId is missing:" + diskId);
                }

                string checkpointPath = Path.Combine(backupRoot, "checkpoints", segmentId + ".checkpoint.json");
                if (!File.Exists(checkpointPath))
                {
                    return FailV3ResumeCandidate(
                        EnumError.ErrorVmBackupResumeCheckpointMissing,
                        "[Vhd:ValidateV3ResumeCandidate] checkpoint is missing:" + segmentId);
                }

                JObject checkpoint = JObject.Parse(File.ReadAllText(checkpointPath, Encoding.UTF8));
                string checkpointDiskId = (string)checkpoint["diskId"] ?? "";
                string checkpointSegmentId = (string)checkpoint["segmentId"] ?? "";
                string checkpointTargetPath = (string)checkpoint["targetPath"] ?? "";
                if (!string.Equals(checkpointDiskId, diskId, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(checkpointSegmentId, segmentId, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(checkpointTargetPath, targetPath, StringComparison.OrdinalIgnoreCase))
                {
                    return FailV3ResumeCandidate(
                        EnumError.ErrorVmBackupResumeCheckpointIdentityMismatch,
                        "[Vhd:ValidateV3ResumeCandidate] checkpoint identity mismatch:" + segmentId);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false when the VM is null, has no snapshot info, or reading the info throws; the
        /// exception is only logged.
        /// </summary>
        private bool SnapshotExists(CVirtualMachine vm, string snapshotMorValue)
        {
            try
            {
                VirtualMachineSnapshotInfo snapinfo = vm == null ? null : vm.getSnapshotInfo();
                return SnapshotExists(snapinfo == null ? null : snapinfo.rootSnapshotList, snapshotMorValue);
            }
            catch (Exception ex)
            {
                CLog.WriteLine("[Vhd:SnapshotExists] failed:" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Searches the snapshot tree depth-first, comparing each snapshot's reference value in any
        /// letter case and recursing into child lists. Null entries are skipped.
        /// </summary>
        private bool SnapshotExists(VirtualMachineSnapshotTree[] snapTree, string snapshotMorValue)
        {
            if (snapTree == null || string.IsNullOrWhiteSpace(snapshotMorValue))
            {
                return false;
            }

            for (int i = 0; i < snapTree.Length; i++)
            {
                var snap = snapTree[i];
                if (snap == null)
                {
                    continue;
                }

                if (snap.snapshot != null && string.Equals(snap.snapshot.Value ?? "", snapshotMorValue, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (SnapshotExists(snap.childSnapshotList, snapshotMorValue))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Records the code with HResult 0, logs the message and returns false, so every check can
        /// end with a single return statement.
        /// </summary>
        private bool FailV3ResumeCandidate(EnumError error, string message)
        {
            m_ErrorInfo.SetErrorInfo((int)error, 0, message);
            CLog.WriteLine(message);
            return false;
        }

        /// <summary>
        /// Compares two paths after expanding them to full paths and trimming trailing separators,
        /// in any letter case; for example, "D:\bk\" and "d:\BK" are equal. When GetFullPath
        /// throws, for a null or invalid path, the raw strings are compared the same way, with null
        /// read as empty.
        /// </summary>
        private bool SameFullPath(string left, string right)
        {
            try
            {
                return string.Equals(
                    Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar),
                    Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(
                    (left ?? "").TrimEnd(Path.DirectorySeparatorChar),
                    (right ?? "").TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase);
            }
        }

    }
}
