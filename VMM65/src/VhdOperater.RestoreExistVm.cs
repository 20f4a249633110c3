/*
 * Restores an existing virtual machine in place from a VHD-based restore point. It mounts the
 * backup disk chain into a per-task temporary folder and reads the saved configuration. It then
 * builds a hardware plan and settles the hardware version, checks datastore capacity, and runs a
 * provider-specific flow: plan, power-off, snapshot cleanup, prepare, disk transfer, DDB update,
 * finalize, CBT reset and commit. Before each flow stage it records the stage in failureStage, so
 * a failure can be rolled back from the right point. Every path ends in the same tail, which
 * appends diagnostics, reports the result through m_callBack, unmounts, clears temporary files and
 * disconnects any remote share; errors are carried in m_ErrorInfo and the returned code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RPC.CMN;
using RPC.TASK;
using VDDKWrapper;
using Vim25Api;
using VMCommon;
using VMHelper.Logging;
using VMHelper.Restore;

namespace VMM65
{
    public partial class VhdOperater
    {
        /// <summary>
        /// Returns 0 on success or a nonzero error code that is also held in m_ErrorInfo. Failures
        /// inside the try jump to END instead of returning, so the rollback, reporting, unmount and
        /// cleanup code after the try runs on every path. If the caller passes a non-null
        /// listVerPaths, that list is cleared and refilled with the mount point.
        /// </summary>
        public int RestoreExistVirtualMachine(CVirtualMachine vm, string strThumbprint, string strBackupPath, List<string> listVerPaths,
            List<RESTORE_DISK> listDisks,
            int newCpus, long newMemorySize, string strUserName, string strPW, bool isFreeESXi)
        {
            EnsureCompatibilityRestoreLogContext();
            var restoreProvider = isFreeESXi ? "FreeSsh" : "PaidSdk";
            var restoreLogContext = RequireRestoreLogContext(restoreProvider);
            // Both counts are taken before listVerPaths is rewritten further down, so logs and the
            // failure record show what the caller asked for.
            var restorePointCount = listVerPaths == null ? 0 : listVerPaths.Count;
            var restoreSelectedDiskCount = listDisks == null ? 0 : listDisks.Count;

            MappingID();
            int iRetCode = 0;
            m_svrUtil.StartTask();
            // Stays empty unless the backup path is a UNC share; the finally block at the end uses
            // it to decide whether to disconnect.
            string strSnapFlag = "";
            // strUriPath and strResPath stay empty until the temporary folders are set up, so an
            // earlier failure makes the final unmount and temp cleanup skip themselves.
            string strUriPath = "";
            string strResPath = "";
            string strMountPoint = "";

            // flow and session stay null until planning succeeds, and rollback runs only when both
            // are set.
            IExistVmRestoreFlow flow = null;
            IExistVmRestoreSession session = null;
            var failureStage = ExistVmRestoreFailureStage.None;
            // Filled from the version decision so that, if a hardware upgrade happened and the
            // restore later fails, the diagnostic can name the version the VM had before.
            string previousHardwareVersion = string.Empty;
            string effectiveHardwareVersion = string.Empty;
            VirtualMachineConfigInfo currentConfig = null;
            OriginalVmHardwareVersionDecision versionDecision = null;

            try
            {

                // A fresh wrapper for this VM; later it supplies the task's total size.
                m_wrapprer = new CVDDkOperater(vm.m_strName);
                VirtualMachineConfigInfo config = null;

                if (m_callBack != null)
                {
                    // The item total is set to 100 here so that m_iProgress serves as a percentage
                    // until the real total replaces it near the end.
                    m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), emTaskStat.Running);
                    m_callBack.SetTaskItemTotalSize(m_iTaskId, vm.GetUUid(), 100);
                }

                // A path starting with two backslashes is a UNC share, so it must be connected
                // with the given credentials before any file access; strSnapFlag then keeps the
                // full path as a marker that a connection is open.
                if (strBackupPath[0] == '\\' && strBackupPath[1] == '\\')
                {
                    var rc = InlineConnectRemotePath(strBackupPath, strUserName, strPW);
                    if (rc != 0)
                    {
                        iRetCode = m_ErrorInfo.GetErrorCode();
                        m_ErrorInfo.m_strErrorInfo = "[Vhd:restorVM] connect to remote path failed.";
                        goto END;
                    }
                    strSnapFlag = strBackupPath;
                }

                // Per-task work area: "data" holds the temporary differencing disk and "mnt" is
                // where the chain gets mounted.
                strMountPoint = GetMountPoint(m_iTaskId, "res");
                strResPath = Path.Combine(strMountPoint, "data");

                if (!Directory.Exists(strResPath)) Directory.CreateDirectory(strResPath);
                strMountPoint = Path.Combine(strMountPoint, "mnt");
                if (!Directory.Exists(strMountPoint)) Directory.CreateDirectory(strMountPoint);

                // Splits the backup path at its last slash or backslash, e.g. "D:\bk\vm1\v3" gives
                // file prefix "v3" and directory "D:\bk\vm1".
                string fileName = strBackupPath.Substring(strBackupPath.LastIndexOfAny(new[] { '\\', '/' }) + 1);
                strBackupPath = strBackupPath.Substring(0, strBackupPath.LastIndexOfAny(new[] { '\\', '/' }));
                var strVHDFile = "";

                // Takes the first file matching the prefix that is not a .json sidecar, in the
                // order GetFiles returns them; if there is none, strVHDFile stays empty and is
                // passed on as is.
                var srcFiles = Directory.GetFiles(strBackupPath, fileName + "*");
                for (int i = 0; i < srcFiles.Length; i++)
                {
                    var srcfile = srcFiles[i];
                    if (srcfile.EndsWith(".json"))
                    {
                        continue;
                    }
                    else
                    {
                        strVHDFile = srcfile;
                        break;
                    }
                }

                //临时vhd虚拟磁盘链，输出临时vhd文件，格式"data\res"
                strUriPath = Path.Combine(strResPath, "res");
                int vhderrType = 0;

                // Builds the temporary disk at strUriPath on top of strVHDFile and mounts it,
                // updating strMountPoint by reference. When vhderrType is 1, or no error code was
                // recorded, the failure is reported as 4260.
                if (!CreateAndMountDisk(strUriPath, strVHDFile, ref strMountPoint, out vhderrType))
                {
                    iRetCode = m_ErrorInfo.GetErrorCode();
                    if (vhderrType == 1 || iRetCode == 0)
                    {
                        iRetCode = 4260;
                        m_ErrorInfo.SetErrorInfo(iRetCode, 0, "[Vhd:RestoreVirtual] create and mnt disk failed.");
                    }
                    CFunLog.SetFailureStep(RestoreStageLog.Create("restore-point-mount", "failed", iRetCode, "restore-point-mount", null, m_ErrorInfo.GetErrorInfo()));
                    goto END;
                }
                CLog.WriteLine(RestoreStageLog.Format("restore-point-mount", "success", 0, "restore-point-mount",
                    null, "versions=" + restorePointCount + " selected-disks=" + restoreSelectedDiskCount));

                // The mounted chain already represents the chosen version, so the version list is
                // reduced to that single mount point.
                if (listVerPaths == null) listVerPaths = new List<string>();
                listVerPaths.Clear();
                listVerPaths.Add(strMountPoint);

                // Cancellation is only polled at fixed points; this first check comes after
                // mounting, so the tail still unmounts.
                if (m_status == (int)emTaskStat.Stopping)
                {
                    iRetCode = VMException.VMM_CANCELLED;
                    m_ErrorInfo.SetErrorInfo(iRetCode, 0, "task has been cancel");
                    goto END;
                }

                // The backup-time VM configuration read here feeds the source snapshot and the
                // capacity check.
                string strLocalCfgFile = Path.Combine(strMountPoint, "config.aci");
                if (!ReadVmCongfigInfo(strLocalCfgFile, ref config))
                {
                    iRetCode = m_ErrorInfo.GetErrorCode();
                    CFunLog.SetFailureStep(RestoreStageLog.Create("restore-point-mount", "failed", iRetCode, "source-config-read", null, m_ErrorInfo.GetErrorInfo()));
                    goto END;
                }
                CLog.WriteLine(RestoreStageLog.Format("restore-point-mount", "success", 0, "source-config-read", null, null));

                // Loader failures map to 4218, with the loader's own code kept in the message
                // text.
                var sourceSnapshotResult = new VmRestoreSourceSnapshotLoader().Load(strMountPoint, config);
                if (!sourceSnapshotResult.Success)
                {
                    iRetCode = 4218;
                    var sourceSnapshotMessage = sourceSnapshotResult.ErrorCode + ": " + sourceSnapshotResult.ErrorMessage;
                    m_ErrorInfo.SetErrorInfo(iRetCode, 0, sourceSnapshotMessage);
                    CFunLog.SetFailureStep(RestoreStageLog.Create("source-config-read", "failed", iRetCode, "source-snapshot-load", null, sourceSnapshotMessage));
                    goto END;
                }
                CLog.WriteLine(RestoreStageLog.Format("source-config-read", "success", 0, "source-snapshot-load",
                    null, "source=config.aci"));

                // User CPU and memory values become overrides applied over the source snapshot; if
                // the plan fails, only the first diagnostic is reported.
                var overrides = VmRestoreConfigurationOverrides.FromUserInput(newCpus, newMemorySize);
                var hardwarePlanResult = new VmRestoreHardwarePlanBuilder().Build(sourceSnapshotResult.Snapshot, overrides);
                if (!hardwarePlanResult.Success)
                {
                    iRetCode = 4218;
                    CFunLog.RecordReturn("VmRestoreHardwarePlanBuilder.Build", iRetCode, CFunLog.Args(CFunLog.Mask));
                    var hardwarePlanMessage = FirstDiagnostic(hardwarePlanResult.Errors);
                    m_ErrorInfo.SetErrorInfo(iRetCode, 0, hardwarePlanMessage);
                    CFunLog.SetFailureStep(RestoreStageLog.Create(
                        "source-config-read", "failed", iRetCode, "hardware-version-decision", null, hardwarePlanMessage));
                    goto END;
                }

                // Live configuration of the target VM; a null result is tolerated in the log
                // fields and in the version decision, which then receives an empty current
                // version.
                currentConfig = ExistVmRestoreInventoryReader.ReadCurrentConfig(vm);
                CLog.WriteLine(RestoreStageLog.Completed("restore-operation", "current-vm-config-read", null, "success", 0, null,
                    new[] {
                        V3LogField.Value("currentHardwareVersion", currentConfig == null ? string.Empty : currentConfig.version),
                        V3LogField.Value("currentDiskCount",
                            currentConfig != null && currentConfig.hardware != null && currentConfig.hardware.device != null
                                ? currentConfig.hardware.device.OfType<VirtualDisk>().Count()
                                : 0)
                    }, null).ToString());
                var targetDatastore = FindVmDatastore(currentConfig);
                IdentifyRestoreCase(sourceSnapshotResult.Snapshot, targetDatastore);
                // Compares the source hardware version from the plan with the VM's current
                // version; on success it yields the current and effective versions kept for the
                // upgrade diagnostic.
                versionDecision = OriginalVmHardwareVersionPolicy.Resolve(
                    hardwarePlanResult.Plan.SourceHardwareVersion,
                    currentConfig == null ? string.Empty : currentConfig.version);
                LogHwVersionDecision(versionDecision);
                if (!versionDecision.Success)
                {
                    iRetCode = 4218;
                    m_ErrorInfo.SetErrorInfo(iRetCode, 0, versionDecision.ErrorCode + ": " + versionDecision.ErrorMessage);
                    goto END;
                }
                previousHardwareVersion = versionDecision.CurrentVersion;
                effectiveHardwareVersion = versionDecision.EffectiveVersion;

                // Capacity is checked against the saved configuration before anything on the VM is
                // changed. The structured log is written whether or not the check passes, and on
                // failure the check's own error code is returned.
                var datastoreCheck = CheckRestorePayloadCapacity(config);
                var datastoreLog = VMHelper.Logging.V3StructuredLog.Restore.Completed(
                    "datastore-capacity-check",
                    datastoreCheck.Success ? "success" : "failed",
                    datastoreCheck.ErrorCode,
                    null,
                    "VhdOperater.CheckRestorePayloadCapacity",
                    null,
                    new[] {
                        VMHelper.Logging.V3LogField.Value("targetDatastore", datastoreCheck.DatastoreName),
                        VMHelper.Logging.V3LogField.Value("requiredBytes", datastoreCheck.RequiredBytes),
                        VMHelper.Logging.V3LogField.Value("freeBytes", datastoreCheck.FreeBytes),
                        VMHelper.Logging.V3LogField.Value("totalBytes", datastoreCheck.TotalBytes),
                        VMHelper.Logging.V3LogField.Value("usedBytes", datastoreCheck.UsedBytes),
                        VMHelper.Logging.V3LogField.Value("datastoreUpdateCode", datastoreCheck.DatastoreUpdateCode),
                        VMHelper.Logging.V3LogField.Value("checkedDatastores", datastoreCheck.CheckedDatastoreCount),
                        VMHelper.Logging.V3LogField.Value("failureKind", datastoreCheck.FailureKind.ToString())
                    },
                    datastoreCheck.Message);
                CLog.WriteLine(datastoreLog.ToString());
                if (!datastoreCheck.Success)
                {
                    iRetCode = datastoreCheck.ErrorCode;
                    m_ErrorInfo.SetErrorInfo(iRetCode, 0, datastoreCheck.Message);
                    CFunLog.SetFailureStep(datastoreLog);
                    goto END;
                }

                // Collects everything the flow needs. A null disk selection becomes an empty list.
                // Disk references held by other VMs and the networks the host can reach are read
                // from inventory at this point.
                var context = new ExistVmRestoreContext
                {
                    TaskId = m_iTaskId,
                    LogContext = restoreLogContext,
                    Vm = vm,
                    SourceSnapshot = sourceSnapshotResult.Snapshot,
                    DesiredHardware = hardwarePlanResult.Plan,
                    CurrentConfig = currentConfig,
                    VersionDecision = versionDecision,
                    SelectedDisks = listDisks ?? new List<RESTORE_DISK>(),
                    MountedRestoreRoot = strMountPoint,
                    OtherVmDiskReferences = ExistVmRestoreInventoryReader.ReadOtherVmDiskReferences(m_svrUtil, vm.GetMor()),
                    AvailableNetworks = ExistVmRestoreInventoryReader.ReadAccessibleNetworkIds(esxi)
                };

                // From here on, failureStage is set before each flow call so Rollback knows which
                // stage was in progress.
                var providerKind = isFreeESXi ? VmRestoreProviderKind.FreeSsh : VmRestoreProviderKind.PaidSdk;
                flow = ExistVmRestoreFlowFactory.Create(providerKind, m_svrUtil, esxi, m_iTaskId, m_ErrorInfo);
                failureStage = ExistVmRestoreFailureStage.Plan;
                // Planning yields the session that every later stage, rollback and diagnostic
                // works on.
                var planResult = flow.Plan(context);
                if (!planResult.Success)
                {
                    iRetCode = planResult.ErrorCode;
                    m_ErrorInfo.SetErrorInfo(iRetCode, 0, planResult.ErrorMessage);
                    CFunLog.SetFailureStep(RestoreStageLog.Create(
                        "restore-operation", "failed", iRetCode, "execution-plan-build", null, planResult.ErrorMessage));
                    goto END;
                }
                session = planResult.Session;
                CLog.WriteLine(RestoreStageLog.Format(
                    "restore-operation", "success", 0, "execution-plan-build", null, "provider=" + providerKind));

                failureStage = ExistVmRestoreFailureStage.PowerOff;
                // The helper copies the stage's error code into iRetCode and records the failure
                // step.
                if (!AcceptExistVmRestoreStage("power-off", flow.PowerOff(session), ref iRetCode))
                {
                    goto END;
                }
                failureStage = ExistVmRestoreFailureStage.SnapshotCleanup;
                if (!AcceptExistVmRestoreStage("snapshot-cleanup", flow.CleanupSnapshots(session), ref iRetCode))
                {
                    goto END;
                }
                failureStage = ExistVmRestoreFailureStage.Prepare;
                // Success logging is turned off here because a more detailed disk-preparation
                // record follows.
                if (!AcceptExistVmRestoreStage("disk-preparation", flow.Prepare(session), ref iRetCode, false))
                {
                    goto END;
                }
                // Extra disks are counted as disk Remove actions in the reconcile plan.
                var reconcilePlan = session.Plan.ReconcilePlan;
                CLog.WriteLine(RestoreStageLog.Completed("restore-operation", "disk-preparation", null, "success", 0, null,
                    new[] {
                        V3LogField.Value("currentDiskCount", currentConfig.hardware.device.OfType<VirtualDisk>().Count()),
                        V3LogField.Value("taskDiskCount", session.TransferPlan.Disks.Count),
                        V3LogField.Value("extraDiskCount",
                            reconcilePlan.Actions.Count(action => action.DeviceKind == ExistVmDeviceKind.Disk &&
                                action.Kind == ExistVmDeviceActionKind.Remove))
                    }, null).ToString());
                // Case-insensitive copy of the target disk UUID map, applied to the disk
                // descriptors by ModifyDDB once the data is written.
                var ddbPaths = new Dictionary<string, string>(session.TransferPlan.TargetDiskUuids, StringComparer.OrdinalIgnoreCase);

                // Converts the transfer plan into the disk parameter list the transfer engine
                // takes; changearealength 0 passes no changed-area length.
                var diskArray = new ArrayList(session.TransferPlan.Disks.Select(item => new BACKUP_DISK_PARAM
                {
                    index = item.Index,
                    total_sectors = item.TotalSectors,
                    changearealength = 0,
                    uuid = item.Uuid,
                    adapterType = item.AdapterType,
                    filename = item.Filename,
                    desname = item.DestinationName
                }).ToArray());

                // Two 5-point steps around the last cancellation check add 10 to the progress
                // value.
                m_iProgress += 5;
                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), m_iProgress);
                }

                // This is the last cancellation point; once data transfer begins, the task runs to
                // the end or to a failure.
                if (m_status == (int)emTaskStat.Stopping)
                {
                    iRetCode = VMException.VMM_CANCELLED;
                    m_ErrorInfo.SetErrorInfo(iRetCode, 0, "task has been cancel");
                    goto END;
                }
                m_iProgress += 5;
                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), m_iProgress);
                }

                //开始恢复虚拟磁盘
                //恢复磁盘参数设置

                EXECUTE_PARAM execParam = GetBackupArgusment(1, 1, 1, "", "", strThumbprint, "", strMountPoint, diskArray);
                // The local file field gets the mount directory with its trailing separator, e.g.
                // "X:\t\mnt\change1.aci" becomes "X:\t\mnt\".
                var chgvPath = Path.Combine(strMountPoint, "change1.aci");
                execParam.strbackupLocalFile = string.IsNullOrEmpty(chgvPath) ? "" : chgvPath.Substring(0, chgvPath.LastIndexOfAny(new[] { '\\', '/' }) + 1);
                execParam.strbackupUser = strUserName;
                execParam.strbackupPW = strPW;
                execParam.iBackupMode = (int)emBackupMode.RestoreFromSnap; //本地恢复
                execParam.desSpapSpec = "";
                // The target is addressed by the VM's managed object reference rather than by a
                // snapshot spec.
                execParam.desVmxSpec = "moref=" + vm.GetMor().Value;

                CLog.WriteLine(RestoreStageLog.Format("disk-binding", "success", 0, "disk-prepare", null, "versions=" + restorePointCount + " selected-disks=" + restoreSelectedDiskCount));

                // A new ClearEntity per run; its disk and start percent values steer the progress
                // reporting inside StartBackup.
                clearEntity = new ClearEntity();
                failureStage = ExistVmRestoreFailureStage.Transfer;
                // Marked before the transfer begins, so any failure from here on adds the
                // partial-data warning during cleanup.
                session.MarkDataWriteStarted();
                // Sectors are multiplied by 512 as long to avoid int overflow, e.g. 41943040
                // sectors give 21474836480 bytes.
                var restoreBytes = session.TransferPlan.Disks.Sum(item => item.TotalSectors * 512L);
                var transferClock = Stopwatch.StartNew();
                // Runs the disk write in RestoreFromSnap mode; its return code becomes the
                // method's result.
                iRetCode = StartBackup(vm, execParam, strSnapFlag, strUserName, strPW, m_callBack,
                    isFreeESXi, clearEntity.diskPercent, clearEntity.startPercent);
                transferClock.Stop();
                CLog.WriteLine(RestoreStageLog.Completed("disk-transfer", "disk-transfer", "CVDDkOperater.Execute",
                    iRetCode == 0 ? "success" : "failed", iRetCode, transferClock.ElapsedMilliseconds,
                    new V3LogField[] {
                        V3LogField.Value("diskCount", session.TransferPlan.Disks.Count),
                        V3LogField.Value("bytes", restoreBytes)
                    }, iRetCode == 0 ? null : m_ErrorInfo.GetErrorInfo()).ToString());

                // On failure, rollback runs with the Transfer stage and the data-write flag set.
                if (iRetCode != 0)
                {
                    CLog.WriteLine("restore error: disk data restore failed.");
                    CLog.WriteLine("Restore VirtualMachine is failed!");
                    goto END;
                }

                //记录ddb磁盘路径变化
                session.MarkDataWriteCompleted();
                // Applies the saved disk UUID map to the restored disks on the host.
                ModifyDDB(ddbPaths, esxi);

                failureStage = ExistVmRestoreFailureStage.Finalize;
                // Adds, removes, updates or moves devices so the VM matches the reconcile plan.
                if (!AcceptExistVmRestoreStage("device-reconcile", flow.Finalize(session), ref iRetCode, false))
                {
                    goto END;
                }
                // The counts come from the plan rather than from a fresh read of the VM, and
                // Update and Move are reported together as updated.
                CLog.WriteLine(RestoreStageLog.Completed("device-reconcile", "device-reconcile", null, "success", 0, null,
                    new[] {
                        V3LogField.Value("added", reconcilePlan.Actions.Count(action => action.Kind == ExistVmDeviceActionKind.Add)),
                        V3LogField.Value("removed", reconcilePlan.Actions.Count(action => action.Kind == ExistVmDeviceActionKind.Remove)),
                        V3LogField.Value("retained", reconcilePlan.Actions.Count(action => action.Kind == ExistVmDeviceActionKind.Keep)),
                        V3LogField.Value("updated", reconcilePlan.Actions.Count(action =>
                            action.Kind == ExistVmDeviceActionKind.Update || action.Kind == ExistVmDeviceActionKind.Move)),
                        V3LogField.Value("warnings", reconcilePlan.Diagnostics.Count)
                    }, null).ToString());
                CLog.WriteLine(RestoreStageLog.Completed("device-reconcile", "configuration-validate", null, "success", 0, null,
                    new[] {
                        V3LogField.Value("requiredDiskCount", session.TransferPlan.Disks.Count),
                        V3LogField.Value("validatedDiskCount", session.TransferPlan.Disks.Count)
                    }, null).ToString());

                // A failed or missing CBT reset is only logged as a warning and does not change
                // iRetCode; a null result is logged with code 4217, and both logs note that the
                // next backup will be FULL.
                var cbtReset = flow.ResetCbt(session);
                if (cbtReset == null || !cbtReset.Success)
                {
                    CLog.WriteLine(RestoreStageLog.Completed("source-config-read", "cbt-disable",
                        null, "warning", cbtReset == null ? 4217 : cbtReset.ErrorCode, null,
                        new[] {
                            V3LogField.Value("nextBackupMode", "FULL"),
                            V3LogField.Value("reason", "OriginalLocationRestore")
                        },
                        cbtReset == null ? "CBT reset returned no result" : cbtReset.ErrorMessage).ToString());
                }
                else
                {
                    CLog.WriteLine(RestoreStageLog.Completed("restore-operation", "cbt-disable",
                        null, "success", 0, null,
                        new[] {
                            V3LogField.Value("nextBackupMode", "FULL"),
                            V3LogField.Value("reason", "OriginalLocationRestore")
                        }, null).ToString());
                }

                // Commit is the last flow stage; if it fails, rollback is told the Commit stage.
                failureStage = ExistVmRestoreFailureStage.Commit;
                if (!AcceptExistVmRestoreStage("restore-commit", flow.Commit(session), ref iRetCode))
                {
                    goto END;
                }

                // Progress stops at 99 here, and 100 is set only after the try when the result is
                // success.
                m_iProgress = 99;
                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), m_iProgress);
                }

                //计算任务的总大小
                m_taskTotalsize = m_wrapprer.GetTaskTotalSize();

                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemTotalSize(m_iTaskId, vm.GetUUid(), m_taskTotalsize);
                }

            // Every failure inside the try jumps here and falls out to the shared tail.
            END:
                ;
            }
            catch (Exception ex)
            {
                // Any exception becomes 4200. Messages beginning with "[RestoreVirtual" keep their
                // text under a catch prefix, others are wrapped in a generic message. failureStage
                // keeps its last value, so rollback targets the stage that threw.
                iRetCode = 4200;
                var exceptionMessage = ex.Message;
                if (exceptionMessage.StartsWith("[RestoreVirtual"))
                    m_ErrorInfo.SetErrorInfo(iRetCode, 0, "[Vhd:catch]" + exceptionMessage);
                else
                    m_ErrorInfo.SetErrorInfo(iRetCode, 0, string.Format("[Vhd:ResotreVirtual.catch] Restore vm failed,unknow reason,code:{0},msg:{1}", iRetCode, ex.Message));

                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
            }

            // Rollback needs both the flow and a planned session. A failed or missing rollback
            // result only appends text, and the primary error code is kept.
            if (iRetCode != 0 && flow != null && session != null)
            {
                var rollback = flow.Rollback(session, failureStage);
                if (rollback == null || !rollback.Success)
                {
                    AppendCleanupDiagnostic(iRetCode,
                        "original restore rollback failed: " + (rollback == null ? "no result" : rollback.ErrorMessage));
                }

                // The partial-data warning is appended whenever the transfer was started, even if
                // rollback reported success.
                if (session.DataWriteStarted)
                {
                    AppendCleanupDiagnostic(iRetCode,
                        "Disk data write had started; restored disk data may be partial. Verify the VM and perform manual cleanup if required.");
                }
            }

            // A hardware version upgrade is not undone by rollback, so a failed restore that
            // upgraded the VM gets a diagnostic naming the old and current versions.
            if (iRetCode != 0 && session != null && session.HardwareVersionUpgraded)
            {
                AppendHwUpgradeDiagnostic(vm, iRetCode, previousHardwareVersion, effectiveHardwareVersion);
            }

            if (iRetCode == 0) m_iProgress = 100;
            var unmountCode = 0;
            var unmountPerformed = false;
            var unmountClock = Stopwatch.StartNew();

            try
            {
                // The reported result uses iRetCode for success or fail, while the code and text
                // come from m_ErrorInfo with all appended diagnostics.
                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), m_iProgress);

                    m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), emTaskStat.Stopped);

                    var resultStatus = iRetCode != 0 ? emTaskResult.Fail : emTaskResult.Success;
                    m_callBack.SetTaskItemResult(m_iTaskId, vm.GetUUid(), resultStatus, m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo());
                }

                //卸载亦通时间较长，放在恢复进度之后做
                //卸载映射
                if (!string.IsNullOrEmpty(strUriPath))
                {
                    // An unmount error is only logged as a warning and never changes the returned
                    // code.
                    unmountPerformed = true;
                    VMCommon.VHDHelper.Unmount(strUriPath, ref unmountCode);
                }

                //清理临时期间文件(DDb\Mount,vd.vhd,mnt)
                if (!string.IsNullOrEmpty(strResPath) && Directory.Exists(strResPath))
                {
                    ClearTemp(strResPath);
                }
            }
            finally
            {
                // Runs even if reporting or cleanup throws, so an open remote connection is
                // released; it also runs whenever _mgr is set.
                if (strSnapFlag != "" || _mgr != null)
                    InlineDisconnectRemotePath();
            }
            unmountClock.Stop();
            // Status is "skipped" when no mount path was set, otherwise success or warning by
            // unmount code.
            CLog.WriteLine(RestoreStageLog.Completed("restore-operation", "restore-point-unmount", null,
                !unmountPerformed ? "skipped" : unmountCode == 0 ? "success" : "warning", unmountCode,
                unmountClock.ElapsedMilliseconds, null,
                unmountCode == 0 ? null : "restore point unmount returned an error").ToString());

            // The failure record masks credentials, the thumbprint and the backup path, and logs
            // only counts for versions and disks.
            if (iRetCode != 0)
            {
                CFunLog.RecordReturn("RestoreExistVirtualMachine", iRetCode, CFunLog.Args(
                    vm == null ? null : vm.m_strName,
                    CFunLog.Mask,
                    CFunLog.Mask,
                    "VersionCount:" + restorePointCount,
                    "DiskCount:" + restoreSelectedDiskCount,
                    newCpus,
                    newMemorySize,
                    CFunLog.Mask,
                    CFunLog.Mask,
                    isFreeESXi));
            }
            return iRetCode;
        }

        /// <summary>
        /// Returns true on a successful stage and logs it unless logSuccess is false. Otherwise it
        /// sets error from the result, using 4218 when the result is null, stores the message in
        /// m_ErrorInfo and records the failure step.
        /// </summary>
        private bool AcceptExistVmRestoreStage(
            string step,
            VmRestoreOperationResult result,
            ref int error,
            bool logSuccess = true)
        {
            if (result != null && result.Success)
            {
                if (logSuccess)
                {
                    CLog.WriteLine(RestoreStageLog.Format(
                        "restore-operation", "success", 0, step, null, null));
                }
                return true;
            }
            error = result == null ? 4218 : result.ErrorCode;
            var message = result == null
                ? "original restore stage returned no result"
                : result.ErrorMessage;
            m_ErrorInfo.SetErrorInfo(error, 0, message);
            CFunLog.SetFailureStep(RestoreStageLog.Create(
                "restore-operation", "failed", error, step, null, message));
            return false;
        }

        /// <summary>
        /// Keeps the primary error code and the current error type, and appends the sanitized text
        /// after "; " to the existing message.
        /// </summary>
        private void AppendCleanupDiagnostic(int primaryError, string diagnostic)
        {
            m_ErrorInfo.SetErrorInfo(primaryError, m_ErrorInfo.GetErrorType(),
                m_ErrorInfo.GetErrorInfo() + "; " + EsxiBackupControlSanitizer.Sanitize(diagnostic));
        }

        /// <summary>
        /// Re-reads the VM's current version when it can and falls back to the effective version. A
        /// failed read is logged as a warning and never rethrown, so the diagnostic is still
        /// appended.
        /// </summary>
        private void AppendHwUpgradeDiagnostic(
            CVirtualMachine vm,
            int originalError,
            string previousHardwareVersion,
            string effectiveHardwareVersion)
        {
            var currentHardwareVersion = effectiveHardwareVersion;
            try
            {
                var currentConfig = ExistVmRestoreInventoryReader.ReadCurrentConfig(vm);
                if (currentConfig != null && !string.IsNullOrWhiteSpace(currentConfig.version))
                {
                    currentHardwareVersion = currentConfig.version;
                }
            }
            catch (Exception ex)
            {
                CLog.WriteLine(RestoreStageLog.Format(
                    "vm-create-or-register", "warning", originalError, "hardware-version-decision", null,
                    EsxiBackupControlSanitizer.Sanitize(ex.GetType().Name + ": " + ex.Message)));
            }

            // The appended text names both versions, so the failure message shows that the VM
            // stays at the upgraded hardware level.
            var diagnostic = "nonReversibleChange=virtual-hardware-upgrade, previousHardwareVersion=" +
                previousHardwareVersion + ", currentHardwareVersion=" + currentHardwareVersion;
            m_ErrorInfo.SetErrorInfo(originalError, m_ErrorInfo.GetErrorType(),
                m_ErrorInfo.GetErrorInfo() + "; " + diagnostic);
            CLog.WriteLine(RestoreStageLog.Format(
                "vm-create-or-register", "warning", originalError, "hardware-version-decision", null, diagnostic));
        }

        /// <summary>
        /// Formats the first diagnostic as "code: message", or gives a fixed reconciliation message
        /// when the list is null or empty.
        /// </summary>
        private static string FirstDiagnostic(System.Collections.Generic.IList<VmRestoreHardwarePlanDiagnostic> diagnostics)
        {
            return diagnostics != null && diagnostics.Count > 0
                ? diagnostics[0].Code + ": " + diagnostics[0].Message
                : "virtual machine device reconciliation failed";
        }
    }
}
