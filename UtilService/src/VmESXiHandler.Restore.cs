/*
 * Runs a restore task over a list of virtual machines on VMware hosts and reports its progress and
 * results to a local task-callback endpoint, alongside static helpers that shape structured backup
 * log fields. RestoreExec connects to each item's vCenter, finds the ESXi host and its thumbprint,
 * and builds the chain of backup-version folder paths. It then either overwrites an existing
 * machine or creates a new one on a worker thread, while the calling thread polls progress and
 * cancellation every two seconds. Connections are recorded in a table so that any still open are
 * closed at the end. The helpers turn machine-identity and failure snapshots into log fields,
 * derive a failure identity, and log exception stacks line by line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data;
using System.Net;
using VMM65;
using RPC.VM;
using RPC.FS;
using RPC.CMN;
using RPC.AGENT;
using CSharpRPC;
using VMHelper.Config;
using VMHelper.Lib;
using VMHelper.Logging;
using VMHelper.Identity;
using VMHelper.Backup;
using VMHelper.NativeVm;
using System.Threading;
using VMM65.Commons;
using VimApi;
using VMHelper.SnapshotCatalog;
using NetConnClr;

namespace UtilService
{
    /// <summary>
    /// 扩展vmware接口
    /// </summary>
    public partial class VmESXiHandler : RpcVMWareOperator.Iface, RpcVMWareOperator.ISync
    {
        /// <summary>
        /// Drops null entries so callers can pass optional fields inline. A null params array
        /// yields an empty sequence instead of throwing.
        /// </summary>
        private static IEnumerable<V3LogField> BackupV3StageFields(params V3LogField[] fields)
        {
            return (fields ?? new V3LogField[0]).Where(field => field != null);
        }

        /// <summary>
        /// Writes an exception's ToString text as a series of failed backup-completion log entries,
        /// one per text line. Each entry is tagged as an exception-stack diagnostic with its
        /// zero-based line index. A null exception logs nothing.
        /// </summary>
        private static void WriteBackupExceptionStack(Exception exception, string step, string operation, int errorCode)
        {
            if (exception == null) return;
            using (StringReader reader = new StringReader(exception.ToString()))
            {
                // Output is capped at 64 lines so a deep or nested stack cannot flood the log. Any
                // lines after the 64th are dropped without notice.
                for (int lineIndex = 0; lineIndex < 64; lineIndex++)
                {
                    string line = reader.ReadLine();
                    // ReadLine returns null at the end of the text, which ends the loop early for
                    // short stacks.
                    if (line == null)
                    {
                        break;
                    }
                    CLog.WriteLine(V3StructuredLog.Backup.Completed(step, "failed", errorCode, (string)null, operation, (long?)null,
                        BackupV3StageFields(V3LogField.Value("diagnostic", "exception-stack"), V3LogField.Value("stackLine", lineIndex)),
                        line).ToString());
                }
            }
        }

        /// <summary>
        /// Lazily yields log fields for a machine identity snapshot, so nothing is evaluated until
        /// the sequence is enumerated. A non-null snapshot always gives its version and lowercased
        /// status. Each identifier is added only when it has non-whitespace content.
        /// </summary>
        private static IEnumerable<V3LogField> MachineIdentityFields(ClientMachineIdentitySnapshot identity)
        {
            if (identity == null) yield break;
            yield return V3LogField.Value("machineIdentityVersion", identity.Version);
            yield return V3LogField.Value("machineIdentityStatus", identity.Status.ToString().ToLowerInvariant());
            if (!string.IsNullOrWhiteSpace(identity.ClientMachineId)) yield return V3LogField.Value("clientMachineId", identity.ClientMachineId);
            if (!string.IsNullOrWhiteSpace(identity.OsInstallationId)) yield return V3LogField.Value("osInstallationId", identity.OsInstallationId);
            if (!string.IsNullOrWhiteSpace(identity.HardwareSystemId)) yield return V3LogField.Value("hardwareSystemId", identity.HardwareSystemId);
            // Missing field names are joined with semicolons, so the names "a" and "b" become
            // "a;b". A null or empty list adds no field.
            if (identity.MissingFields != null && identity.MissingFields.Count > 0)
            {
                yield return V3LogField.Value("missingFields", string.Join(";", identity.MissingFields));
            }
            // The diagnostic is left out only when it equals "none" exactly, compared
            // case-sensitively. Any other value, including "None", is logged.
            if (!string.Equals(identity.Diagnostic, "none", StringComparison.Ordinal)) yield return V3LogField.Value("machineIdentityDiagnostic", identity.Diagnostic);
        }

        /// <summary>
        /// Builds a failure identity from the failing step of a failure chain. It returns null when
        /// there is no chain or no failing step to describe.
        /// </summary>
        private static BackupV3FailureIdentityResult IdentifyBackupFailure(FailureChainSnapshot primaryFailure, int productErrorCode, bool cancelled)
        {
            if (primaryFailure == null || primaryFailure.FailureStep == null)
            {
                return null;
            }
            V3StructuredLogEntry step = primaryFailure.FailureStep;
            // The step's stage fills both the failure stage and the fault domain, and the step's
            // result text becomes the fault type. The native code is written as eight upper-case
            // hex digits, so a code of 255 becomes "000000FF".
            return BackupV3FailureIdentityHasher.Create(new BackupV3FailureFacts
            {
                FailureStage = step.Stage,
                FailureStep = step.Step,
                Operation = step.Operation,
                ProductErrorCode = productErrorCode,
                FaultDomain = step.Stage,
                NativeErrorCode = step.Code.ToString("X8"),
                FaultType = step.Result,
                Cancelled = cancelled
            });
        }

        /// <summary>
        /// Turns a failure identity into log fields. The status is always given. The signature
        /// follows only when the status is exactly "complete"; otherwise the semicolon-joined
        /// missing field names follow, if there are any. A null identity yields nothing.
        /// </summary>
        private static IEnumerable<V3LogField> FailureIdentityFields(BackupV3FailureIdentityResult identity)
        {
            if (identity == null) yield break;
            yield return V3LogField.Value("failureIdentityStatus", identity.Status);
            if (string.Equals(identity.Status, "complete", StringComparison.Ordinal))
            {
                yield return V3LogField.Value("failureSignature", identity.Signature);
            }
            else if (identity.MissingFields != null && identity.MissingFields.Count > 0)
            {
                yield return V3LogField.Value("failureIdentityMissingFields", string.Join(";", identity.MissingFields));
            }
        }

        #region Backup/restore/hotclone 易断电构建协议
        /// <summary>
        /// Runs a restore task and always returns 0; success, failure or cancellation is reported
        /// only through the task callback. Items are restored one after another. A failed
        /// connection, host lookup or thumbprint fetch stops the whole loop, while other per-item
        /// failures skip to the next item.
        /// </summary>
        public int RestoreExec(int iTaskID, VMRestoreExecParam execParam)
        {
            // The start time arrives in network byte order and is swapped to host order before it
            // is used to set up the task log.
            CLog.Init(IPAddress.NetworkToHostOrder(execParam.IStartTime), iTaskID, "Restore");
            int iTId = Environment.CurrentManagedThreadId;
            // Maps the current managed thread id to a method tag for the log, replacing any tag
            // left by an earlier task on the same thread. CLog.ClearUp at the end releases it.
            CLog.dicMethods.Remove(iTId);
            string m = "restore" + iTId;
            if (CLog.dicMethods.ContainsKey(iTId)) CLog.dicMethods.Remove(iTId);
            CLog.dicMethods.Add(iTId, m);

            CLog.WriteLine(Environment.NewLine);
            CLog.WriteLine("<----------------------------------------------------->");
            CLog.WriteLine("begin restore:");
            // Progress and results are sent to a task-callback listener on the local machine at
            // port 9078.
            TaskCallBack callback = new TaskCallBack("127.0.0.1", 9078);
            CvCenter vcenter = null;
            // Records each vCenter connection opened for this task so the final cleanup can
            // disconnect any that are still open.
            Hashtable hashConection = new Hashtable();
            int iVmError = 0;
            int iProgress = 0;
            int iSucessCount = 0;
            string strErrorInfo = "";
            string strThumbprint = "";
            // A single-pass loop, so any break jumps straight to the shared result reporting and
            // cleanup below.
            do
            {
                SetTaskStatus(iTaskID, true);
                callback.SetTaskStat(iTaskID, emTaskStat.TS_RUNNING);
                callback.SetTaskTotalSize(iTaskID, 100);
                // An empty VM list fails the task with code 2 before any connection is made.
                if (execParam.ListVMs.Count == 0)
                {
                    iVmError = 2;
                    strErrorInfo = "paramete is invalid:ListVMs count:0";
                    CLog.WriteLine(strErrorInfo);
                    break;
                }
                // Each item gets an equal integer share of the 100-unit total. With 3 items the
                // weight is 33, so the per-item steps reach 99, and the final call below sets the
                // total to 100.
                int iWeight = 100 / execParam.ListVMs.Count;
                foreach (VMRestoreMachineExecItem item in execParam.ListVMs)
                {
                    vcenter = null;
                    CvExsi exsi = null;
                    //已经取消任务
                    if (IsCancel(iTaskID))
                    {
                        // Cancelling stops the loop before the next item starts. Items that have
                        // already finished keep the results they reported.
                        break;
                    }
                    vcenter = new CvCenter();
                    // connect returns 0 on success, and any other value becomes the error code.
                    iVmError = vcenter.connect(item.StrTargetVCenterIP, item.StrTargetVCenterUserName, item.StrTargetVCenterPassword, item.ITargetVCenterPort);
                    if (iVmError != 0)
                    {
                        // A connection failure marks this item as complete and failed, with the
                        // vCenter's error text, and then ends the loop, so later items are not
                        // attempted.
                        iProgress += iWeight;
                        callback.SetTaskCompletedSize(iTaskID, iProgress);
                        callback.SetTaskItemCompletedSize(iTaskID, item.StrSrcUuid, 100);
                        callback.SetTaskItemStat(iTaskID, item.StrSrcUuid, emTaskStat.TS_COMPLETE);
                        callback.SetTaskItemResult(iTaskID, item.StrSrcUuid, emTaskResult.R_FAILED, iVmError, vcenter.GetErrorInfo().GetErrorInfo());
                        break;
                    }
                    // A connection is added here only after a successful connect.
                    hashConection[vcenter] = vcenter;
                    // Here a return value of 0 means failure, unlike connect. The error code and
                    // text are then read from the vCenter's error info.
                    int iRet = vcenter.ListEsxiHost(item.StrTargetVHostIP, false, true);
                    if (iRet == 0)
                    {
                        iVmError = vcenter.GetErrorInfo().GetErrorCode();
                        strErrorInfo = vcenter.GetErrorInfo().GetErrorInfo();
                        iProgress += iWeight;
                        callback.SetTaskCompletedSize(iTaskID, iProgress);
                        callback.SetTaskItemCompletedSize(iTaskID, item.StrSrcUuid, 100);
                        callback.SetTaskItemStat(iTaskID, item.StrSrcUuid, emTaskStat.TS_COMPLETE);
                        callback.SetTaskItemResult(iTaskID, item.StrSrcUuid, emTaskResult.R_FAILED, iVmError, strErrorInfo);
                        break;
                    }

                    exsi = vcenter.GetExsi(item.StrTargetVHostIP);
                    if (exsi == null)
                    {
                        // A missing host ends the loop with code 4208, and no item result is
                        // reported.
                        iVmError = 4208;
                        break;
                    }
                    // The host's thumbprint is fetched once per item and passed to the restore
                    // operation. If the fetch fails, the item fails and the loop ends.
                    iVmError = GetThumbprint(vcenter, exsi, ref strThumbprint);
                    if (iVmError != 0)
                    {
                        iProgress += iWeight;
                        callback.SetTaskItemCompletedSize(iTaskID, item.StrSrcUuid, 100);
                        callback.SetTaskItemStat(iTaskID, item.StrSrcUuid, emTaskStat.TS_COMPLETE);
                        callback.SetTaskItemResult(iTaskID, item.StrSrcUuid, emTaskResult.R_FAILED, iVmError, "");
                        callback.SetTaskCompletedSize(iTaskID, iProgress);
                        break;
                    }
                    // The operator works over this vCenter's connection and is tagged with the
                    // current thread id.
                    COperater op = new COperater(vcenter.GetConnect());
                    op.SetTID(iTId);
                    if (string.IsNullOrEmpty(item.BackupStorage.StrUriPath))
                    {
                        // An empty backup storage URI fails only this item, with code 4221, and
                        // processing moves on to the next item.
                        iVmError = 4221;
                        iProgress += iWeight;
                        callback.SetTaskItemCompletedSize(iTaskID, item.StrSrcUuid, 100);
                        callback.SetTaskItemStat(iTaskID, item.StrSrcUuid, emTaskStat.TS_COMPLETE);
                        callback.SetTaskItemResult(iTaskID, item.StrSrcUuid, emTaskResult.R_FAILED, 4221, "");
                        callback.SetTaskCompletedSize(iTaskID, iProgress);
                        op.DisConnectRemotePath(item.BackupStorage.StrUriPath);
                        continue;
                    }
                    // Backup versions sit under the storage URI, then the backup folder, then one
                    // folder per backup point named by its backup time, a space, and its mode.
                    string strDesPath = item.BackupStorage.StrUriPath;
                    strDesPath += (Path.DirectorySeparatorChar + item.StrBackupFolder);
                    List<string> lstVerPaths = new List<string>();
                    List<RESTORE_DISK> lstDisk = new List<RESTORE_DISK>();
                    string strModel = "FULL";
                    // The earlier restore points are collected first, in list order. Mode 3 maps
                    // to INCR, 2 to DIFF, and any other value to FULL. For storage URI "S", folder
                    // "F", time "T" and mode 3, the path is "S/F/T INCR", written with the
                    // platform's separator.
                    if (item.PointList != null)
                    {
                        for (int icount = 0; icount < item.PointList.Count; icount++)
                        {
                            strModel = "FULL";
                            if (item.PointList[icount].IBackupMode == 3)
                            {
                                strModel = "INCR";
                            }
                            else if (item.PointList[icount].IBackupMode == 2)
                            {
                                strModel = "DIFF";
                            }
                            CLog.WriteLine("Backnode Time: " + item.PointList[icount].StrBackupTime + "; IBackupMode: " + item.PointList[icount].IBackupMode);
                            string strVerTemp = strDesPath + Path.DirectorySeparatorChar + item.PointList[icount].StrBackupTime + " " + strModel;
                            lstVerPaths.Add(strVerTemp);
                        }
                    }
                    // The item's own backup time and mode name the version being restored. That
                    // path is appended last, so the chain ends with it, and it is also passed to
                    // the restore as the target version.
                    strModel = "FULL";
                    if (item.IBackupMode == 3)
                    {
                        strModel = "INCR";
                    }
                    else if (item.IBackupMode == 2)
                    {
                        strModel = "DIFF";
                    }
                    CLog.WriteLine("Backnode Time: " + item.StrBackuptime + "; IBackupMode: " + item.IBackupMode);
                    string strDesPath1 = strDesPath + Path.DirectorySeparatorChar + item.StrBackuptime + " " + strModel;
                    lstVerPaths.Add(strDesPath1);
                    //是否已有虚拟机,主机路径存在才做。
                    if (!item.BIsNew)
                    {
                        // Looks up the existing machine on this host by its real UUID and name.
                        // Finding it leads to an overwrite; not finding it may lead to creating a
                        // new machine.
                        CVirtualMachine vm = exsi.GetSpecificVirtualMachine(item.StrSrcRealUuid, item.StrSrcName);
                        if (vm != null)
                        {
                            // The machine is given the source UUID. The exception handler below
                            // reports the item under vm.m_strUuid.
                            vm.SetUUid(item.StrSrcUuid);
                            // Disks for an overwrite carry their name and allocated and real
                            // sizes, besides the datastore path, channel and UUID.
                            if (item.VecTargetDisks != null)
                            {
                                for (int icount = 0; icount < item.VecTargetDisks.Count; icount++)
                                {
                                    RESTORE_DISK rdisk = new RESTORE_DISK();
                                    rdisk.strDataStoreUri = item.VecTargetDisks[icount].StrStoragePath;
                                    rdisk.iChannel = item.VecTargetDisks[icount].IChannel;
                                    rdisk.strName = item.VecTargetDisks[icount].StrName;
                                    rdisk.strUUid = item.VecTargetDisks[icount].StrUuid;
                                    rdisk.LlSizeAlloc = item.VecTargetDisks[icount].LlSizeAlloc;
                                    rdisk.LlSizeReal = item.VecTargetDisks[icount].LlSizeReal;
                                    lstDisk.Add(rdisk);
                                }
                            }
                            // The operator reports per-item progress through the callback using
                            // this item's weight.
                            op.SetCallBack(callback, iTaskID);
                            op.SetWeight(iWeight);
                            // The restore runs on its own thread so this thread can poll progress
                            // and cancellation. The captured iVmError, iSucessCount and
                            // strErrorInfo are written by that thread and read here only after it
                            // has been joined.
                            Thread run = new Thread(new ParameterizedThreadStart(obj =>
                            {
                                try
                                {
                                    //此步执行虚拟机替换
                                    iVmError = op.RestoreExistVirtualMachine(vm, strThumbprint, strDesPath1,
                                        lstVerPaths, lstDisk, 0,
                                        0L, item.BackupStorage.StrUserName,
                                        item.BackupStorage.StrPassword, exsi.m_bFree);
                                    // A return value of zero counts as success. Otherwise the
                                    // operator's error text is kept for the final task result.
                                    if (iVmError == 0)
                                    {
                                        iSucessCount++;
                                    }
                                    else
                                    {
                                        strErrorInfo = op.GetErrorInfo().GetErrorInfo();
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Any exception is reported as a failed item with code 4220,
                                    // and progress advances by the item's weight. The code after
                                    // the join then advances it again.
                                    iVmError = 4220;
                                    VMM65.CLog.WriteLine("res failed:" + e.Message);
                                    iProgress += iWeight;
                                    callback.SetTaskCompletedSize(iTaskID, iProgress);
                                    callback.SetTaskItemCompletedSize(iTaskID, vm.m_strUuid, 100);
                                    callback.SetTaskItemStat(iTaskID, vm.m_strUuid, emTaskStat.TS_COMPLETE);
                                    callback.SetTaskItemResult(iTaskID, vm.m_strUuid, emTaskResult.R_FAILED, iVmError, "");
                                }
                            }));
                            run.Start();
                            // Polls every two seconds. While the worker runs, the reported total
                            // is the progress of finished items plus the operator's current
                            // percentage.
                            while (!run.Join(2000))
                            {
                                int percent = op.GetProgress();
                                if (percent > 0)
                                {
                                    callback.SetTaskCompletedSize(iTaskID, iProgress + percent);
                                }
                                // On cancellation the operator is given status 5 and polling
                                // stops. The join below still waits for the worker to finish.
                                if (IsCancel(iTaskID))
                                {
                                    op.SetStatus(5);
                                    break;
                                }
                            }
                            run.Join();
                            // Once the worker has ended, the item's full weight is added, whatever
                            // the outcome. The vCenter connection stays in the table for the final
                            // cleanup.
                            iProgress += iWeight;
                            callback.SetTaskCompletedSize(iTaskID, iProgress);
                            op.DisConnectRemotePath(item.BackupStorage.StrUriPath);
                            // This continue moves on to the next item after the existing-machine
                            // restore.
                            continue;
                        }
                        else
                        {
                            // The machine was not found. Unless the host reported error 4267, the
                            // item falls through to creating a new machine named after the source.
                            // With 4267 the item fails with code 4268.
                            if (exsi.GetErrorInfo().GetErrorCode() != 4267)
                            {
                                item.StrTargetName = item.StrSrcName;
                            }
                            else
                            {
                                iVmError = 4268;
                                iProgress += iWeight;
                                callback.SetTaskItemCompletedSize(iTaskID, item.StrSrcUuid, 100);
                                callback.SetTaskItemStat(iTaskID, item.StrSrcUuid, emTaskStat.TS_COMPLETE);
                                callback.SetTaskItemResult(iTaskID, item.StrSrcUuid, emTaskResult.R_FAILED, iVmError, "");
                                callback.SetTaskCompletedSize(iTaskID, iProgress);
                                continue;
                            }
                        }
                    }
                    // Disks for a new machine carry only the datastore path, channel and UUID.
                    for (int icount = 0; icount < item.VecTargetDisks.Count; icount++)
                    {
                        RESTORE_DISK rdisk = new RESTORE_DISK();
                        rdisk.strDataStoreUri = item.VecTargetDisks[icount].StrStoragePath;
                        rdisk.iChannel = item.VecTargetDisks[icount].IChannel;
                        rdisk.strUUid = item.VecTargetDisks[icount].StrUuid;
                        lstDisk.Add(rdisk);
                    }
                    //否则新建虚机
                    if (item.ITargetCpuCore > 0 && item.ITargetCpuCore > exsi.m_cpus)
                    {
                        // A requested core count above the host's CPU count fails the item with
                        // code 4265. A count of zero or less skips this check.
                        iVmError = 4265;
                        iProgress += iWeight;
                        callback.SetTaskItemCompletedSize(iTaskID, item.StrSrcUuid, 100);
                        callback.SetTaskItemStat(iTaskID, item.StrSrcUuid, emTaskStat.TS_COMPLETE);
                        callback.SetTaskItemResult(iTaskID, item.StrSrcUuid, emTaskResult.R_FAILED, iVmError, "");
                        callback.SetTaskCompletedSize(iTaskID, iProgress);
                    }
                    else if (item.ITargetMemorySize > 0 && item.ITargetMemorySize > exsi.m_memories)
                    {
                        // A requested memory size above the host's memory fails the item with code
                        // 4266. A size of zero or less skips this check.
                        iVmError = 4266;
                        iProgress += iWeight;
                        callback.SetTaskItemCompletedSize(iTaskID, item.StrSrcUuid, 100);
                        callback.SetTaskItemStat(iTaskID, item.StrSrcUuid, emTaskStat.TS_COMPLETE);
                        callback.SetTaskItemResult(iTaskID, item.StrSrcUuid, emTaskResult.R_FAILED, iVmError, "");
                        callback.SetTaskCompletedSize(iTaskID, iProgress);
                    }
                    else
                    {
                        op.SetCallBack(callback, iTaskID);
                        op.SetWeight(iWeight);
                        // Uses the same worker-thread and two-second polling pattern as the
                        // overwrite path, with the same shared captured variables.
                        Thread run = new Thread(new ParameterizedThreadStart(obj =>
                        {
                            try
                            {
                                //指定待还原的虚机UUID,还原到新虚机
                                iVmError = op.RestoreNewVirtualMachine(exsi, strThumbprint, item.StrSrcUuid, item.StrTargetName,
                                    item.StrTargetStorage, strDesPath1, lstVerPaths, lstDisk, item.ITargetCpuCore,
                                    item.ITargetMemorySize, item.BackupStorage.StrUserName, item.BackupStorage.StrPassword);
                            }
                            catch (Exception)
                            {
                                // The handler sets code 4220. Because the check after the catch
                                // then sees a non-zero code, strErrorInfo takes the operator's
                                // error text.
                                iVmError = 4220;
                                iProgress += iWeight;
                                callback.SetTaskCompletedSize(iTaskID, iProgress);
                                callback.SetTaskItemCompletedSize(iTaskID, item.StrSrcUuid, 100);
                                callback.SetTaskItemStat(iTaskID, item.StrSrcUuid, emTaskStat.TS_COMPLETE);
                                callback.SetTaskItemResult(iTaskID, item.StrSrcUuid, emTaskResult.R_FAILED, iVmError, "");
                            }
                            if (iVmError == 0)
                            {
                                iSucessCount++;
                            }
                            else
                            {
                                strErrorInfo = op.GetErrorInfo().GetErrorInfo();
                            }
                        }));
                        run.Start();
                        while (!run.Join(2000))
                        {
                            int percent = op.GetProgress();
                            if (percent > 0)
                            {
                                callback.SetTaskCompletedSize(iTaskID, iProgress + percent);
                            }
                            if (IsCancel(iTaskID))
                            {
                                op.SetStatus(5);
                                break;
                            }
                        }
                        run.Join();
                        iProgress += iWeight;
                        callback.SetTaskCompletedSize(iTaskID, iProgress);
                        op.DisConnectRemotePath(item.BackupStorage.StrUriPath);
                        // After a new-machine restore, the vCenter is disconnected and removed
                        // from the table so that the final cleanup does not disconnect it a second
                        // time.
                        if (vcenter != null)
                        {
                            vcenter.disconnect();
                            hashConection.Remove(vcenter);
                        }
                    }
                }
            } while (false);
            // Sets the total to 100 whatever the rounding of the weights or an early exit left it
            // at.
            callback.SetTaskCompletedSize(iTaskID, 100);
            // The task counts as a success if at least one item succeeded, even when others
            // failed. A cancelled task status overrides either result.
            Int32 emResult = iSucessCount > 0 ? (Int32)emTaskResult.R_SUCCESS : (Int32)emTaskResult.R_FAILED;
            emResult = (emTaskStat.TS_CANCELED == m_hashTaskStatus[iTaskID]) ? (Int32)emTaskResult.R_CANCELED : emResult;
            // An error code is passed only for a failed result. It comes from whichever step last
            // set iVmError.
            callback.SetTaskResult(iTaskID, (emTaskResult)(emResult), emResult == ((Int32)emTaskResult.R_FAILED) ? iVmError : 0, strErrorInfo);
            // Clears this task's running status, which was set at the start of the loop.
            SetTaskStatus(iTaskID, false);
            VMM65.CLog.WriteLine("Task <" + iTaskID + "> Finished Result:" + emResult);

            if (hashConection != null)
            {
                if (hashConection.Keys.Count > 0)
                {
                    // Disconnects each connection still in the table. This covers overwrite
                    // restores and items that ended the loop after connecting.
                    foreach (Object keyobj in hashConection.Keys)
                    {
                        CvCenter tempottentcenter = (CvCenter)hashConection[keyobj];
                        tempottentcenter.disconnect();
                    }
                }
            }
            ClearMemory();
            CLog.ClearUp(iTId);
            return 0;
        }
        #endregion
    }
}
