/*
 * Migrates virtual machines onto a destination ESXi host, either by restoring them from backup
 * points or by moving a VM directly between two hosts, and converts connected vCenter and ESXi
 * objects into RPC description objects. Both migration methods follow one path. They tag the
 * thread's log, register the task, and check the item list. Then they connect source and
 * destination through InitVCenterAndEsxi into a shared Hashtable, read thumbprints, pick an unused
 * target name, and hand the real work to an operator on a worker thread that the calling thread
 * polls for cancellation. Task state lives in m_hashTaskStatus, which SetTaskStatus, SetTaskStat
 * and IsCancel share; progress and results go out through a TaskActionCallBack. The cached
 * connections are disconnected at the end of each run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using VMM65;
using RPC.VM;
using RPC.CMN;
using RPC.TASK;
using CSharpRPC;
using VMCommon;

namespace UtilService
{
    public partial class VmESXiHandler : RpcVMWareOperator.Iface, RpcVMWareOperator.ISync
    {
        /// <summary>
        /// Static, so every handler instance shares one lock; SetTaskStat takes it before writing a
        /// task's status.
        /// </summary>
        private static object lockTask = new object();

        /// <summary>
        /// Restores each requested VM on its destination host from a backup chain, then migrates
        /// the source VM's snapshot state onto it. The kind of operator depends on whether the
        /// selected backup point's folder is visible on this machine's file system. Validation
        /// failures jump to END so the result header, the finish callback and the connection
        /// cleanup still run. The returned header carries the last vmError and message; StrVMName
        /// is set only when the target name had to be changed.
        /// </summary>
        private VMRelocateReturn MigrateFromBackupPoints(int iTaskID, VMRelocateExecParam execParam)
        {
            //分析可以发现，要么是src，要么是dest
            //要么是一个src 对应一个dest 多个 vm
            //要么是一个 dest对应 多个src uuid ,每个 类型相同
            int n = Environment.CurrentManagedThreadId;
            // Log lines are told apart by managed thread id: this entry is keyed by n, and
            // CLog.ClearUp(n) is called with the same key on both exit paths.
            string sID = "migrateBP" + n;
            CLog.dicMethods.Add(n, sID);
            CLog.WriteLine(Environment.NewLine);
            CLog.WriteLine("<----------------------------------------------------->");
            // Only the first item's storage and name are logged; the count test keeps an empty
            // list from throwing here, since that case is rejected just below.
            if (execParam.ListVMs.Count > 0)
                CLog.WriteLine("begin migrate from backupPoint: Path is:" + execParam.ListVMs[0].StrTargetStorage + "; name is:" + execParam.ListVMs[0].StrTargetName);

            VMRelocateReturn rel = new VMRelocateReturn();
            rel.Header = new RpcHeader();
            // Starts as success and is replaced at END with whatever vmError holds then.
            rel.Header.IError = (int)VmwareError.VM_ERROR_SUCCESS;
            //创建回调
            TaskActionCallBack pubTaskCallBack = new TaskActionCallBack("127.0.0.1", 9078, iTaskID);

            if (pubTaskCallBack == null)
                return rel;

            // Created only after the parameters pass, so the finally block unlocks it only on runs
            // that reached that point.
            CATLockV4 lockPool = null;

            Hashtable hashConnect = new Hashtable();
            // vmError, strErrorInfo, iProgress and iSucessCount are captured by the worker thread
            // lambda below, so the worker writes them and this thread reads them after Join.
            // iSucessCount > 0 is what turns the run into TR_Success.
            int vmError = 0, iProgress = 0, iSucessCount = 0;
            CErrorInfo errorCode = new CErrorInfo();
            string strErrorInfo = "";
            string strSrcThum = "", strDesThum = "";
            try
            {
                // Registers the task before validation; SetTaskStatus(iTaskID, false) after the
                // callback closes it again.
                SetTaskStatus(iTaskID, true);
                #region 检查参数合法性
                // An empty list has to be caught here, because the weight below divides by the
                // count.
                if (execParam.ListVMs.Count == 0)
                {
                    CLog.WriteLine("List Vms count is Zero.");
                    vmError = (int)VmwareError.VMWARE_ERROR_BADPARAM;
                    strErrorInfo = "[MigBP] parameter is invalid: list vms count is zero.";
                    goto END;
                }

                foreach (VMRelocateMachineExecItem item in execParam.ListVMs)
                {
                    // Every item must have positive CPUs, cores and memory. The first bad item
                    // stops the scan, and its error is acted on just after the loop, so no VM is
                    // migrated if any item is invalid.
                    if (item.ITargetCpuCores <= 0 || item.ITargetMemorySize <= 0 || item.ITargetCpus <= 0)
                    {
                        vmError = (int)VmwareError.VMWARE_ERROR_BADPARAM;
                        strErrorInfo = "[MigBP] parameter is invalid:target Cpu or target Cpu cores or Target MemorySize must be larger than zero.";
                        CLog.WriteLine(strErrorInfo);
                        break;
                    }
                }
                #endregion

                if (vmError != 0)   goto END;
                // The lock is handed m_hashTaskStatus by ref; the finally block releases it on
                // every path that created it.
                lockPool = new CATLockV4(iTaskID, ref m_hashTaskStatus);
                pubTaskCallBack.SetTaskActionProgress(emVMTaskAction.TA__None, 0);
                // Integer share of 100 for each VM, handed to the operator through SetWeight. For
                // example, 3 VMs give 33 each and 7 VMs give 14; more than 100 VMs give 0.
                int iWeight = 100 / execParam.ListVMs.Count;

                // Items run one after another. Any failing step breaks out of the loop, leaving
                // later items untouched and keeping that step's vmError and message for END.
                foreach (VMRelocateMachineExecItem item in execParam.ListVMs)
                {
                    CvCenter vcenterSrc = null;
                    CvExsi srcEsxi = null;

                    #region 取消迁移
                    // Cancellation is checked between the costly steps; each check records
                    // USERCANCEL and leaves the loop.
                    if (IsCancel(iTaskID))
                    {
                        vmError = (int)VmwareError.VM_ERROR_USERCANCEL;
                        break;
                    }
                    #endregion

                    #region 初始化src
                    CLog.WriteLine("init src..");
                    // The resulting CvCenter is kept in hashConnect, whose values are all cast
                    // back to CvCenter and disconnected at the end.
                    errorCode = InitVCenterAndEsxi(hashConnect, item.StrSrcVCenterIP,
                          item.StrSrcVCenterUserName,
                          item.StrSrcVCenterPassword,
                          item.ISrcVCenterPort,
                          item.StrSrcVHostIP, out vcenterSrc, out srcEsxi
                          );
                    if (errorCode.GetErrorCode() != (int)VmwareError.VM_ERROR_SUCCESS)
                    {
                        iProgress += iWeight;
                        vmError = errorCode.m_nErrorCode;
                        strErrorInfo = "[MigBP]initSrcHost: " + errorCode.m_strErrorInfo;
                        break;
                    }
                    // The assignment inside the test leaves GetThumbprint's code in vmError. The
                    // source thumbprint is needed later by MigrateInstantVmSnapshot.
                    if ((vmError = GetThumbprint(vcenterSrc, srcEsxi, ref strSrcThum)) != (int)VmwareError.VM_ERROR_SUCCESS)
                    {
                        iProgress += iWeight;
                        strErrorInfo = "[MigBP]srcVcenter: Failed to get strThumpprint";
                        break;
                    }
                    #endregion

                    #region 取消迁移
                    if (IsCancel(iTaskID))
                    {
                        vmError = (int)VmwareError.VM_ERROR_USERCANCEL;
                        break;
                    }
                    pubTaskCallBack.SetTaskActionProgress(20);
                    #endregion

                    #region 检查源虚拟机是否存在
                    CLog.WriteLine("check vm");
                    // Looks the VM up by real uuid and name on the source host. On a miss, the
                    // host's own error is kept only when it is MORE_THAN_ONE_GUEST; any other miss
                    // is reported as VM_NOTEXIST.
                    CVirtualMachine vmSrc = GetVmEntity(item.StrSrcRealUuid, srcEsxi, item.StrSrcName);
                    pubTaskCallBack.SetTaskActionProgress(20);
                    if (vmSrc == null)
                    {
                        CLog.WriteLine("ErrorVmNoVm");
                        vmError = srcEsxi.GetErrorInfo().GetErrorCode();
                        strErrorInfo = "[MigBP] getSrcVM failed:" + srcEsxi.GetErrorInfo().GetErrorInfo();
                        if (vmError != (int)VmwareError.VM_ERROR_MORE_THAN_ONE_GUEST)
                        {
                            vmError = (int)VmwareError.VMWARE_ERROR_VM_NOTEXIST;
                            strErrorInfo = "[MigBP] src vm does not exists.";
                        }
                        iProgress += iWeight;
                        break;
                    }
                    // From here on, vmSrc carries the request's StrSrcUuid instead of the real
                    // uuid used for the lookup; it is passed to MigrateInstantVmSnapshot, and its
                    // disk list to MigrateVmByBackupPoint.
                    vmSrc.m_strUuid = item.StrSrcUuid;

                    // A missing target datastore fails with INVALID_PATH but sets no message, so
                    // strErrorInfo keeps its earlier value.
                    if (string.IsNullOrEmpty(item.StrTargetStorage))
                    {
                        vmError = (int)VmwareError.VM_ERROR_INVALID_PATH_PARA_ERROR;
                        iProgress += iWeight;
                        break;
                    }
                    #endregion

                    #region 初始化dest
                    // The destination is set up through the same helper and cache as the source,
                    // with an extra true flag.
                    CLog.WriteLine("init dest.");
                    CvCenter vCenterDest = null;
                    CvExsi desEsxi = null;
                    //初始化目标 esxi
                    errorCode = InitVCenterAndEsxi(hashConnect, item.StrTargetVCenterIP,
                                               item.StrTargetVCenterUserName,
                                               item.StrTargetVCenterPassword,
                                               item.ITargetVCenterPort,
                                               item.StrTargetVHostIP, out vCenterDest, out desEsxi, true
                                               );
                    if (errorCode.GetErrorCode() != (int)VmwareError.VM_ERROR_SUCCESS)
                    {
                        iProgress += iWeight;
                        vmError = errorCode.m_nErrorCode;
                        strErrorInfo = "[MigBP]InitDstHost " + errorCode.m_strErrorInfo;
                        break;
                    }

                    //对于此环境应当校验vm的名称
                    //获取当前存储内所有的vm, 检查命名规则 是否有vm name名称
                    List<CVirtualMachine> vms = vCenterDest.GetInvalidVirtualMachine();
                    // Picks the first free name from the base name, then "name(1)" to "name(99)".
                    // A candidate is taken when it matches neither a VM on the destination host
                    // nor one in vms. For example, with "web" and "web(1)" on the host: at i=1,
                    // "web" matches and becomes "web(1)"; at i=2, "web(1)" matches and becomes
                    // "web(2)"; at i=3, nothing matches and the loop stops on "web(2)".
                    string strNewName = item.StrTargetName;
                    for (int i = 1; i < 100; i++)
                    {
                        bool bFind = false;
                        for (int j = 0; j < desEsxi.m_lstVMachine.Count; j++)
                        {
                            CVirtualMachine vt = (CVirtualMachine)desEsxi.m_lstVMachine[j];
                            if (vt.m_strName == strNewName)
                            {
                                strNewName = string.Format("{0}({1})", item.StrTargetName, i);
                                bFind = true;
                                break;
                            }
                        }

                        if (vms.Exists(vn => vn.m_strName == strNewName))
                            strNewName = string.Format("{0}({1})", item.StrTargetName, i);
                        else if (!bFind)
                            break;
                    }
                    CLog.WriteLine("new vm name " + strNewName);
                    // A changed name goes back to the caller in rel.StrVMName. It is also written
                    // into the item, which is where the worker thread reads the target name.
                    if (strNewName != item.StrTargetName)
                    {
                        rel.StrVMName = strNewName;
                        item.StrTargetName = strNewName;
                    }
                    // The destination thumbprint is passed to both operator calls in the worker.
                    if ((vmError = GetThumbprint(vCenterDest, desEsxi, ref strDesThum)) != (int)VmwareError.VM_ERROR_SUCCESS)
                    {
                        iProgress += iWeight;
                        strErrorInfo = "[MigBP]dstVcenter: Failed to get strThumpprint";
                        break;
                    }
                    #endregion

                    pubTaskCallBack.SetTaskActionProgress(30);

                    #region 有效性校验
                    //取出备份信息
                    if (string.IsNullOrEmpty(item.BackupPoint.BackupStorage.StrUriPath))
                    {
                        vmError = (int)VmwareError.VM_ERROR_INVALID_PATH_PARA_ERROR;
                        iProgress += iWeight;
                        strErrorInfo = "[MigBP]backupPoint.storate.Uripath not exist.";
                        break;
                    }
                    // The backup root is the storage URI path plus the point's folder, joined with
                    // the platform separator, for example "<uri>/<folder>".
                    string strBackPath = item.BackupPoint.BackupStorage.StrUriPath;
                    strBackPath = strBackPath + Path.DirectorySeparatorChar + item.BackupPoint.StrBackupFolder;

                    // Both lists go to the operator: lstVerPaths gets one folder per backup point,
                    // and lstDisk is passed as created here.
                    List<string> lstVerPaths = new List<string>();
                    List<RESTORE_DISK>
                            lstDisk = new List<RESTORE_DISK>();
                    string strVer = "FULL";
                    if (item.BackupPoint.PointList != null)
                    {
                        // Each earlier point maps to "<backup root>/<time> <MODE>". Mode 3 gives
                        // INCR, mode 2 gives DIFF, and any other value gives FULL; for example,
                        // time T with mode 3 gives "<backup root>/T INCR".
                        for (int i = 0; i < item.BackupPoint.PointList.Count; i++)
                        {
                            // Reset for each point so that an INCR or DIFF point does not label a
                            // later full point.
                            strVer = "FULL";
                            if (item.BackupPoint.PointList[i].IBackupMode == 3)
                            {
                                strVer = "INCR";
                            }
                            else if (item.BackupPoint.PointList[i].IBackupMode == 2)
                            {
                                strVer = "DIFF";
                            }
                            CLog.WriteLine("Backnode Time: " + item.BackupPoint.PointList[i].StrBackupTime + "; IBackupMode: " + item.BackupPoint.PointList[i].IBackupMode);
                            string strPath = strBackPath + Path.DirectorySeparatorChar + item.BackupPoint.PointList[i].StrBackupTime + " " + strVer;
                            lstVerPaths.Add(strPath);
                        }
                    }
                    // The selected point uses the same mapping. Its folder is appended last, so
                    // lstVerPaths lists PointList in order and ends with the target point.
                    // strDesPath also decides which operator is built below.
                    strVer = "FULL";
                    if (item.BackupPoint.IBackupMode == 3)
                    {
                        strVer = "INCR";
                    }
                    else if (item.BackupPoint.IBackupMode == 2)
                    {
                        strVer = "DIFF";
                    }
                    CLog.WriteLine("last Backnode Time: " + item.BackupPoint.StrBackuptime + "; IBackupMode: " + item.BackupPoint.IBackupMode);
                    string strDesPath = strBackPath + Path.DirectorySeparatorChar + item.BackupPoint.StrBackuptime + " " + strVer;
                    lstVerPaths.Add(strDesPath);
                    CLog.WriteLine("check cfg");
                    // The requested memory may not exceed the destination host's m_memories. The >
                    // 0 part always holds here, because the validation pass rejected non-positive
                    // sizes.
                    if (item.ITargetMemorySize > 0
                         && item.ITargetMemorySize > desEsxi.m_memories)
                    {
                        vmError = (int)VmwareError.VMWARE_ERROR_OVER_HOST_MAX_MEMORY;
                        iProgress += iWeight;
                        strErrorInfo = "[MigBP] Vm memory more than max num.";
                        break;
                    }
                    #endregion

                    InstantOperater operater = null;
                    VhdOperater _vhdOper = null;
                    // If the selected point's folder exists on this machine's file system, an
                    // InstantOperater is built; otherwise a VhdOperater. Both work on the
                    // destination connection and host, and both get the same thread id, callback,
                    // task id and weight.
                    if (Directory.Exists(strDesPath))
                    {
                        operater = new InstantOperater(vCenterDest.GetConnect(), desEsxi);
                        operater.SetTID(n);
                        operater.SetCallBack(pubTaskCallBack, iTaskID);
                        operater.SetWeight(iWeight);
                    }
                    else
                    {
                        _vhdOper = new VhdOperater(vCenterDest.GetConnect(), desEsxi);
                        _vhdOper.SetTID(n);
                        _vhdOper.SetCallBack(pubTaskCallBack, iTaskID);
                        _vhdOper.SetWeight(iWeight);
                    }
                    pubTaskCallBack.SetTaskActionProgress(40);


                    #region 取消迁移
                    if (IsCancel(iTaskID))
                    {
                        vmError = (int)VmwareError.VM_ERROR_USERCANCEL;
                        break;
                    }
                    #endregion

                    // The restore runs on its own thread so that this thread can watch for
                    // cancellation. Locals captured by the lambda are shared with this thread and
                    // read after it ends.
                    Thread t = new Thread(new ParameterizedThreadStart(obj => {
                        try
                        {
                            // Exactly one of operater and _vhdOper is non-null here, so each
                            // branch works with whichever was built above.
                            if (operater != null)
                            {
                                vmError = operater.MigrateVmByBackupPoint(desEsxi, strDesThum,
                                                   item.StrSrcUuid,
                                                   item.StrTargetName,
                                                   item.StrTargetStorage,
                                                   strDesPath,
                                                   lstVerPaths,
                                                   lstDisk, item.ITargetCpuCores * item.ITargetCpus, item.ITargetMemorySize,
                                                   item.BackupPoint.BackupStorage.StrUserName, item.BackupPoint.BackupStorage.StrPassword,
                                                   vmSrc.m_listDisks);
                            }
                            else
                            {
                                vmError = _vhdOper.MigrateVmByBackupPoint(desEsxi, strDesThum,
                                                    item.StrSrcUuid,
                                                    item.StrTargetName,
                                                    item.StrTargetStorage,
                                                    strDesPath,
                                                    lstVerPaths,
                                                    lstDisk, item.ITargetCpuCores * item.ITargetCpus, item.ITargetMemorySize,
                                                    item.BackupPoint.BackupStorage.StrUserName, item.BackupPoint.BackupStorage.StrPassword,
                                                    vmSrc.m_listDisks);
                            }
                            CLog.WriteLine("Migrate backup point result." + vmError);
                            // Snapshot migration runs only after a successful restore. It takes
                            // the source VM and host, the power-on flag and both thumbprints, and
                            // its code replaces vmError.
                            if (vmError == (int)VmwareError.VM_ERROR_SUCCESS)
                            {
                                if (operater != null)
                                    vmError = operater.MigrateInstantVmSnapshot(vmSrc, srcEsxi, null, desEsxi,
                                                                        item.BIsTargetPowerOn, strDesThum, strSrcThum);
                                else
                                    vmError = _vhdOper.MigrateInstantVmSnapshot(vmSrc, srcEsxi, null, desEsxi,
                                                                                item.BIsTargetPowerOn, strDesThum, strSrcThum);
                            }
                            CLog.WriteLine("Migrate snapshot result." + vmError);
                        }
                        catch (Exception e)
                        {
                            // On an exception, the partly created VM is removed through the same
                            // operator, passing the destination's m_bFree flag.
                            vmError = (int)VmwareError.VMWARE_ERROR_EXCEPTION;
                            strErrorInfo = "[MigBP] Mig by BP Ex:" + e.Message;
                            if (operater != null)
                                operater.RemoveMigrateVM(desEsxi.m_bFree);
                            else
                                _vhdOper.RemoveMigrateVM(desEsxi.m_bFree);
                            CLog.WriteLine(string.Format("migrate failed,unknown error, code:{0}", vmError) + e.Message);
                            iProgress += iWeight;
                        }
                        // A success adds to the count; any other code takes its message from the
                        // operator's error info.
                        if (vmError == (int)VmwareError.VM_ERROR_SUCCESS)
                        {
                            ++iSucessCount;
                        }
                        else
                        {
                            strErrorInfo = operater != null ? operater.GetErrorInfo().GetErrorInfo() : _vhdOper.GetErrorInfo().GetErrorInfo();
                        }
                    }));
                    t.Start();
                    // Join(2000) returns false while the worker runs, so cancellation is polled
                    // every two seconds. On cancel, the operator is marked TS_Canceled, and the
                    // plain Join below waits until the worker actually returns.
                    while (!t.Join(2000))
                    {
                        if (IsCancel(iTaskID))
                        {
                            if (operater !=null) operater.SetStatus((int)emTaskStat.TS_Canceled);
                            else _vhdOper.SetStatus((int)emTaskStat.TS_Canceled);
                            vmError = (int)VmwareError.VM_ERROR_USERCANCEL;
                            break;
                        }
                    }
                    t.Join();
                    iProgress += iWeight;
                }
            // Reached after the loop or from a validation goto. The final code and message are
            // copied into the header here.
            END:
                rel.Header.IError = vmError;
                rel.Header.StrDescribe = strErrorInfo;

                #region 调用回调 通知任务完成
                //任务状态
                if (IsCancel(iTaskID))
                {
                    // A task flagged as canceled is reported as canceled instead of finished, even
                    // when some items succeeded.
                    pubTaskCallBack.SetTaskActionCanceled();
                }
                else
                {
                    pubTaskCallBack.SetTaskActionFinished(vmError);
                }
                #endregion

                //任务状态
                //为了防止 lock 和connect 造成 死锁的问题，dispose 屏障
                int iResult = (int)((iSucessCount > 0) ? emTaskResult.TR_Success : emTaskResult.TR_Faild);
                // Task status is cleared after the callback has been sent. iResult goes only to
                // the log in this method.
                SetTaskStatus(iTaskID, false);

                CLog.WriteLine("Task <" + iTaskID + "> Finished Result:" + iResult);
                //清理相关资源
                if (hashConnect != null)
                {
                    // Disconnects every cached CvCenter, source and destination alike; each host
                    // pair was cached once by InitVCenterAndEsxi.
                    if (hashConnect.Keys.Count > 0)
                    {
                        foreach (object keyHost in hashConnect.Keys)
                        {
                            CvCenter v = (CvCenter)hashConnect[keyHost];
                            v.disconnect();
                        }
                    }
                }
                // Ends the run by releasing memory and clearing the log entry added under key n at
                // the start.
                ClearMemory();
                CLog.ClearUp(n);
            }
            catch (Exception ex)
            {
                // Any exception escaping the body ends up here: it is logged, the log entry is
                // cleared, a fixed error code and the exception text go into the header, and the
                // task's entry is removed straight from m_hashTaskStatus.
                CLog.WriteLine("migrate vm error,unkonwn error:" + ex.Message);
                CLog.ClearUp(n);
                rel.Header.IError = 4200;
                rel.Header.StrDescribe = "[MigBP] Ex:" + ex.Message;
                if (m_hashTaskStatus.ContainsKey(iTaskID)) m_hashTaskStatus.Remove(iTaskID);
            }
            finally
            {
                // Runs on every exit, so a lock taken after validation is always released.
                if (lockPool != null)
                {
                    lockPool.Unlock();
                }
            }
            return rel;
        }

        /// <summary>
        /// Migrates a VM directly from a source ESXi host to a destination host through an
        /// InstantOperater that holds both connections. There is no goto: an empty list simply
        /// skips the loop and falls through to the reporting. Unlike the backup path, it ends by
        /// sending SetTaskResult, where a canceled task status turns the result into TR_Canceled.
        /// </summary>
        private VMRelocateReturn MigrateFromInstantVMchine(int iTaskID, VMRelocateExecParam execParam)
        {
            int n = Environment.CurrentManagedThreadId;
            string sID = "migrateIns" + n;
            CLog.dicMethods.Add(n, sID);
            CLog.WriteLine(Environment.NewLine);
            CLog.WriteLine("<----------------------------------------------------->");
            if (execParam.ListVMs.Count > 0)
                CLog.WriteLine("begin migrate: Path is:" + execParam.ListVMs[0].StrTargetStorage + "; name is:" + execParam.ListVMs[0].StrTargetName);
            //分析可以发现，要么是src，要么是dest
            //要么是一个src 对应一个dest 多个 vm
            //要么是一个 dest对应 多个src uuid ,每个 类型相同
            VMRelocateReturn rel = new VMRelocateReturn();
            rel.Header = new RpcHeader();
            rel.Header.IError = (int)VmwareError.VM_ERROR_SUCCESS;
            //创建回调
            TaskActionCallBack pubTaskCallBack = new TaskActionCallBack("127.0.0.1", 9078, iTaskID, emVMTaskAction.TA__None);

            if (pubTaskCallBack == null)
                return rel;
            Hashtable hashConnect = new Hashtable();
            int vmError = 0, iProgress = 0, iSucessCount = 0;
            string strErrorInfo = "", strSrc = "", strDest = "";
            CErrorInfo errorCode = new CErrorInfo();

            // Registers the task before validation, so even an empty request is closed by
            // SetTaskStatus(iTaskID, false) below.
            SetTaskStatus(iTaskID, true);

            #region 检查参数合法性
            // An empty list records BADPARAM, but execution still reaches the finish callback and
            // SetTaskResult, so the failure is reported.
            if (execParam.ListVMs.Count == 0)
            {
                strErrorInfo = "[MigIns] List Vms count is Zero.";
                CLog.WriteLine("List Vms count is Zero.");
                vmError = (int)VmwareError.VMWARE_ERROR_BADPARAM;
            }
            #endregion
            else
            {
                int iWeight = execParam.ListVMs.Count;

                foreach (VMRelocateMachineExecItem item in execParam.ListVMs)
                {
                    CvCenter vcenterSrc = null;
                    CvExsi srcEsxi = null;

                    #region 取消迁移
                    // This early cancel check sets no error code; the cancellation is reported
                    // later through IsCancel and the TS_Canceled status check.
                    if (IsCancel(iTaskID))
                    {
                        break;
                    }
                    #endregion

                    #region 初始化src
                    errorCode = InitVCenterAndEsxi(hashConnect, item.StrSrcVCenterIP,
                                                item.StrSrcVCenterUserName,
                                                item.StrSrcVCenterPassword,
                                                item.ISrcVCenterPort,
                                                item.StrSrcVHostIP, out vcenterSrc, out srcEsxi
                                                );
                    if (errorCode.GetErrorCode() != (int)VmwareError.VM_ERROR_SUCCESS)
                    {
                        iProgress += iWeight;
                        vmError = errorCode.m_nErrorCode;
                        strErrorInfo = "[MigIns]initSrcHost:" + errorCode.m_strErrorInfo;
                        break;
                    }
                    CLog.WriteLine("get thumb");
                    if ((vmError = GetThumbprint(vcenterSrc, srcEsxi, ref strSrc)) != (int)VmwareError.VM_ERROR_SUCCESS)
                    {
                        iProgress += iWeight;
                        strErrorInfo = "[MigIns]srcVcenter: Failed to get strThumpprint";
                        break;
                    }
                    #endregion

                    #region 检查源虚拟机是否存在
                    CLog.WriteLine("check vm");
                    // Same lookup rule as the backup path: MORE_THAN_ONE_GUEST keeps the host's
                    // message, and any other miss becomes VM_NOTEXIST.
                    CVirtualMachine vm = GetVmEntity(item.StrSrcRealUuid, srcEsxi, item.StrSrcName);
                    pubTaskCallBack.SetTaskActionProgress(20);
                    if (vm == null)
                    {
                        CLog.WriteLine("ErrorVmNoVm");
                        vmError = srcEsxi.GetErrorInfo().GetErrorCode();
                        strErrorInfo = "[MigIns] check src vm:" + srcEsxi.GetErrorInfo().GetErrorInfo();
                        if (vmError != (int)VmwareError.VM_ERROR_MORE_THAN_ONE_GUEST)
                        {
                            vmError = (int)VmwareError.VMWARE_ERROR_VM_NOTEXIST;
                            strErrorInfo = "[MigIns] src vm does not exists.";
                        }
                        iProgress += iWeight;
                        break;
                    }
                    vm.m_strUuid = item.StrSrcUuid;

                    if (string.IsNullOrEmpty(item.StrTargetStorage))
                    {
                        vmError = (int)VmwareError.VM_ERROR_INVALID_PATH_PARA_ERROR;
                        iProgress += iWeight;
                        break;
                    }
                    #endregion

                    #region 初始化dest
                    CvCenter vCenterDest = null;
                    CvExsi desEsxi = null;
                    //初始化目标 esxi
                    errorCode = InitVCenterAndEsxi(hashConnect, item.StrTargetVCenterIP,
                                                   item.StrTargetVCenterUserName,
                                                   item.StrTargetVCenterPassword,
                                                   item.ITargetVCenterPort,
                                                   item.StrTargetVHostIP, out vCenterDest, out desEsxi, true
                                                   );
                    if (errorCode.GetErrorCode() != (int)VmwareError.VM_ERROR_SUCCESS)
                    {
                        iProgress += iWeight;
                        vmError = errorCode.m_nErrorCode;
                        strErrorInfo = "[MigIns]initDestHost:" + errorCode.m_strErrorInfo;
                        break;
                    }

                    #region 得到a new vm name
                    // Same numbered-suffix search as the backup path, but it checks only the
                    // destination host's VM list. For example, with "db" already on the host, the
                    // search stops on "db(1)".
                    string strNewName = item.StrTargetName;
                    for (int i = 1; i < 100; i++)
                    {
                        bool bFind = false;
                        for (int j = 0; j < desEsxi.m_lstVMachine.Count; j++)
                        {
                            CVirtualMachine vt = (CVirtualMachine)desEsxi.m_lstVMachine[j];
                            if (vt.m_strName == strNewName)
                            {
                                strNewName = string.Format("{0}({1})", item.StrTargetName, i);
                                bFind = true;
                                break;
                            }
                        }
                        if (!bFind)
                            break;
                    }
                    #region 消除 重命名失败的bug
                    CLog.WriteLine("new vm name " + strNewName);
                    // The chosen name is written back into the item, which the worker passes to
                    // MigrateVMBetweenEsxi, and is returned through rel.StrVMName.
                    if (strNewName != item.StrTargetName)
                    {
                        rel.StrVMName = strNewName;
                        item.StrTargetName = strNewName;
                    }
                    #endregion
                    #endregion

                    if ((vmError = GetThumbprint(vCenterDest, desEsxi, ref strDest)) != (int)VmwareError.VM_ERROR_SUCCESS)
                    {
                        iProgress += iWeight;
                        strErrorInfo = "[MigIns]dstVcenter: Failed to get strThumpprint";
                        break;
                    }
                    #endregion

                    // This operator is given both source and destination connections and hosts,
                    // because the VM moves straight between them.
                    InstantOperater operater = new InstantOperater(vcenterSrc.GetConnect(), srcEsxi, vCenterDest.GetConnect(), desEsxi);

                    operater.SetCallBack(pubTaskCallBack, iTaskID);

                    operater.SetWeight(iWeight);
                    operater.SetTID(n);

                    pubTaskCallBack.SetTaskActionProgress(40);

                    // The worker passes the target credentials, power flags, CPU counts and
                    // memory. Success is then judged by operater.GetOperateResult(), not by
                    // vmError.
                    Thread t = new Thread(new ParameterizedThreadStart(obj => {
                        try
                        {
                            vmError = operater.MigrateVMBetweenEsxi(vm, desEsxi, item.StrTargetStorage,
                                                                item.StrTargetVCenterUserName, item.StrTargetVCenterPassword,
                                                                item.StrTargetName,
                                                                item.BIsSrcPowerOff, item.BIsTargetPowerOn,
                                                                item.ITargetCpus, item.ITargetCpuCores, item.ITargetMemorySize);
                        }
                        catch (Exception e)
                        {
                            // The exception marks the operator as failed before its result is read
                            // just below.
                            vmError = (int)VmwareError.VM_ERROR_UNKNOWN;
                            operater.SetOperateFailed(true);
                            strErrorInfo = "[MigIns] migrate ex by esxi:" + e.Message;
                        }
                        if (operater.GetOperateResult())
                        {
                            ++iSucessCount;
                        }
                        else
                        {
                            strErrorInfo = operater.GetErrorInfo().GetErrorInfo();
                        }
                    }));
                    t.Start();
                    // While waiting, the loop calls operater.GetProgress every two seconds. A
                    // cancel marks the operator TS_Canceled and stops polling, and the plain Join
                    // still waits for the worker to finish.
                    while (!t.Join(2000))
                    {
                        operater.GetProgress();
                        if (IsCancel(iTaskID))
                        {
                            operater.SetStatus((int)emTaskStat.TS_Canceled);
                            break;
                        }
                    }
                    t.Join();
                    iProgress += iWeight;
                    break;
                }
            }
            // Reached for every request, including an empty list, so the callback always hears
            // either canceled or finished.
            if (IsCancel(iTaskID))
            {
                pubTaskCallBack.SetTaskActionCanceled();
            }
            else
            {
                pubTaskCallBack.SetTaskActionFinished(vmError);
            }
            //任务状态
            emTaskResult iResult = (iSucessCount > 0) ? emTaskResult.TR_Success : emTaskResult.TR_Faild;
            // A TS_Canceled status overrides the success count. An error code is sent only with
            // TR_Faild: for example, no successes and no cancel give TR_Faild with vmError, while
            // one success gives TR_Success with 0.
            if (m_hashTaskStatus[iTaskID] == emTaskStat.TS_Canceled) iResult = emTaskResult.TR_Canceled;
            pubTaskCallBack.SetTaskResult(iTaskID, iResult, (iResult == emTaskResult.TR_Faild) ? vmError : 0, strErrorInfo);
            SetTaskStatus(iTaskID, false);

            CLog.WriteLine("Task <" + iTaskID + "> Finished Result:" + iResult);
            //清理相关资源
            if (hashConnect != null)
            {
                if (hashConnect.Keys.Count > 0)
                {
                    foreach (object keyHost in hashConnect.Keys)
                    {
                        CvCenter v = (CvCenter)hashConnect[keyHost];
                        v.disconnect();
                    }
                }
            }
            ClearMemory();
            CLog.ClearUp(n);
            // The header's IError is left as set at the start; only the message is filled in here.
            rel.Header.StrDescribe = strErrorInfo;
            return rel;
        }

        /// <summary>
        /// Public status setter. Under lockTask it overwrites the status only for a task that is
        /// already in m_hashTaskStatus; an unknown id is ignored, and 0 is returned either way. A
        /// TS_Canceled value written here is what the instant path compares when it chooses
        /// TR_Canceled.
        /// </summary>
        public int SetTaskStat(int iTaskID, int iStat)
        {
            lock (lockTask)
            {
                if(m_hashTaskStatus.ContainsKey(iTaskID))
                {
                    m_hashTaskStatus[iTaskID] = (emTaskStat)iStat;
                }
            }
            return 0;
        }

        /// <summary>
        /// Builds a VMCenter from a connected CvCenter. The uuid gets a "_vCenter" or "_ESXi"
        /// suffix depending on m_bvCenter, and the version is filled in only for a vCenter. Every
        /// host is translated through TranslateVmExsi.
        /// </summary>
        private VMCenter TranslateVCenter(CvCenter vCenter)
        {
            VMCenter vM = new VMCenter();
            vM.StrName = vCenter.m_name;
            vM.StrUserName = vCenter.m_strAuthName;
            vM.StrPassword = vCenter.m_strPassword;
            vM.StrIP = vCenter.m_strAddress;

            // check if is vCenter
            vM.IDeviceType = (int)emVMWareDevType.VDT_VMware;
            if (vCenter.m_bvCenter == true)
            {
                vM.StrUuid = vCenter.m_strDevUUid + "_vCenter";
                vM.BIsVCenter = true;
                vM.StrVersion = vCenter.GetVersion();
            }
            else
            {
                vM.StrUuid = vCenter.m_strDevUUid + "_ESXi";
                vM.BIsVCenter = false;
            }
            vM.VecHosts = new List<VMHost>();

            // No upper bound: hosts are read by index until GetExsi returns null.
            for (int i = 0; ; i++)
            {
                CvExsi exsi = vCenter.GetExsi(i);
                if (null == exsi)
                    break;

                VMHost h = TranslateVmExsi(exsi);
                vM.VecHosts.Add(h);
                // Only a standalone host passes its license up; with several hosts, the last one's
                // value would remain.
                if (!vCenter.m_bvCenter)
                {
                    vM.StrLicense = h.StrLicense;
                }
            }

            return vM;
        }

        /// <summary>
        /// Converts a CvExsi into a VMHost. The uuid gets an "_ESXi" suffix, and the license is
        /// "Free" when m_bFree is set and empty otherwise. Enabled datastores and all VMs are
        /// translated into its lists.
        /// </summary>
        private VMHost TranslateVmExsi(CvExsi exsi)
        {
            VMHost host = new VMHost();
            host.IDeviceType = (int)emVMWareDevType.VDT_VMware;
            host.StrIP = exsi.m_strIpAddr;
            host.StrName = exsi.m_strName;
            host.StrUuid = exsi.m_strUuid + "_ESXi";
            host.VecStorages = new List<VMHostStroage>();
            host.VecMachines = new List<VMMachine>();
            host.StrVersion = exsi.m_Version;
            host.StrLicense = exsi.m_bFree ? "Free" : "";
            host.StrVersionDisplay = exsi.m_VersionStr;
            // add if need : DataStore
            for (int i = 0; i < exsi.m_lstDatastores.Count; i++)
            {
                VMM65.CvDatastore store = (VMM65.CvDatastore)exsi.m_lstDatastores[i];

                // Disabled datastores are left out of VecStorages, so callers see only the ones
                // that are enabled.
                if (false == store.Enabled)
                {
                    continue;
                }

                VMHostStroage stroage = TranslateHostStroage(store);
                host.VecStorages.Add(stroage);
            }

            //Add if Need Machine
            for (int j = 0; j < exsi.m_lstVMachine.Count; j++)
            {
                VMM65.CVirtualMachine vm = (VMM65.CVirtualMachine)exsi.m_lstVMachine[j];

                VMMachine machine = TranslateVMMachine(vm);
                host.VecMachines.Add(machine);
            }

            return host;
        }
    }
}
