/*
 * Writes and finalizes a JSON backup manifest for one VM backup run, and runs the disk transfer on
 * a worker thread while it reports progress. SaveBackupManifestV3 builds a draft manifest before
 * the transfer. It fills in the source identity and the connection details, leaving the password
 * out, and sets planner fields chosen from the backup mode and the disk plan.
 * CommitBackupManifestV3 later reloads the manifest and checks its status, the VM and snapshot
 * identifiers and the listed metadata files, then marks it committed. Both methods return true
 * without touching disk when m_backupV3Request is null, and failures are recorded in m_ErrorInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RPC;
using RPC.TASK;
using VDDKWrapper;
using VMHelper;
using VMHelper.Logging;
using VMDiskCore;
using Vim25Api;

namespace VMM65
{
    public partial class VhdOperater
    {
        /// <summary>
        /// Returns false only when backupRoot is not an existing directory or something throws
        /// while building or saving, and the error is then recorded in m_ErrorInfo with code 4225.
        /// </summary>
        private bool SaveBackupManifestV3(string backupRoot, CVirtualMachine vm, ManagedObjectReference snapsMor, int backupMode, int version, IList<VmBackupDiskPlanItem> diskPlan)
        {
            // A null request means no V3 manifest is wanted, so this reports success and the
            // caller's backup goes on unchanged.
            if (m_backupV3Request == null)
            {
                return true;
            }

            try
            {
                if (string.IsNullOrWhiteSpace(backupRoot) || !Directory.Exists(backupRoot))
                {
                    m_ErrorInfo.SetErrorInfo(4225, 0, "[Vhd:SaveBackupManifestV3] backupRoot is invalid:" + backupRoot);
                    return false;
                }

                BackupManifestStoreV3 manifestStore = new BackupManifestStoreV3();
                VmBackupCoordinatorV3Options options = new VmBackupCoordinatorV3Options();
                // The options object is freshly constructed, so the trace records its default
                // retry count, concurrency and verify mode, the same values handed to the draft.
                m_backupExecutionTrace.RecordTransferPolicy(options.MaxRetryCount, options.DiskConcurrency, options.VerifyMode);
                JObject manifest = manifestStore.CreateDraftManifest(m_iTaskId, m_backupV3Request, vm, backupRoot, BuildVmFilesForManifest(backupRoot), options, diskPlan);
                // Commit accepts only "disk_data_committed" or "committed", so a manifest left at
                // "planned" fails commit until its status is advanced.
                manifest["status"] = "planned";
                new VmBackupCbtBaselineStore().AttachToManifest(backupRoot, manifest);
                manifest["backupMode"] = backupMode;
                manifest["requestedBackupMode"] = m_backupV3Request.BackupMode;
                manifest["backupVersion"] = version;

                JObject sourceIdentity = manifest["sourceIdentity"] as JObject;
                if (sourceIdentity == null)
                {
                    sourceIdentity = new JObject();
                    manifest["sourceIdentity"] = sourceIdentity;
                }
                // A top-level connection block is dropped so that connection data lives only under
                // sourceIdentity.connection, which is what the steps below fill in.
                manifest.Remove("connection");

                JObject connection = sourceIdentity["connection"] as JObject;
                if (connection == null)
                {
                    connection = new JObject();
                    sourceIdentity["connection"] = connection;
                }
                // Without m_svrUtil, the value already in the draft is kept, or an empty string if
                // it has none.
                connection["serverName"] = m_svrUtil != null
                    ? (m_svrUtil.GetIpAddr() ?? "")
                    : ((string)connection["serverName"] ?? "");
                // A missing server helper or a port of zero or less falls back to 443.
                connection["port"] = (m_svrUtil != null && m_svrUtil.GetPort() > 0) ? m_svrUtil.GetPort() : 443;
                connection["username"] = m_svrUtil != null
                    ? (m_svrUtil.GetUserName() ?? "")
                    : ((string)connection["username"] ?? "");
                // The password is never written. Readers of the manifest are told it was not
                // persisted and are pointed to the environment variable named in passwordRef
                // instead.
                connection.Remove("password");
                connection["passwordPersisted"] = false;
                connection["passwordRef"] = "env:VMDISKCORE_SOURCE_PASSWORD";
                connection["thumbPrint"] = m_backupV3Request != null
                    ? (m_backupV3Request.Thumbprint ?? "")
                    : ((string)connection["thumbPrint"] ?? "");
                // The draft's transport mode is kept when present; only a blank one becomes
                // "nbdssl".
                if (string.IsNullOrWhiteSpace((string)connection["transportMode"]))
                {
                    connection["transportMode"] = "nbdssl";
                }
                if (!((int?)connection["port"]).HasValue || (int)connection["port"] <= 0)
                {
                    connection["port"] = 443;
                }

                // Flat copies of the connection fields at the sourceIdentity level are removed,
                // including any password, so those values exist only inside the connection object.
                sourceIdentity.Remove("serverName");
                sourceIdentity.Remove("port");
                sourceIdentity.Remove("username");
                sourceIdentity.Remove("password");
                sourceIdentity.Remove("passwordPersisted");
                sourceIdentity.Remove("passwordRef");
                sourceIdentity.Remove("thumbPrint");
                sourceIdentity.Remove("transportMode");
                // For example, a VM whose MoRef value is "vm-42" gets vmxSpec "moref=vm-42" and
                // vmMor "vm-42".
                sourceIdentity["vmxSpec"] = "moref=" + vm.GetVmMorValue();
                sourceIdentity["vmMor"] = vm.GetVmMorValue();
                // Snapshot fields are written only when a snapshot reference is given. Commit
                // compares snapshotMor only when it is non-blank, so a manifest without it skips
                // that check.
                if (snapsMor != null)
                {
                    sourceIdentity["snapshotMor"] = snapsMor.Value ?? "";
                    sourceIdentity["snapshotName"] = "acb_backup";
                    sourceIdentity["vddkSnapSpec"] = snapsMor.Value ?? "";
                }

                // The planner block is updated only if the draft contains one. A disk plan with
                // any "full_disk" item wins: status "planned", api FullDiskLogicalRead. Otherwise
                // backupMode 1 gives need_allocated_blocks and QueryAllocatedBlocks with range
                // source "allocated". Any other mode gives querying_allocated_blocks and
                // QueryChangedDiskAreas with cbt_changed_areas.
                JObject planner = manifest["planner"] as JObject;
                if (planner != null)
                {
                    bool isFullBackup = backupMode == 1;
                    bool hasFullDiskRange = diskPlan != null && diskPlan.Any(d => d.RangeSource == "full_disk");
                    planner["status"] = hasFullDiskRange ? "planned" : isFullBackup ? "need_allocated_blocks" : "querying_allocated_blocks";
                    planner["mode"] = "worker_inline_planner";
                    planner["api"] = hasFullDiskRange ? "FullDiskLogicalRead" : isFullBackup ? "VixDiskLib_QueryAllocatedBlocks" : "QueryChangedDiskAreas";
                    planner["rangeSource"] = hasFullDiskRange ? "full_disk" : backupMode == 1 ? "allocated" : "cbt_changed_areas";
                    planner["generatedBy"] = "VhdOperater.BackupVirtualMachineV3";
                }

                manifestStore.Save(backupRoot, manifest);
                return true;
            }
            catch (Exception ex)
            {
                m_ErrorInfo.SetErrorInfo(4225, ex.HResult, "[Vhd:SaveBackupManifestV3] create manifest failed:" + ex.Message);
                CLog.WriteLine(m_ErrorInfo.GetErrorInfo());
                return false;
            }
        }

        /// <summary>
        /// Validates the manifest in a fixed order (snapshot metadata, status, identity, metadata
        /// files) and stops at the first failed check with false. The manifest is rewritten only
        /// when something changed.
        /// </summary>
        private bool CommitBackupManifestV3(string backupRoot, CVirtualMachine vm, ManagedObjectReference snapsMor)
        {
            if (m_backupV3Request == null)
            {
                return true;
            }

            try
            {
                BackupManifestStoreV3 manifestStore = new BackupManifestStoreV3();
                JObject manifest = manifestStore.Load(backupRoot);
                // When the manifest names snapshot_config.json, the CBT baseline metadata must
                // still be readable at commit time, or the commit fails with 4242.
                if ((string)manifest["snapshotConfig"] == "snapshot_config.json" && new VmBackupCbtBaselineStore().ReadJsonOnly(backupRoot) == null)
                {
                    m_ErrorInfo.SetErrorInfo(4242, 0, "Snapshot metadata is missing or invalid at commit.");
                    return false;
                }

                string status = (string)manifest["status"] ?? "";
                if (status != "disk_data_committed" && status != "committed")
                {
                    m_ErrorInfo.SetErrorInfo(4225, 0, "[Vhd:CommitBackupManifestV3] disk data is not committed, status:" + status);
                    CLog.WriteLine(m_ErrorInfo.GetErrorInfo());
                    return false;
                }

                JObject sourceIdentity = manifest["sourceIdentity"] as JObject;
                if (sourceIdentity == null)
                {
                    m_ErrorInfo.SetErrorInfo(4225, 0, "[Vhd:CommitBackupManifestV3] sourceIdentity is missing");
                    CLog.WriteLine(m_ErrorInfo.GetErrorInfo());
                    return false;
                }

                // The check runs only when the manifest holds a VM MoRef, and the comparison
                // ignores case. A null vm compares as an empty string, so it fails whenever the
                // manifest has a value.
                string manifestVmMor = (string)sourceIdentity["vmMor"] ?? "";
                string currentVmMor = vm != null ? (vm.GetVmMorValue() ?? "") : "";
                if (!string.IsNullOrWhiteSpace(manifestVmMor) && !string.Equals(manifestVmMor, currentVmMor, StringComparison.OrdinalIgnoreCase))
                {
                    m_ErrorInfo.SetErrorInfo(4225, 0, "[Vhd:CommitBackupManifestV3] vmMor mismatch");
                    CLog.WriteLine(m_ErrorInfo.GetErrorInfo());
                    return false;
                }

                string manifestSnapshotMor = (string)sourceIdentity["snapshotMor"] ?? "";
                string currentSnapshotMor = snapsMor != null ? (snapsMor.Value ?? "") : "";
                if (!string.IsNullOrWhiteSpace(manifestSnapshotMor) && !string.Equals(manifestSnapshotMor, currentSnapshotMor, StringComparison.OrdinalIgnoreCase))
                {
                    m_ErrorInfo.SetErrorInfo(4225, 0, "[Vhd:CommitBackupManifestV3] snapshot identity mismatch");
                    CLog.WriteLine(m_ErrorInfo.GetErrorInfo());
                    return false;
                }

                JArray vmFiles = manifest["vmFiles"] as JArray;
                if (vmFiles != null)
                {
                    // Only object entries are checked. An entry with a blank relativePath is
                    // skipped, while a named file missing from backupRoot fails the commit.
                    foreach (JObject vmFile in vmFiles.OfType<JObject>())
                    {
                        string relativePath = (string)vmFile["relativePath"] ?? "";
                        if (!string.IsNullOrWhiteSpace(relativePath) && !File.Exists(Path.Combine(backupRoot, relativePath)))
                        {
                            m_ErrorInfo.SetErrorInfo(4225, 0, "[Vhd:CommitBackupManifestV3] vm metadata file is missing:" + relativePath);
                            CLog.WriteLine(m_ErrorInfo.GetErrorInfo());
                            return false;
                        }
                    }
                }

                // Round-trip "o" format gives an ISO 8601 UTC timestamp, shared by the resume
                // reset and the business record.
                string committedAtUtc = DateTime.UtcNow.ToString("o");
                // The reset runs even for an already committed manifest. Repeating the commit
                // therefore saves again only if a nonzero resume counter had to be cleared.
                bool changed = ResetV3ResumeAttempt(manifest, committedAtUtc);
                if (status != "committed")
                {
                    manifest["status"] = "committed";
                    manifest["committedAtUtc"] = committedAtUtc;
                    manifest["businessRecord"] = new JObject
                    {
                        ["status"] = "committed",
                        ["committedBy"] = "VhdOperater.BackupVirtualMachine",
                        ["taskId"] = m_iTaskId,
                        ["vmMor"] = currentVmMor,
                        ["snapshotMor"] = currentSnapshotMor,
                        ["committedAtUtc"] = manifest["committedAtUtc"]
                    };
                    changed = true;
                }
                // Skipping the save when nothing changed leaves an already committed manifest's
                // file untouched.
                if (changed)
                {
                    manifestStore.Save(backupRoot, manifest);
                }
                return true;
            }
            catch (Exception ex)
            {
                m_ErrorInfo.SetErrorInfo(4225, ex.HResult, "[Vhd:CommitBackupManifestV3] commit manifest failed:" + ex.Message);
                CLog.WriteLine(m_ErrorInfo.GetErrorInfo());
                return false;
            }
        }

        /// <summary>
        /// Returns true only when a oneShotResume object exists with a positive resumeAttemptCount.
        /// For example, a count of 3 becomes 0, gets a reset timestamp and is logged, and the
        /// caller must then save the manifest.
        /// </summary>
        private bool ResetV3ResumeAttempt(JObject manifest, string committedAtUtc)
        {
            JObject oneShotResume = manifest?["oneShotResume"] as JObject;
            if (oneShotResume == null)
            {
                return false;
            }

            long resumeAttemptCount = GetJsonInt64(oneShotResume["resumeAttemptCount"]);
            if (resumeAttemptCount <= 0L)
            {
                return false;
            }

            oneShotResume["resumeAttemptCount"] = 0;
            oneShotResume["lastResumeAttemptResetAtUtc"] = committedAtUtc;
            CLog.WriteLine("[Vhd:ResetV3ResumeAttempt] reset resumeAttemptCount from " + resumeAttemptCount);
            return true;
        }

        /// <summary>
        /// Scans only the top level of backupRoot, storing bare file names so commit can resolve
        /// them against backupRoot. .vmx entries come before .nvram entries.
        /// </summary>
        private JArray BuildVmFilesForManifest(string backupRoot)
        {
            JArray vmFiles = new JArray();
            foreach (string vmxFile in Directory.GetFiles(backupRoot, "*.vmx"))
            {
                vmFiles.Add(new JObject
                {
                    ["type"] = "vmx",
                    ["relativePath"] = Path.GetFileName(vmxFile),
                    ["status"] = "collected",
                    ["encodingPolicy"] = "convert_to_utf8_when_dot_encoding_is_not_utf8"
                });
            }
            foreach (string nvramFile in Directory.GetFiles(backupRoot, "*.nvram"))
            {
                vmFiles.Add(new JObject
                {
                    ["type"] = "nvram",
                    ["relativePath"] = Path.GetFileName(nvramFile),
                    ["status"] = "collected",
                    ["encodingPolicy"] = "copy_bytes_exactly"
                });
            }
            // With no .vmx or .nvram files present, the list is replaced by entries from
            // BuildVmFiles marked as pending collection by the util service.
            if (vmFiles.Count == 0)
            {
                vmFiles = BackupManifestStoreV3.BuildVmFiles("pending_collected_by_utilservice", "pending_collected_by_utilservice");
            }
            return vmFiles;
        }

        /// <summary>
        /// Returns 0 on success or a nonzero error code. The call blocks until the worker thread
        /// finishes, reporting progress every two seconds in the meantime.
        /// </summary>
        private int StartVMDiskCoreProcess(CVirtualMachine vm, EXECUTE_PARAM param, string strNasPath, string strUserName, string strPW, ITaskCallBack m_callBack, int percent = 85, int startProgress = 10, bool isRelocate = false)
        {
            int error = 0;
            // These masked arguments are the only details passed to failure logs: counts and
            // modes, with no path or credential values.
            object[] safeArguments = CFunLog.Args(
                CFunLog.Mask,
                "TaskMode:" + param.iTaskMode,
                "BackupMode:" + param.iBackupMode,
                "Version:" + param.iVersion,
                "DiskCount:" + (param.listDisks == null ? 0 : param.listDisks.Count),
                "Relocate:" + isRelocate.ToString());

            // The worker writes error through the closure, and it is read only after Join returns
            // true, so the final value is the one the worker set.
            Thread worker = new Thread(new ParameterizedThreadStart(obj =>
            {
                try
                {
                    MappingID();
                    int startupResult = m_vmdiskProgram.Startup(vm.m_strName, JsonConvert.SerializeObject(param));
                    error = startupResult;
                    if (error != 0)
                    {
                        CFunLog.RecordFailure("VMDiskCore.Startup", startupResult, "VMDiskCore disk transfer startup failed.", null, safeArguments);
                        // Startup code 4308 is passed to CheckDiskSpace, which may replace it with
                        // a more specific code. The raw startup result is still kept as the
                        // secondary error value.
                        if (error == 4308)
                        {
                            error = CheckDiskSpace(vm.m_strName, error);
                        }
                        m_ErrorInfo.SetErrorInfo(error, startupResult, "VMDiskCore disk transfer startup failed.");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during mapping or startup becomes error 4259, with the HResult
                    // kept alongside a described system message.
                    error = 4259;
                    string message = CFunLog.DescribeSystemError(ex.HResult, "VMDiskCore disk transfer startup raised an exception: " + ex.Message);
                    m_ErrorInfo.SetErrorInfo(error, ex.HResult, message);
                    CFunLog.RecordFailure("VMDiskCore.Startup", error, message, null, safeArguments);
                }
            }));
            worker.Start();

            int lastReported = 0;
            while (!worker.Join(2000))
            {
                int progress = m_vmdiskProgram.GetProgress();
                // The raw progress is scaled into the window that starts at startProgress. With
                // the defaults 10 and 85, a progress of 50 gives 10 + 4250/100 = 52 under integer
                // division. m_iProgress only ever rises.
                if (progress > 0 && m_iProgress < startProgress + progress * percent / 100)
                {
                    m_iProgress = startProgress + progress * percent / 100;
                }
                // Relocation reports the raw progress value instead of the scaled task progress.
                int current = isRelocate ? progress : m_iProgress;
                // Nothing is sent while m_status is 5 or progress is zero, and a value is sent
                // only when it differs from the last one reported.
                if (m_callBack != null && m_status != 5 && current > 0 && current != lastReported)
                {
                    if (isRelocate)
                    {
                        m_callBack.SetTaskActionProgressAndItemCompleted(m_iTaskId, vm.GetUUid(), progress);
                        lastReported = progress;
                    }
                    else
                    {
                        m_callBack.SetTaskActionProgressAndItemCompleted(m_iTaskId, vm.GetUUid(), m_iProgress);
                        lastReported = m_iProgress;
                    }
                }
            }

            // A successful transfer logs a structured completion line. A failure sets the failure
            // step and records the return code with the masked arguments.
            if (error == 0)
            {
                CLog.WriteLine(V3StructuredLog.Backup.Completed("disk-transfer", "success", error, null, "VMDiskCore.Startup", null, null, null).ToString());
            }
            else
            {
                CFunLog.SetFailureStep(V3StructuredLog.Backup.Completed("disk-transfer", "failed", error, null, "VMDiskCore.Startup", null, null, "VMDiskCore disk transfer failed."));
                CFunLog.RecordReturn("StartVMDiskCoreProcess", error, safeArguments);
            }
            return error;
        }
    }
}
