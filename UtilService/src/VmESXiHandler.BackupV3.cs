/*
 * Runs a version-3 backup task for a list of virtual machines from a vCenter or ESXi source. Each
 * item is checked for cancellation and TCP reachability, then connected to, its host and VM are
 * looked up, and a worker thread runs the copy while the caller polls for progress and
 * cancellation. Per-item results go to a task callback and into shared counters (iSuccNum,
 * iFailedNum, lCompleteSize, iProgress) that set the final task result and return code. A failure
 * chain context collects failure steps; the first failing item becomes the primary failure, and
 * the others are replayed into the log at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CSharpRPC;
using HYExec;

namespace UtilService
{
    using VMM65;

    public partial class VmESXiHandler : RPC.VM.RpcVMWareOperator.Iface, RPC.VM.RpcVMWareOperator.ISync
    {
        /// <summary>
        /// Runs the whole backup task synchronously and returns 0 on success or a clean cancel,
        /// ErrCanceled when the task ends cancelled, or the first item's error code when every
        /// recorded item failed. Item processing stops early after a fatal exception, a worker that
        /// did not stop, or the break branches. Each VM takes a share of a 0..100 progress scale.
        /// Per-item state is reset at the top of each iteration, while success, failure and byte
        /// totals accumulate across iterations and decide the task result after the loop.
        /// </summary>
        public int BackupExecV3(int iTaskID, RPC.VM.VMBackupExecParam execParam)
        {
            // Progress is reported on a fixed 0..100 scale, not in bytes, until the final
            // SetTaskTotalSize call replaces the total with the completed byte count.
            const int TaskProgressTotal = 100;
            const int ErrCanceled = 4300;
            const int ErrNetwork = 4272;
            const int ErrNoBackupPoint = 4204;
            const int ErrHostNotFound = 4208;
            const int ErrFindVm = 4267;
            const int ErrVmNotExist = 4228;
            const int ErrFailed = 4225;
            const int ErrWorkerJoinTimeout = 4336;

            // A null request gives a start time of 0. Otherwise the value is passed through
            // NetworkToHostOrder, so it is read as big-endian before logging is initialised with
            // it.
            var actionStartTime = execParam == null ? 0L : execParam.IStartTime;
            CLog.Init(System.Net.IPAddress.NetworkToHostOrder(actionStartTime), iTaskID, "Backup");

            // Captures the installed component versions and diagnostics from the application
            // directory, using fixed fallback build values. The result feeds the run identity and
            // the start-of-run log fields.
            var buildIdentity = VMHelper.Logging.RestoreBuildInfo.Capture(
                AppDomain.CurrentDomain.BaseDirectory, "1.0.0", "local", "0722628f7e0d");
            var machineIdentity = VMHelper.Identity.ClientMachineIdentityProvider.CreateDefault().Capture();
            // The run identity carries a fresh run id plus the build and component-set ids. Per-VM
            // identities are derived from it later through StartVm, and it also guards the single
            // task-terminal log line.
            var v3Identity = new VMHelper.Backup.BackupV3RunIdentity(
                2,
                VMHelper.Backup.BackupV3IdentityHasher.NewRunId(),
                buildIdentity.BuildId,
                buildIdentity.ComponentSetId);
            var v3RunSnapshot = v3Identity.Snapshot();
            var taskStartWatch = System.Diagnostics.Stopwatch.StartNew();
            var v3StartFields = new System.Collections.Generic.List<VMHelper.Logging.V3LogField>
            {
                VMHelper.Logging.V3LogField.Value("schemaVersion", v3RunSnapshot.SchemaVersion),
                VMHelper.Logging.V3LogField.Value("runId", v3RunSnapshot.RunId),
                VMHelper.Logging.V3LogField.Value("buildId", v3RunSnapshot.BuildId),
                VMHelper.Logging.V3LogField.Value("componentSetId", v3RunSnapshot.ComponentSetId),
                VMHelper.Logging.V3LogField.Value("task", iTaskID),
                VMHelper.Logging.V3LogField.Value("vmCount", execParam != null && execParam.BackupVMs != null ? execParam.BackupVMs.Count : 0),
                VMHelper.Logging.V3LogField.Value("componentCount", buildIdentity.Components.Count),
                VMHelper.Logging.V3LogField.Value("componentVersions", string.Join(";", System.Linq.Enumerable.Select(
                    buildIdentity.Components,
                    (VMHelper.Logging.RestoreBuildComponent component) => component.Name + "@" +
                        (string.IsNullOrWhiteSpace(component.FileVersion) ? "none" : component.FileVersion))))
            };
            // The machine identity line is logged as success only when the status is Complete. A
            // null identity or any other status is logged as a warning and does not stop the task.
            CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                "machine-identity",
                machineIdentity != null && machineIdentity.Status == VMHelper.Identity.MachineIdentityStatus.Complete ? "success" : "warning",
                0,
                "task-initialize",
                null,
                null,
                BackupV3StageFields(System.Linq.Enumerable.ToArray(MachineIdentityFields(machineIdentity)))).ToString());
            CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Started(
                "run-created",
                "task-initialize",
                null,
                BackupV3StageFields(v3StartFields.ToArray())).ToString());
            // Each build diagnostic becomes its own warning line at task initialisation. Warnings
            // here never change the task result.
            foreach (var diagnostic in buildIdentity.Diagnostics)
            {
                CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                    "run-created",
                    "warning",
                    0,
                    "task-initialize",
                    null,
                    null,
                    BackupV3StageFields(VMHelper.Logging.V3LogField.Value("component", diagnostic.ComponentName)),
                    diagnostic.Message).ToString());
            }

            // Creates the failure chain in the configured mode and enters its context on this
            // thread. The scope stays open until the very end of the method, where it is disposed
            // after the chain is flushed.
            var failureChain = CFunLog.CreateContext(CFunLog.ReadConfiguredMode());
            var failureScope = CFunLog.BeginContext(failureChain);
            CLog.WriteRunTime("BackupExecV3(" + CLog.GetTraceId() + ")");
            int threadId = Environment.CurrentManagedThreadId;
            // The method-name map is keyed by managed thread id. Any entry left on this thread is
            // removed before the new one is added, and CLog.ClearUp releases it at exit.
            CLog.dicMethods.Remove(threadId);
            string methodName = "backup" + threadId;
            CLog.dicMethods.Add(threadId, methodName);

            // Every progress, status and result report for this task and its items goes through
            // this one local callback client.
            CSharpRPC.TaskCallBack taskCallBack = new CSharpRPC.TaskCallBack("127.0.0.1", (short)9078);
            int iErrCode = 0;
            int iSuccNum = 0;
            int iProgress = 0;
            long lCompleteSize = 0;
            string strErrInfo = "";
            string strThumbprint = "";
            int iFailedNum = 0;
            int execVmErr = 0;
            string execVmErrInfo = string.Empty;
            // The primary failure is the first failing item, or the request or outer failure. It
            // supplies execVmErr and execVmErrInfo for the final result and for the return code.
            // Other failures are only collected in failureSnapshots.
            bool primaryFailureRecorded = false;
            FailureChainSnapshot primaryFailure = null;
            var failureSnapshots = new System.Collections.Generic.List<FailureChainSnapshot>();
            bool callbackSucceeded = false;
            bool callbackFailed = false;
            try
            {
                // Marks the task as active in the handler's task-status table. The matching
                // SetTaskStatus(iTaskID, false) runs only after the final result callback
                // succeeds.
                SetTaskStatus(iTaskID, true);
                // A missing request, a null list and an empty list all count as "no VMs". The
                // validation success line is written only in the non-empty case, and the failure
                // line follows after the running state is reported.
                var hasBackupVms = execParam != null && execParam.BackupVMs != null && execParam.BackupVMs.Count > 0;
                if (hasBackupVms)
                {
                    CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                        "request-check",
                        "success",
                        0,
                        null,
                        "VmESXiHandler.BackupExecV3.ValidateRequest",
                        null,
                        BackupV3StageFields()).ToString());
                }
                // The task is reported as running with a total of 100 before validation fails or
                // any VM is processed, so the callback side always sees a running state first.
                taskCallBack.SetTaskStat(iTaskID, RPC.CMN.emTaskStat.ETS_RUNING);
                taskCallBack.SetTaskTotalSize(iTaskID, TaskProgressTotal);
                CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                    "task-callback",
                    "success",
                    0,
                    null,
                    "TaskCallBack.SetTaskStat",
                    null,
                    BackupV3StageFields()).ToString());

                // An empty request is a task-level failure with code 2. iFailedNum becomes 1 and
                // iSuccNum stays 0, so the result is ER_FAILED and the method returns 2. This
                // snapshot is the primary failure but is not added to failureSnapshots.
                if (!hasBackupVms)
                {
                    iErrCode = 2;
                    strErrInfo = "at least one backup VM is required";
                    var invalidRequestEntry = VMHelper.Logging.V3StructuredLog.Backup.Completed(
                        "request-check",
                        "failed",
                        iErrCode,
                        "task-initialize",
                        "VmESXiHandler.BackupExecV3.ValidateRequest",
                        null,
                        null,
                        strErrInfo);
                    CLog.WriteLine(invalidRequestEntry.ToString());
                    CFunLog.SetFailureStep(invalidRequestEntry);
                    CFunLog.RecordReturn("BackupExecV3", iErrCode,
                        CFunLog.Args(iTaskID, 0, CFunLog.Mask));
                    execVmErr = iErrCode;
                    execVmErrInfo = strErrInfo;
                    primaryFailureRecorded = true;
                    iFailedNum = 1;
                    primaryFailure = CFunLog.Capture(failureChain);
                }
                else
                {
                // Integer division gives each VM an equal progress share. With 3 VMs each gets 33
                // and the loop reaches 99; the final SetTaskCompletedSize(100) closes the gap.
                int perVmProgress = TaskProgressTotal / execParam.BackupVMs.Count;

                foreach (var vmItem in execParam.BackupVMs)
                {
                // Starts the per-VM identity, which later receives the case, source, environment
                // and plan fingerprints and guards the one vm-terminal line for this item.
                var itemIdentity = v3Identity.StartVm(vmItem.StrUuid);
                var vmItemWatch = System.Diagnostics.Stopwatch.StartNew();
                CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Started(
                    "vm-start",
                    "vm-execution",
                    null,
                    BackupV3StageFields(
                        VMHelper.Logging.V3LogField.Value("vmUuid", vmItem.StrUuid),
                        VMHelper.Logging.V3LogField.Value("vmName", vmItem.StrVmName),
                        VMHelper.Logging.V3LogField.Value("requestedBackupMode", vmItem.BackupMode),
                        VMHelper.Logging.V3LogField.Value("selectedDiskCount", vmItem.VecDiskUuids == null ? 0 : vmItem.VecDiskUuids.Count))).ToString());
                // Clears the failure chain so the steps recorded during this VM describe only this
                // VM.
                CFunLog.Reset(failureChain);
                CvCenter vCenter = null;
                CvExsi exsi = null;
                System.Threading.Thread backupThread = null;
                // Starts as true so cleanup is allowed when no worker was ever started. Once a
                // worker runs, it becomes true only if the waiter confirms the thread has ended.
                bool backupThreadStopped = true;
                bool backupThreadStarted = false;
                bool callbackCompleted = false;
                bool callbackApplied = false;
                bool remotePathDisconnected = false;
                bool vCenterDisconnected = false;
                bool fatalVmItemError = false;
                bool backupSucceeded = false;
                bool backupCancelled = false;
                long taskTotalSize = 0;
                FailureChainSnapshot failureSnapshot = null;
                int actualBackupMode = vmItem.BackupMode;
                string strRealUuid = string.Empty;
                VMM65.VhdOperater operater = null;
                double dVersion = 1.0;
                // Error code, message and thumbprint are reset per VM, so an earlier item's error
                // cannot leak into this item's result.
                iErrCode = 0;
                strErrInfo = string.Empty;
                strThumbprint = string.Empty;

                try
                {
                    // Cancellation before any connection throws instead of breaking. The outer
                    // catch sees iErrCode == ErrCanceled, records no failure step, and marks the
                    // item fatal, which stops the loop at the end of the iteration.
                    if (IsCancel(iTaskID))
                    {
                        iErrCode = ErrCanceled;
                        backupCancelled = true;
                        strErrInfo = "task was canceled before source connection";
                        CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                            "preflight-cancel",
                            "cancelled",
                            iErrCode,
                            null,
                            "VmESXiHandler.IsCancel",
                            vmItemWatch.ElapsedMilliseconds,
                            BackupV3StageFields()).ToString());
                        throw new OperationCanceledException(strErrInfo);
                    }
                    CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                        "preflight-cancel",
                        "success",
                        0,
                        null,
                        "VmESXiHandler.IsCancel",
                        vmItemWatch.ElapsedMilliseconds,
                        BackupV3StageFields()).ToString());

                    #region 网络可达性预检查
                    string strReachabilityError = "";
                    // The probe timeout is read from configuration with a default and the bounds
                    // 100 and 600000 milliseconds.
                    var reachabilityTimeoutMs = UtilConfig.ReadInt("TcpReachabilityTimeoutMilliseconds", DefaultTcpReachabilityTimeoutMilliseconds, 100, 600000);
                    var reachabilityWatch = System.Diagnostics.Stopwatch.StartNew();
                    bool reachable = IsTcpEndpointReachable(vmItem.StrVCenterIP, vmItem.IVCenterPort, reachabilityTimeoutMs, out strReachabilityError);
                    CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                        "tcp-probe",
                        reachable ? "success" : "failed",
                        reachable ? 0 : ErrNetwork,
                        null,
                        "VmESXiHandler.IsTcpEndpointReachable",
                        reachabilityWatch.ElapsedMilliseconds,
                        BackupV3StageFields(
                            VMHelper.Logging.V3LogField.Value("port", vmItem.IVCenterPort == 0 ? DefaultVCenterPort : vmItem.IVCenterPort),
                            VMHelper.Logging.V3LogField.Value("route", vmItem.BIsHost ? "direct-esxi" : "vcenter"),
                            VMHelper.Logging.V3LogField.Value("classification", reachable ? "reachable" : "source-network"))).ToString());
                    if (!reachable)
                    {
                        string targetCheckedPath = "";
                        var targetBackupPointExists = false;
                        // When the source is unreachable, the code looks for an existing backup
                        // point on the target to choose the error. A target check error wins;
                        // otherwise an existing point gives ErrNetwork and no point gives
                        // ErrNoBackupPoint. For example, an error of 0 with no point found returns
                        // ErrNoBackupPoint.
                        var targetCheckError = GetExistingV3BackupPointForTcpPrecheck(
                            execParam, vmItem, out targetBackupPointExists, out targetCheckedPath);
                        iErrCode = targetCheckError != 0
                            ? targetCheckError
                            : targetBackupPointExists
                                ? ErrNetwork
                                : ErrNoBackupPoint;
                        iProgress += perVmProgress;
                        strErrInfo = strReachabilityError + "; target backup point exists:"
                            + targetBackupPointExists + "; target check error:" + targetCheckError;
                        CLog.WriteLine("BackupExec vCenter tcp unreachable:" + strReachabilityError
                            + ", target backup point exists:" + targetBackupPointExists
                            + ", target check error:" + targetCheckError
                            + ", path:" + targetCheckedPath
                            + ", return error:" + iErrCode);
                        // The unreachable branch reports the item's progress, status and failed
                        // result directly before leaving. The finally block still runs afterwards
                        // with callbackApplied false.
                        taskCallBack.SetTaskCompletedSize(iTaskID, iProgress);
                        taskCallBack.SetTaskItemCompletedSize(iTaskID, vmItem.StrUuid, TaskProgressTotal);
                        taskCallBack.SetTaskItemRealBackupMode(iTaskID, vmItem.StrUuid, vmItem.BackupMode);
                        taskCallBack.SetTaskItemStat(iTaskID, vmItem.StrUuid, RPC.CMN.emTaskStat.ETS_EXCEPTION);
                        taskCallBack.SetTaskItemResult(iTaskID, vmItem.StrUuid, RPC.CMN.emTaskResult.ER_FAILED, iErrCode, strErrInfo);
                        CFunLog.SetFailureStep(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                            "tcp-probe",
                            "failed",
                            iErrCode,
                            null,
                            null,
                            null,
                            null,
                            strErrInfo));
                        CFunLog.RecordFailure("IsTcpEndpointReachable", iErrCode, strErrInfo, null, CFunLog.Args(CFunLog.Mask, vmItem.IVCenterPort));
                        // break ends the whole VM loop after the finally block runs, so later VMs
                        // in the request are not attempted. The check at the bottom of the loop is
                        // skipped.
                        break;
                    }
                    #endregion 网络可达性预检查

                    #region 连接
                    var sourceConnectWatch = System.Diagnostics.Stopwatch.StartNew();
                    vCenter = new VMM65.CvCenter();
                    // connect returns 0 on success. Any other value is the error code, and the
                    // message is read from the vCenter error info.
                    iErrCode = vCenter.connect(vmItem.StrVCenterIP, vmItem.StrVCenterUserName, vmItem.StrVCenterPassword,
                        vmItem.IVCenterPort);
                    CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                        "source-connect",
                        iErrCode == 0 ? "success" : "failed",
                        iErrCode,
                        null,
                        "CvCenter.connect",
                        sourceConnectWatch.ElapsedMilliseconds,
                        BackupV3StageFields(
                            VMHelper.Logging.V3LogField.Value("endpointIp", vmItem.StrVCenterIP),
                            VMHelper.Logging.V3LogField.Value("port", vmItem.IVCenterPort == 0 ? DefaultVCenterPort : vmItem.IVCenterPort))).ToString());
                    if (iErrCode != 0)
                    {
                        strErrInfo = vCenter.GetErrorInfo().GetErrorInfo();
                        CFunLog.SetFailureStep(VMHelper.Logging.V3StructuredLog.Backup.Completed("source-connect", "failed", iErrCode, null, "CvCenter.connect", null, null, strErrInfo));
                        CFunLog.RecordFailure("CvCenter.connect", iErrCode, strErrInfo, null, CFunLog.Args(CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, vmItem.IVCenterPort));
                        break;
                    }

                    // A return of 0 means no host matched. A zero error code falls back to
                    // ErrHostNotFound and a blank message gets a default text, so the failure
                    // always carries a code and a message.
                    int nRet = vCenter.ListEsxiHost(vmItem.StrVHostIP, false, true);
                    if (nRet == 0)
                    {
                        iErrCode = vCenter.GetErrorInfo().GetErrorCode();
                        if (iErrCode == 0) iErrCode = ErrHostNotFound;
                        strErrInfo = vCenter.GetErrorInfo().GetErrorInfo();
                        if (string.IsNullOrWhiteSpace(strErrInfo))
                        {
                            strErrInfo = "source ESXi host is not managed by the connected vCenter";
                        }
                        CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                            "host-discovery",
                            "failed",
                            iErrCode,
                            "host-discovery",
                            "CvCenter.ListEsxiHost",
                            null,
                            BackupV3StageFields(VMHelper.Logging.V3LogField.Value("hostCount", nRet))).ToString());
                        CFunLog.SetFailureStep(VMHelper.Logging.V3StructuredLog.Backup.Completed("host-discovery", "failed", iErrCode, "host-discovery", "CvCenter.ListEsxiHost", null, null, strErrInfo));
                        CFunLog.RecordFailure("CvCenter.ListEsxiHost", iErrCode, strErrInfo, null, CFunLog.Args(CFunLog.Mask));
                        break;
                    }
                    CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                        "host-discovery",
                        "success",
                        0,
                        "host-discovery",
                        "CvCenter.ListEsxiHost",
                        null,
                        BackupV3StageFields(VMHelper.Logging.V3LogField.Value("hostCount", nRet))).ToString());
                    // A null host after a successful listing is also reported as ErrHostNotFound,
                    // and again break ends the loop.
                    exsi = vCenter.GetExsi(vmItem.StrVHostIP);
                    if (exsi == null)
                    {
                        iErrCode = ErrHostNotFound;
                        strErrInfo = "source ESXi host was not found";
                        var missingHostEntry = VMHelper.Logging.V3StructuredLog.Backup.Completed("host-select", "failed", iErrCode, null, "CvCenter.GetExsi", null, null, strErrInfo);
                        CLog.WriteLine(missingHostEntry.ToString());
                        CFunLog.SetFailureStep(missingHostEntry);
                        CFunLog.RecordReturn("BackupExecV3", iErrCode,
                            CFunLog.Args(iTaskID, vmItem.BackupMode, CFunLog.Mask));
                        break;
                    }
                    dVersion = exsi.GetVersion();
                    CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                        "host-select",
                        "success",
                        0,
                        "host-discovery",
                        "CvCenter.GetExsi",
                        null,
                        BackupV3StageFields(
                            VMHelper.Logging.V3LogField.Value("sourceType", vCenter.m_bvCenter ? "vCenter" : "ESXi"),
                            VMHelper.Logging.V3LogField.Value("hostUuid", exsi.HostHardwareUuid),
                            VMHelper.Logging.V3LogField.Value("hostVersion", exsi.m_VersionStr),
                            VMHelper.Logging.V3LogField.Value("freeEsxi", exsi.m_bFree))).ToString());
                    // Fills strThumbprint by reference and returns 0 or an error code. The
                    // operation name logged depends on whether the connection is to a vCenter or
                    // directly to a host.
                    iErrCode = GetThumbprint(vCenter, exsi, ref strThumbprint);//0或者errcode
                    CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                        "thumbprint-resolve",
                        iErrCode == 0 ? "success" : "failed",
                        iErrCode,
                        null,
                        vCenter.m_bvCenter ? "CvCenter.GetThumbprint" : "CvExsi.GetThumbprint",
                        null,
                        BackupV3StageFields(VMHelper.Logging.V3LogField.Value("acquired", !string.IsNullOrWhiteSpace(strThumbprint)))).ToString());
                    if (iErrCode != 0)
                    {
                        strErrInfo = "failed to get host thumbprint";
                        CFunLog.SetFailureStep(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                            "thumbprint-resolve",
                            "failed",
                            iErrCode,
                            null,
                            vCenter.m_bvCenter ? "CvCenter.GetThumbprint" : "CvExsi.GetThumbprint",
                            null,
                            null,
                            "failed to get host thumbprint"));
                        // continue skips to the next VM after the finally block has reported and
                        // recorded this item's failure. Unlike break, later VMs are still
                        // processed, and the bottom-of-loop stop check is skipped for this item.
                        continue;
                    }
                    // Looks the VM up by its instance UUID and name. Any error code other than
                    // ErrFindVm is replaced by ErrVmNotExist with a fixed message, so only that
                    // one host code passes through unchanged.
                    VMM65.CVirtualMachine vm = exsi.GetSpecificVirtualMachine(vmItem.StrRealUuid, vmItem.StrVmName);
                    if (vm == null)
                    {
                        iErrCode = exsi.GetErrorInfo().GetErrorCode();
                        strErrInfo = exsi.GetErrorInfo().GetErrorInfo();
                        if (iErrCode != ErrFindVm)
                        {
                            iErrCode = ErrVmNotExist;
                            strErrInfo = "source virtual machine does not exist";
                        }
                        var missingVmEntry = VMHelper.Logging.V3StructuredLog.Backup.Completed(
                            "vm-lookup",
                            "failed",
                            iErrCode,
                            null,
                            "CvExsi.GetSpecificVirtualMachine",
                            null,
                            BackupV3StageFields(),
                            strErrInfo);
                        CLog.WriteLine(missingVmEntry.ToString());
                        CFunLog.SetFailureStep(missingVmEntry);
                        CFunLog.RecordFailure("CvExsi.GetSpecificVirtualMachine", iErrCode, strErrInfo, null, CFunLog.Args(CFunLog.Mask, CFunLog.Mask));
                        continue;
                    }
                    CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                        "vm-lookup",
                        "success",
                        0,
                        null,
                        "CvExsi.GetSpecificVirtualMachine",
                        null,
                        BackupV3StageFields()).ToString());
                    // Keeps the host's real UUID for logging, then replaces the VM's UUID with the
                    // request's id so the worker and callbacks use the task's item id.
                    strRealUuid = vm.m_strRealUuid;
                    vm.m_strUuid = vmItem.StrUuid;
                    bool blFullBackup = vmItem.BackupMode == (int)EBkType.encbackupfull;
                    // A dependency point is used only for a non-full backup whose point exists
                    // with a positive id. For example, a full backup or a point with Id 0 gives
                    // null, which is logged later as "not-required" or "missing".
                    long? backupDepPointId = blFullBackup || vmItem.DependePoint == null || vmItem.DependePoint.Id <= 0
                        ? (long?)null
                        : vmItem.DependePoint.Id;
                    // A missing options block gives 0 or an empty filter for each option. These
                    // values feed only the fingerprints and the request log, not the worker
                    // request.
                    int compressLevel = execParam.BackupOptions == null ? 0 : (int)execParam.BackupOptions.ICompressLevel;
                    int storageType = execParam.BackupOptions == null ? 0 : (int)execParam.BackupOptions.IOptionsStroage;
                    int transportType = execParam.BackupOptions == null ? 0 : (int)execParam.BackupOptions.IOptionsTransport;
                    string filter = execParam.BackupOptions == null ? string.Empty : execParam.BackupOptions.StrFilter;
                    string sourceType = vCenter.m_bvCenter ? "vCenter" : "ESXi";
                    // Host identity is the vCenter device UUID when connected through vCenter,
                    // otherwise the ESXi host hardware UUID.
                    string hostIdentity = vCenter.m_bvCenter ? vCenter.m_strDevUUid : exsi.HostHardwareUuid;
                    var caseIdentity = BackupFingerprint.IdentifyCase(
                        vm,
                        hostIdentity,
                        exsi,
                        vmItem.BackupMode,
                        blFullBackup,
                        backupDepPointId,
                        vmItem.VecDiskUuids,
                        compressLevel,
                        storageType,
                        filter);
                    itemIdentity.IdentifyCase(caseIdentity);
                    itemIdentity.SetSourceFingerprint(BackupFingerprint.Source(exsi, vm, vmItem.VecDiskUuids));
                    // The environment fingerprint includes whether the disk library plugin file
                    // exists under the application's bin folder.
                    bool bLocalPluginAvailable = File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "diskLibPlugin.dll"));
                    itemIdentity.SetEnvironmentFingerprint(BackupFingerprint.Environment(
                        execParam.BackupStorage == null ? 0 : execParam.BackupStorage.ITargetType,
                        execParam.BackupStorage == null ? string.Empty : execParam.BackupStorage.StrUriPath,
                        sourceType,
                        exsi.m_bFree,
                        bLocalPluginAvailable));
                    var runSnapshotForFingerprint = itemIdentity.Snapshot();
                    // Case identification is logged as a warning, not a failure, when its status
                    // is not "complete". The missing fields are joined with ';' and the caseId
                    // field is left out when it is blank.
                    CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                        "case-identified",
                        caseIdentity.IdentityStatus == "complete" ? "success" : "warning",
                        0,
                        null,
                        "BackupFingerprint.IdentifyCase",
                        null,
                        BackupV3StageFields(
                            VMHelper.Logging.V3LogField.Value("sourceVmUuid", strRealUuid),
                            string.IsNullOrWhiteSpace(runSnapshotForFingerprint.CaseId) ? null
                                : VMHelper.Logging.V3LogField.Value("caseId", runSnapshotForFingerprint.CaseId),
                            VMHelper.Logging.V3LogField.Value("sourceFingerprint", runSnapshotForFingerprint.SourceFingerprint),
                            VMHelper.Logging.V3LogField.Value("environmentFingerprint", runSnapshotForFingerprint.EnvironmentFingerprint),
                            VMHelper.Logging.V3LogField.Value("identityStatus", caseIdentity.IdentityStatus),
                            VMHelper.Logging.V3LogField.Value("missingFields", string.Join(";", caseIdentity.MissingFields)))).ToString());
                    #endregion 连接

                    #region 操作
                    // The worker object gets the connection, the host, the callback and the task
                    // id, plus this VM's progress share as its weight and the calling thread id.
                    operater = new VMM65.VhdOperater(vCenter.GetConnect(), exsi);
                    operater.SetCallBack(taskCallBack, iTaskID);
                    operater.SetWeight(perVmProgress);
                    operater.SetTID(threadId);
                    // The destination is storage root, then VM backup folder, then backup time.
                    // For example, root R, folder F and time T give R\F\T, and the last-version
                    // path is built from R\F.
                    string completeLastVersionFilePath = execParam.BackupStorage.StrUriPath;//连接目录
                    completeLastVersionFilePath = Path.Combine(completeLastVersionFilePath, vmItem.StrBackupFolder);//添加虚机目录
                    string destPath = Path.Combine(completeLastVersionFilePath, execParam.StrBackuptime);
                    string strLastVersionPath = BuildLastVersionPathForV3(vmItem, completeLastVersionFilePath);
                    CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                        "backup-path-resolve",
                        "success",
                        0,
                        null,
                        "VmESXiHandler.BuildLastVersionPathForV3",
                        null,
                        BackupV3StageFields(
                            VMHelper.Logging.V3LogField.Value("storageType", execParam.BackupStorage == null ? 0 : execParam.BackupStorage.ITargetType),
                            VMHelper.Logging.V3LogField.Value("storageTargetDigest", BackupFingerprint.StorageTargetDigest(execParam.BackupStorage == null ? string.Empty : execParam.BackupStorage.StrUriPath)),
                            VMHelper.Logging.V3LogField.Value("dependencyStatus", blFullBackup ? "not-required" : backupDepPointId.HasValue ? "resolved" : "missing"))).ToString());
                    VmBackupCoordinatorV3Result opV3Result = null;
                    // The request repeats the source credentials, the storage credentials and the
                    // thumbprint so the worker can open its own connections. The provider route is
                    // logged from the free-ESXi flag.
                    VmBackupCoordinatorV3Request backupRequest = new VmBackupCoordinatorV3Request
                    {
                        TaskId = iTaskID,
                        VmUuid = vmItem.StrUuid,
                        VmInstanceUuid = vmItem.StrRealUuid,
                        VmName = vmItem.StrVmName,
                        BackupMode = vmItem.BackupMode,
                        BackupFolder = vmItem.StrBackupFolder,
                        BackupTime = execParam.StrBackuptime,
                        StorageType = execParam.BackupStorage == null ? 0 : execParam.BackupStorage.ITargetType,
                        StoragePath = execParam.BackupStorage == null ? "" : execParam.BackupStorage.StrUriPath,
                        StorageUserName = execParam.BackupStorage == null ? "" : execParam.BackupStorage.StrUserName,
                        StoragePassword = execParam.BackupStorage == null ? "" : execParam.BackupStorage.StrPassword,
                        DestinationPath = destPath,
                        LastVersionPath = strLastVersionPath,
                        IsFreeESXi = exsi.m_bFree,
                        NfsBasePath = vmItem.StrMountPath,
                        VCenterIP = vmItem.StrVCenterIP,
                        VCenterPort = vmItem.IVCenterPort,
                        SourceUserName = vmItem.StrVCenterUserName,
                        SourcePassword = vmItem.StrVCenterPassword,
                        VHostIP = vmItem.StrVHostIP,
                        Thumbprint = strThumbprint,
                        DiskUuids = vmItem.VecDiskUuids
                    };
                    CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                        "backup-request-build",
                        "success",
                        0,
                        null,
                        "VmESXiHandler.BackupExecV3.BuildRequest",
                        null,
                        BackupV3StageFields(
                            VMHelper.Logging.V3LogField.Value("providerRoute", exsi.m_bFree ? "FreeSSH" : "PaidSDK"),
                            VMHelper.Logging.V3LogField.Value("transportOption", transportType))).ToString());
                    // These locals are written by the worker thread and read here only after the
                    // waiter returns. The timeout branch does not read them.
                    int threadVmError = 0;
                    VmBackupCoordinatorV3Result threadOpV3Result = null;
                    string threadErrorInfo = "";
                    // The worker enters the same failure chain context so its failure steps land
                    // in this item's chain. It turns both a non-zero return and a false operation
                    // result into a failed result. When the code is 0 the operater's own error
                    // code is used; when it is non-zero, that code is kept.
                    backupThread = new System.Threading.Thread(() =>
                    {
                        using (CFunLog.BeginContext(failureChain))
                        {
                            try
                            {
                                threadVmError = operater.BackupVirtualMachineV3(vm, backupRequest);
                                if (operater.GetOperateResult() && threadVmError == 0)
                                {
                                    threadOpV3Result = VmBackupCoordinatorV3Result.Ok(operater.GetActualBackupRoot(), operater.GetItemTotalSize());
                                }
                                else
                                {
                                    string err = operater.GetErrorInfo().GetErrorInfo();
                                    int code = threadVmError == 0 ? operater.GetErrorInfo().GetErrorCode() : threadVmError;
                                    threadOpV3Result = VmBackupCoordinatorV3Result.Fail(code, err, operater.GetActualBackupRoot(), false);
                                }
                                threadOpV3Result.RequestedBackupMode = vmItem.BackupMode;
                                threadOpV3Result.ActualBackupMode = operater.GetActualBackupMode();
                            }
                            catch (Exception ex)
                            {
                                threadVmError = ErrFailed;
                                operater.SetOperateFailed(true);
                                threadErrorInfo = "backup worker failed: " + ex.Message;
                                var stepName = operater.GetCurrentBackupV3Step();
                                var operation = operater.GetCurrentBackupV3Operation();
                                var exceptionEntry = VMHelper.Logging.V3StructuredLog.Backup.Completed(
                                    stepName,
                                    "failed",
                                    threadVmError,
                                    null,
                                    operation,
                                    null,
                                    BackupV3StageFields(
                                        VMHelper.Logging.V3LogField.Value("classification", "unexpected-exception"),
                                        VMHelper.Logging.V3LogField.Value("exceptionType", ex.GetType().FullName),
                                        VMHelper.Logging.V3LogField.Value("hresult", "0x" + unchecked((uint)ex.HResult).ToString("X8")),
                                        VMHelper.Logging.V3LogField.Value("innerExceptionType", ex.InnerException == null ? "none" : ex.InnerException.GetType().FullName)),
                                    ex.Message);
                                CLog.WriteLine(exceptionEntry.ToString());
                                WriteBackupExceptionStack(ex, stepName, operation, threadVmError);
                                CFunLog.SetFailureStep(exceptionEntry);
                                CFunLog.RecordFailure(operation, threadVmError, ex.Message, ex.GetType().FullName, CFunLog.Args(CFunLog.Mask));
                                threadOpV3Result = VmBackupCoordinatorV3Result.Fail(threadVmError, threadErrorInfo, operater.GetActualBackupRoot(), false);
                                threadOpV3Result.RequestedBackupMode = vmItem.BackupMode;
                                threadOpV3Result.ActualBackupMode = operater.GetActualBackupMode();
                            }
                        }
                    });
                    CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Started(
                        "worker-dispatch",
                        null,
                        "VhdOperater.BackupVirtualMachineV3",
                        BackupV3StageFields()).ToString());
                    var workerWatch = System.Diagnostics.Stopwatch.StartNew();
                    backupThread.Start();
                    backupThreadStarted = true;
                    // The waiter receives a cancel check, an action that puts the worker into the
                    // canceling state, a progress callback, and two intervals. Its result shows
                    // whether the wait completed, timed out or saw a cancel.
                    var workerWait = VMM65.VmExecV3WorkerWaiter.Wait(
                        backupThread,
                        () => IsCancel(iTaskID),
                        () => operater.SetStatus((int)RPC.CMN.emTaskStat.ETS_CANCELING),
                        (_) =>
                        {
                            // Reports earlier items' share plus the worker's current progress.
                            // Values of 0 or less are skipped, so the task progress is never reset
                            // to just iProgress while the worker starts.
                            int progress = operater.GetProgress();
                            if (progress <= 0)
                            {
                                return;
                            }
                            taskCallBack.SetTaskCompletedSize(iTaskID, iProgress + progress);
                        },
                        TimeSpan.FromSeconds(2),
                        TimeSpan.FromMinutes(2));
                    // Cleanup treats the worker as stopped only when the wait completed and the
                    // thread is no longer alive. Otherwise the connection and the path are left
                    // open in finally and the loop stops.
                    backupThreadStopped = workerWait.Completed && !backupThread.IsAlive;
                    // On timeout a failed result with an empty backup root replaces whatever the
                    // worker may still produce, and the requested mode is reported as the actual
                    // mode.
                    if (workerWait.TimedOut)
                    {
                        threadVmError = ErrWorkerJoinTimeout;
                        threadErrorInfo = "backup worker did not stop before timeout";
                        iErrCode = threadVmError;
                        strErrInfo = threadErrorInfo;
                        opV3Result = VmBackupCoordinatorV3Result.Fail(threadVmError, threadErrorInfo, string.Empty, false);
                        opV3Result.RequestedBackupMode = vmItem.BackupMode;
                        opV3Result.ActualBackupMode = vmItem.BackupMode;
                        CFunLog.SetFailureStep(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                            "worker-complete",
                            "failed",
                            threadVmError,
                            null,
                            null,
                            null,
                            null,
                            threadErrorInfo));
                    }
                    else if (workerWait.CancellationRequested)
                    {
                        iErrCode = ErrCanceled;
                        strErrInfo = "task has been canceled";
                        CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                            "worker-complete",
                            "cancelled",
                            iErrCode,
                            null,
                            null,
                            null,
                            null,
                            null).ToString());
                    }
                    else
                    {
                        iErrCode = threadVmError;
                        strErrInfo = threadErrorInfo;
                        opV3Result = threadOpV3Result;
                    }
                    // The actual mode prefers a positive value from the result, then the
                    // operater's value, then the requested mode. For example, a cancelled run
                    // whose operater reports 0 returns the requested mode.
                    actualBackupMode = opV3Result != null && opV3Result.ActualBackupMode > 0
                        ? opV3Result.ActualBackupMode
                        : operater.GetActualBackupMode();
                    if (actualBackupMode <= 0)
                    {
                        actualBackupMode = vmItem.BackupMode;
                    }
                    // The plan fingerprint is built from the worker's execution trace for every
                    // outcome, including failure and cancel.
                    var backupTrace = operater.GetBackupExecutionTrace();
                    itemIdentity.SetPlanFingerprint(BackupFingerprint.Plan(backupTrace, transportType, vmItem.VecDiskUuids));
                    CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                        "worker-complete",
                        iErrCode == ErrCanceled ? "cancelled" : opV3Result != null && opV3Result.Success ? "success" : "failed",
                        iErrCode,
                        null,
                        "VhdOperater.BackupVirtualMachineV3",
                        workerWatch.ElapsedMilliseconds,
                        BackupV3StageFields(
                            VMHelper.Logging.V3LogField.Value("actualBackupMode", actualBackupMode),
                            VMHelper.Logging.V3LogField.Value("planFingerprint", itemIdentity.Snapshot().PlanFingerprint),
                            VMHelper.Logging.V3LogField.Value("cancelled", iErrCode == ErrCanceled))).ToString());
                    if (iErrCode == ErrCanceled)
                    {
                        backupSucceeded = false;
                        backupCancelled = true;
                    }
                    else if (opV3Result != null && opV3Result.Success)
                    {
                        // Only successful items add their bytes to the task total, and that total
                        // becomes the task's final size.
                        lCompleteSize = lCompleteSize + opV3Result.TotalBytes;
                        taskTotalSize = opV3Result.TotalBytes;
                        backupSucceeded = true;
                        iErrCode = 0;
                        strErrInfo = "";
                    }
                    else
                    {
                        // A missing result or a zero error code becomes ErrFailed, so a failed
                        // item never reports code 0.
                        iErrCode = opV3Result == null ? ErrFailed : opV3Result.ErrorCode;
                        if (iErrCode == 0) iErrCode = ErrFailed;
                        strErrInfo = opV3Result == null ? "backup coordinator returned no result" : opV3Result.ErrorMessage;
                    }
                    #endregion 操作
                }
                catch (Exception ex)
                {
                    // Any exception here marks the item fatal, which ends the loop after finally.
                    // For a cancel the code and message are kept as set; otherwise a zero code
                    // becomes ErrFailed and an empty message takes the exception text.
                    fatalVmItemError = true;
                    if (iErrCode != ErrCanceled)
                    {
                        if (iErrCode == 0) iErrCode = ErrFailed;
                        if (string.IsNullOrWhiteSpace(strErrInfo))
                        {
                            strErrInfo = "backup item failed: " + ex.Message;
                        }
                        CFunLog.SetFailureStep(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                            "worker-complete",
                            "failed",
                            iErrCode,
                            null,
                            null,
                            null,
                            null,
                            ex.Message));
                    }
                }
                finally
                {
                    if (!remotePathDisconnected)
                    {
                        // The remote path is disconnected only when a worker was started and has
                        // stopped. With no worker the step is "skipped", and a worker still
                        // running gives a "warning" with code 1.
                        var remoteDisconnectResult = !(operater != null && backupThreadStarted)
                            ? "skipped"
                            : backupThreadStopped ? "success" : "warning";
                        var remoteDisconnectCode = remoteDisconnectResult == "warning" ? 1 : 0;
                        if (operater != null && backupThreadStarted && backupThreadStopped)
                        {
                            try { operater.DisConnectRemotePath(execParam.BackupStorage?.StrUriPath ?? ""); }
                            catch (Exception ex)
                            {
                                remoteDisconnectResult = "warning";
                                remoteDisconnectCode = 1;
                                CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed("remote-path-disconnect", "warning", remoteDisconnectCode, null, null, null, null, ex.Message).ToString());
                            }
                        }
                        CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                            "remote-path-disconnect",
                            remoteDisconnectResult,
                            remoteDisconnectCode,
                            null,
                            "VhdOperater.DisConnectRemotePath",
                            null,
                            BackupV3StageFields()).ToString());
                        remotePathDisconnected = true;
                    }
                    if (!vCenterDisconnected)
                    {
                        // The source connection is closed only when the worker has stopped, since
                        // a running worker still uses it. A disconnect exception is downgraded to
                        // a warning.
                        var vCenterDisconnectResult = vCenter == null ? "skipped" : backupThreadStopped ? "success" : "warning";
                        var vCenterDisconnectCode = vCenterDisconnectResult == "warning" ? 1 : 0;
                        if (vCenter != null && backupThreadStopped)
                        {
                            try { vCenter.disconnect(); }
                            catch (Exception ex)
                            {
                                vCenterDisconnectResult = "warning";
                                vCenterDisconnectCode = 1;
                                CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed("source-disconnect", "warning", vCenterDisconnectCode, null, null, null, null, ex.Message).ToString());
                            }
                        }
                        CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                            "source-disconnect",
                            vCenterDisconnectResult,
                            vCenterDisconnectCode,
                            null,
                            "CvCenter.disconnect",
                            null,
                            BackupV3StageFields()).ToString());
                        vCenterDisconnected = true;
                    }
                    if (!callbackApplied)
                    {
                        try
                        {
                            // Sends the item's final callbacks: full item progress, actual mode,
                            // item state and result. The result is ER_CANCELED for a cancel,
                            // ER_SUCCESS with code 0 and empty text for success, and ER_FAILED
                            // with the code and message otherwise.
                            taskCallBack.SetTaskItemCompletedSize(iTaskID, vmItem.StrUuid, TaskProgressTotal);
                            taskCallBack.SetTaskItemRealBackupMode(iTaskID, vmItem.StrUuid, actualBackupMode);
                            taskCallBack.SetTaskItemStat(iTaskID, vmItem.StrUuid, RPC.CMN.emTaskStat.ETS_EXCEPTION);
                            taskCallBack.SetTaskItemResult(iTaskID, vmItem.StrUuid,
                                iErrCode == ErrCanceled
                                    ? RPC.CMN.emTaskResult.ER_CANCELED
                                    : backupSucceeded
                                        ? RPC.CMN.emTaskResult.ER_SUCCESS
                                        : RPC.CMN.emTaskResult.ER_FAILED,
                                backupSucceeded ? 0 : iErrCode,
                                backupSucceeded ? string.Empty : strErrInfo);
                            callbackCompleted = true;
                            // The item's progress share and the success count change only after
                            // the four item callbacks succeed. A callback failure makes the item
                            // fatal and turns its code into ErrFailed.
                            iProgress += perVmProgress;
                            taskCallBack.SetTaskCompletedSize(iTaskID, iProgress);
                            if (backupSucceeded) iSuccNum++;
                        }
                        catch (Exception ex)
                        {
                            fatalVmItemError = true;
                            callbackCompleted = false;
                            iErrCode = ErrFailed;
                            strErrInfo = "backup item callback failed: " + ex.Message;
                            CFunLog.SetFailureStep(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                                "vm-callback",
                                "failed",
                                iErrCode,
                                null,
                                "TaskCallBack.SetTaskItemResult",
                                null,
                                null,
                                ex.Message));
                        }
                        // The callback count logged is 4 when all four item calls went through and
                        // 0 otherwise. For a cancel whose callback failed, the step is logged as
                        // "skipped".
                        CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                            "vm-callback",
                            callbackCompleted ? "success" : iErrCode == ErrCanceled ? "skipped" : "failed",
                            callbackCompleted || iErrCode == ErrCanceled ? 0 : 1,
                            null,
                            "TaskCallBack.SetTaskItemResult",
                            null,
                            BackupV3StageFields(VMHelper.Logging.V3LogField.Value("callbackCount", callbackCompleted ? 4 : 0))).ToString());
                        callbackApplied = true;
                    }
                    // Failures other than cancel are captured as snapshots and counted. The first
                    // one becomes the primary failure and sets the task's error code and message.
                    // A clean item clears the chain, and a cancel leaves it untouched and
                    // uncounted.
                    if (iErrCode != 0 && iErrCode != ErrCanceled)
                    {
                        CFunLog.RecordReturn("BackupExecV3", iErrCode,
                            CFunLog.Args(iTaskID, vmItem == null ? 0 : vmItem.BackupMode, CFunLog.Mask));
                        // The failure step name follows how far the item got. No vCenter object
                        // gives "tcp-probe", a vCenter without a host gives "host-select", and
                        // anything later gives "worker-complete".
                        var failureEntry = VMHelper.Logging.V3StructuredLog.Backup.Completed(
                            vCenter == null ? "tcp-probe" : exsi == null ? "host-select" : "worker-complete",
                            "failed",
                            iErrCode,
                            "vm-execution",
                            null,
                            null,
                            null,
                            strErrInfo);
                        var schemaFailure = CFunLog.Capture(failureChain, failureEntry);
                        failureSnapshot = schemaFailure;
                        failureSnapshots.Add(schemaFailure);
                        iFailedNum++;
                        if (!primaryFailureRecorded)
                        {
                            primaryFailure = schemaFailure;
                            execVmErr = iErrCode;
                            execVmErrInfo = strErrInfo;
                            primaryFailureRecorded = true;
                        }
                    }
                    else if (iErrCode == 0)
                    {
                        CFunLog.Reset(failureChain);
                    }
                    if (!backupThreadStopped)
                    {
                        CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                            "resource-cleanup",
                            "warning",
                            1,
                            null,
                            null,
                            null,
                            null,
                            "worker still owns vCenter and path resources").ToString());
                    }
                    // The item is "failed" whenever its callbacks did not go through, even if the
                    // backup itself succeeded or was cancelled.
                    var vmTerminalStatus = !callbackCompleted
                        ? "failed"
                        : backupCancelled
                            ? "cancelled"
                            : backupSucceeded
                                ? "success"
                                : "failed";
                    // A failure identity is derived only for failed items, from the item's
                    // snapshot, code and cancel flag, and is appended to the terminal line's
                    // fields.
                    var backupFailureIdentity = vmTerminalStatus == "failed"
                        ? IdentifyBackupFailure(failureSnapshot, iErrCode, backupCancelled)
                        : null;
                    // The vm-terminal line is written only when TryMarkTerminal returns true.
                    // Failure stage and step fields are left out when there is no snapshot or no
                    // step.
                    if (itemIdentity.TryMarkTerminal())
                    {
                    CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                        "vm-terminal",
                        vmTerminalStatus,
                        vmTerminalStatus == "success" ? 0 : iErrCode,
                        "vm-finalize",
                        null,
                        vmItemWatch.ElapsedMilliseconds,
                        System.Linq.Enumerable.Concat(
                            BackupV3StageFields(
                                failureSnapshot == null ? null : VMHelper.Logging.V3LogField.Value("failureStage", "vm-execution"),
                                failureSnapshot == null || failureSnapshot.FailureStep == null ? null : VMHelper.Logging.V3LogField.Value("failureStep", failureSnapshot.FailureStep.Step),
                                VMHelper.Logging.V3LogField.Value("backupResult", backupSucceeded ? "success" : backupCancelled ? "cancelled" : "failed"),
                                VMHelper.Logging.V3LogField.Value("callbackResult", callbackCompleted ? "success" : "failed"),
                                VMHelper.Logging.V3LogField.Value("totalBytes", taskTotalSize)),
                            FailureIdentityFields(backupFailureIdentity))).ToString());
                    }
                }
                // Stops processing further VMs after a fatal item error, or when a worker may
                // still hold the connection and the path resources.
                if (fatalVmItemError || !backupThreadStopped) break;
                } // foreach vmItem
                }
            }
            catch (Exception ex)
            {
                // An exception outside the per-item handling writes a full-memory dump. It is
                // recorded as the primary failure only when no earlier failure was recorded.
                DumpHelper.CreateDump(null, CLog.GetTraceId(), DumpHelper.MiniDumpType.MiniDumpWithFullMemory);
                iErrCode = ErrFailed;
                strErrInfo = string.Format("exec v3 backup failed,unknown error, code:{0},msg:{1}", iErrCode, ex.Message);
                CLog.WriteLine(strErrInfo);
                if (!primaryFailureRecorded)
                {
                    CFunLog.SetFailureStep(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                        "worker-complete",
                        "failed",
                        iErrCode,
                        "vm-execution",
                        null,
                        null,
                        null,
                        ex.Message));
                    CFunLog.RecordReturn("BackupExecV3", iErrCode,
                        CFunLog.Args(iTaskID, CFunLog.Mask, CFunLog.Mask));
                    primaryFailure = CFunLog.Capture(failureChain);
                    failureSnapshots.Add(primaryFailure);
                    iFailedNum++;
                    execVmErr = iErrCode;
                    execVmErrInfo = strErrInfo;
                    primaryFailureRecorded = true;
                }
            }

            /////////////////////////// 设置返回值 ////////////////////////////////////////////
            RPC.CMN.emTaskResult taskResult = RPC.CMN.emTaskResult.ER_UNKNOWN;
            try
            {
                taskCallBack.SetTaskCompletedSize(iTaskID, TaskProgressTotal);
                taskCallBack.SetTaskTotalSize(iTaskID, lCompleteSize);
                // ER_FAILED needs failures and no successes, ER_PARTFAILED needs both, and
                // ER_SUCCESS needs every requested VM to succeed. For example, 3 VMs with 2
                // successes and 1 cancel counts no failure, so the result stays ER_UNKNOWN unless
                // the cancel override below applies.
                if (iFailedNum > 0 && iSuccNum == 0)
                    taskResult = RPC.CMN.emTaskResult.ER_FAILED;
                else if (iFailedNum > 0 && iSuccNum > 0)  //备份部分成功，但有失败
                    taskResult = RPC.CMN.emTaskResult.ER_PARTFAILED;
                else if (execParam != null && execParam.BackupVMs != null && iSuccNum == execParam.BackupVMs.Count)
                    taskResult = RPC.CMN.emTaskResult.ER_SUCCESS;
                RPC.CMN.emTaskStat taskStat;
                // Under the task lock, a task whose stored state is ETS_CANCELING is reported as
                // ER_CANCELED regardless of the counts above.
                lock (lockTask)
                {
                    if (m_hashTaskStatus.TryGetValue(iTaskID, out taskStat) &&
                        (int)taskStat == (int)RPC.CMN.emTaskStat.ETS_CANCELING)
                    {
                        taskResult = RPC.CMN.emTaskResult.ER_CANCELED;
                    }
                }

                CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                    "task-result",
                    "success",
                    0,
                    null,
                    "VmESXiHandler.BackupExecV3.ResolveTaskResult",
                    null,
                    null,
                    "task=" + iTaskID + ", task-result=" + taskResult + ", completed-bytes=" + lCompleteSize).ToString());
                // The primary error code and message are sent only with ER_FAILED. Partial
                // failure, cancel and unknown results are sent with 0 and empty text.
                taskCallBack.SetTaskResult(iTaskID, taskResult,
                    taskResult == RPC.CMN.emTaskResult.ER_FAILED ? execVmErr : 0,
                    taskResult == RPC.CMN.emTaskResult.ER_FAILED ? execVmErrInfo : string.Empty);
                callbackSucceeded = true;
                SetTaskStatus(iTaskID, false);
                CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                    "task-callback",
                    "success",
                    0,
                    null,
                    "TaskCallBack.SetTaskResult",
                    null,
                    BackupV3StageFields(VMHelper.Logging.V3LogField.Value("taskResult", taskResult))).ToString());
                // Memory is cleared only on the successful finalisation path, after the task has
                // been marked inactive.
                ClearMemory();
            }
            catch (Exception ex)
            {
                // A failed final callback makes the task status "failed" and becomes the primary
                // failure only when none was recorded before. The counts and the return code are
                // unchanged by it.
                callbackFailed = true;
                iErrCode = ErrFailed;
                strErrInfo = string.Format("exec v3 callback failed,unknown error, code:{0},msg:{1}", iErrCode, ex.Message);
                var callbackEntry = VMHelper.Logging.V3StructuredLog.Backup.Completed(
                    "task-callback",
                    "failed",
                    iErrCode,
                    "task-finalize",
                    "TaskCallBack.SetTaskResult",
                    null,
                    BackupV3StageFields(VMHelper.Logging.V3LogField.Value("taskResult", taskResult)),
                    ex.Message);
                CLog.WriteLine(callbackEntry.ToString());
                CFunLog.SetFailureStep(callbackEntry);
                if (primaryFailure == null) primaryFailure = CFunLog.Capture(failureChain, callbackEntry);
            }
            // The terminal status is chosen in this order: callback failure, cancel, partial
            // failure, all failed, success. For example, a cancel with one failed item still ends
            // as "cancelled".
            var exitsCancelled = taskResult == RPC.CMN.emTaskResult.ER_CANCELED;
            var exitedAbnormally = iFailedNum > 0 && iSuccNum == 0;
            var exitWithWarning = iFailedNum > 0 && iSuccNum > 0;
            var taskTerminalStatus = callbackFailed
                ? "failed"
                : exitsCancelled
                    ? "cancelled"
                    : exitWithWarning
                        ? "warning"
                        : exitedAbnormally
                            ? "failed"
                            : "success";
            // The task failure identity uses the primary item's error when one exists, otherwise
            // the current error code.
            var taskFailureIdentity = taskTerminalStatus == "failed"
                ? IdentifyBackupFailure(primaryFailure, execVmErr != 0 ? execVmErr : iErrCode, exitsCancelled)
                : null;
            // The task-terminal line is written only when TryMarkTaskTerminal returns true. Its
            // code is 0 for success or warning, ErrCanceled for a cancel, else the primary error
            // or the current code.
            if (v3Identity.TryMarkTaskTerminal())
            {
            CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(
                "task-terminal",
                taskTerminalStatus,
                taskTerminalStatus == "success" || taskTerminalStatus == "warning"
                    ? 0
                    : exitsCancelled ? ErrCanceled : execVmErr != 0 ? execVmErr : iErrCode,
                "task-finalize",
                null,
                taskStartWatch.ElapsedMilliseconds,
                System.Linq.Enumerable.Concat(
                    BackupV3StageFields(
                        primaryFailure == null ? null : VMHelper.Logging.V3LogField.Value("failureStage", primaryFailure.FailureStep != null && primaryFailure.FailureStep.Stage != null ? primaryFailure.FailureStep.Stage : "vm-execution"),
                        primaryFailure == null || primaryFailure.FailureStep == null ? null : VMHelper.Logging.V3LogField.Value("failureStep", primaryFailure.FailureStep.Step),
                        VMHelper.Logging.V3LogField.Value("successCount", iSuccNum),
                        VMHelper.Logging.V3LogField.Value("failureCount", iFailedNum),
                        VMHelper.Logging.V3LogField.Value("cancelledCount", exitsCancelled ? 1 : 0),
                        VMHelper.Logging.V3LogField.Value("totalBytes", lCompleteSize),
                        VMHelper.Logging.V3LogField.Value("callbackResult", callbackSucceeded ? "success" : "failed")),
                    FailureIdentityFields(taskFailureIdentity))).ToString());
            }
            // For partial or total failure that is not a cancel, the stored failure steps are
            // written again. The primary is skipped when every item failed, because the flush
            // below emits it with the chain.
            if (!exitsCancelled && (exitWithWarning || exitedAbnormally))
            {
                foreach (var failureSnapshot in failureSnapshots)
                {
                    if (failureSnapshot == null || (ReferenceEquals(failureSnapshot, primaryFailure) && exitedAbnormally))
                    {
                        continue;
                    }
                    if (failureSnapshot.FailureStep != null)
                    {
                        CLog.WriteLine(failureSnapshot.FailureStep.ToString());
                    }
                }
            }
            // The chain is flushed with the primary snapshot only for an abnormal, non-cancelled
            // exit that has a primary error code. Every other exit flushes the chain plainly.
            if (exitedAbnormally && !exitsCancelled && execVmErr != 0 && primaryFailure != null)
            {
                CFunLog.Flush(failureChain, primaryFailure, true);
            }
            else
            {
                CFunLog.Flush(failureChain);
            }
            // Releases the thread's logging entry and leaves the failure chain context opened at
            // the start of the method.
            CLog.ClearUp(threadId);
            failureScope.Dispose();

            // The return code follows the task counts, not the callback status. An all-failed task
            // returns the primary error, a cancelled task returns ErrCanceled, and anything else
            // returns 0.
            var backupExitCode = exitedAbnormally ? execVmErr : exitsCancelled ? ErrCanceled : 0;
            return backupExitCode;
        }
    }
}
