/*
 * Runs one restore task for a single VM and reports its progress and outcome through TaskCallBack
 * and structured V3 log entries. RestoreExecV3 validates the request and connects to the target
 * vCenter or host. It then resolves the host and its thumbprint and chooses between restoring into
 * an existing VM or creating a new one. The VhdOperater restore runs on its own thread while the
 * calling thread polls for cancellation and progress. Each failure path sets an error code, a
 * message and a failure step before throwing, so the catch blocks and the finally block can build
 * one terminal result, send the item and task callbacks, and hand the outcome to
 * VmRestoreTaskLogFinalizer.
 */
using CSharpRPC;
using NetConnClr;
using RPC.CMN;
using RPC.TASK;
using RPC.VM;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Configuration.Install;
using System.Net;
using System.Threading;
using System.Diagnostics;

using VMM65;
using System.Linq;
using VMCommon;
using VMHelper.Logging;
using VMHelper.Identity;
using VMHelper.Restore;
namespace UtilService
{
    public partial class VmESXiHandler : RpcVMWareOperator.Iface, RpcVMWareOperator.ISync
    {
        /// <summary>
        /// Returns the final value of failureError. That is 0 on success and 4300 on cancellation.
        /// On failure it is the step's own code, or 4220 when no code was set before the exception.
        /// When a restore succeeds but a result callback throws, it is also 4220. A cleanup problem
        /// such as a lingering worker adds text to the reported message but does not change the
        /// code.
        /// </summary>
        public int RestoreExecV3(int iTaskID, VMRestoreExecParam execParam)
        {
            // A null request still gets a log context with start time 0. ValidateRestoreExecV3
            // then reports the null request as a validation failure.
            long iStartTime = execParam == null ? 0 : execParam.IStartTime;
            // The start time passes through IPAddress.NetworkToHostOrder before CLog uses it, so
            // callers are expected to send it in network byte order.
            CLog.Init(IPAddress.NetworkToHostOrder(iStartTime), iTaskID, "Restore");
            // The captured BuildId, ComponentSetId, Components and Diagnostics feed the run
            // identity and the opening log entries below.
            var buildIdentity = RestoreBuildInfo.Capture(System.AppDomain.CurrentDomain.BaseDirectory, "1.0.0", "local", "0722628f7e0d");
            var machineIdentity = ClientMachineIdentityProvider.CreateDefault().Capture();
            // The schema version 2 here matches the schemaVersion field logged in startFields.
            // Each call gets a fresh run id.
            var runIdentity = new RestoreV3RunIdentity(2, RestoreV3IdentityHasher.NewRunId(), buildIdentity.BuildId, buildIdentity.ComponentSetId);
            var logContext = new RestoreV3LogContext(iTaskID, null, runIdentity);
            // Its elapsed milliseconds are handed to VmRestoreTaskLogFinalizer.Complete as the
            // task duration.
            var taskWatch = Stopwatch.StartNew();
            var startFields = new List<V3LogField> { V3LogField.Value("schemaVersion", 2), V3LogField.Value("runId", runIdentity.Snapshot().RunId), V3LogField.Value("buildId", buildIdentity.BuildId), V3LogField.Value("componentSetId", buildIdentity.ComponentSetId), V3LogField.Value("task", iTaskID), V3LogField.Value("componentCount", buildIdentity.Components.Count), V3LogField.Value("componentVersions", string.Join(";", buildIdentity.Components.Select(component => component.Name + "@" + (string.IsNullOrWhiteSpace(component.FileVersion) ? "none" : component.FileVersion)))) };
            // A null machine identity, or one whose status is not Complete, is logged as a warning
            // with code 0 and does not stop the task.
            CLog.WriteLine(V3StructuredLog.Restore.Completed("machine-identity", machineIdentity != null && machineIdentity.Status == MachineIdentityStatus.Complete ? "success" : "warning", 0, "task-initialize", null, null, MachineIdentityFields(machineIdentity), null).ToString());
            CLog.WriteLine(V3StructuredLog.Restore.Started("run-created", "task-initialize", null, startFields, null).ToString());
            // The gate's TryEnterItem and TryEnterTask decide, in the finally block, whether the
            // item and task result callbacks are sent.
            var callbackGate = new VmRestoreTerminalCallbackGate();
            // Each build diagnostic becomes a warning entry naming its component. Diagnostics
            // never fail the task.
            foreach (var diagnostic in buildIdentity.Diagnostics)
            {
                CLog.WriteLine(V3StructuredLog.Restore.Completed("restore-operation", "warning", 0, null, null, null, new V3LogField[] { V3LogField.Value("runId", runIdentity.Snapshot().RunId), V3LogField.Value("task", iTaskID), V3LogField.Value("component", diagnostic.ComponentName) }, diagnostic.Message).ToString());
            }
            // The failure chain collects CFunLog records from this thread and from the worker
            // thread. failureScope stays open until the last cleanup action passed to
            // VmRestoreTaskLogFinalizer.Complete disposes it.
            var failureChain = CFunLog.CreateContext(CFunLog.ReadConfiguredMode());
            var failureScope = CFunLog.BeginContext(failureChain);
            int tid = Thread.CurrentThread.ManagedThreadId;
            // Any entry left for this thread id is removed before Add registers this task's method
            // name. The entry is cleared again through CLog.ClearUp(tid) at the end.
            CLog.dicMethods.Remove(tid);
            CLog.dicMethods.Add(tid, "restore" + tid);
            // All state, size and result reports for this task go through this one callback
            // client.
            TaskCallBack taskCallBack = new TaskCallBack("127.0.0.1", 9078);
            CvCenter vCenter = null;
            VhdOperater vhdOperater = null;
            Thread restoreThread = null;
            // This starts as true so that a failure before any worker thread exists still lets the
            // finally block disconnect and call ClearMemory. It becomes false only when a started
            // worker may still be running.
            bool workerCompleted = true;
            // Once set, the finally block releases the task status with SetTaskStatus(false) and
            // rechecks IsCancel.
            bool taskTransactionStarted = false;
            // This is set only after the item was reported as Running, so an item result is sent
            // only for an item that was announced.
            bool itemTransactionStarted = false;
            // True only when the worker finished with code 0. A late cancellation or a failed
            // result callback can reset it to false.
            bool notificationSuccess = false;
            bool itemCallbackSent = false;
            bool taskCallbackSent = false;
            // Set when a result callback throws. It can turn an otherwise successful restore into
            // a 4220 failure.
            bool notificationFailure = false;
            int failureError = 0;
            string failureInfo = string.Empty;
            // failureStage and failureStep always name the step in progress. The finally block
            // copies them before reusing them for cleanup steps.
            string failureStage = "task-initialize";
            string failureStep = "run-created";
            string workerName = null;
            string failureType = null;
            VMRestoreMachineExecItem currentItem = null;
            // This holds the structured entry of the step that failed. When set, its Stage and
            // Step take precedence over the copied stage and step for the terminal log and the
            // failure signature.
            V3StructuredLogEntry failureStepV3 = null;
            try
            {
                failureStage = "task-initialize";
                failureStep = "request-check";
                // The task is marked busy before anything else. SetTaskStatus(iTaskID, false) in
                // the finally block undoes it whenever taskTransactionStarted is set.
                SetTaskStatus(iTaskID, true);
                taskTransactionStarted = true;
                taskCallBack.SetTaskStat(iTaskID, emTaskStat.emTaskStat_Running);
                // Total sizes are 100 here and for the item, so every completed size reported
                // later reads as a percentage.
                taskCallBack.SetTaskTotalSize(iTaskID, 100);
                // currentItem can be set even when validation fails. The item is then announced,
                // so the failure is also reported as that item's result.
                string validationMessage = ValidateRestoreExecV3(execParam, out currentItem);
                if (currentItem != null && !string.IsNullOrWhiteSpace(currentItem.StrSrcUuid))
                {
                    taskCallBack.SetTaskItemStat(iTaskID, currentItem.StrSrcUuid, emTaskStat.emTaskStat_Running);
                    taskCallBack.SetTaskItemTotalSize(iTaskID, currentItem.StrSrcUuid, 100);
                    itemTransactionStarted = true;
                }
                if (!string.IsNullOrEmpty(validationMessage))
                {
                    // Validation failures use error code 2 and are recorded against
                    // ValidateRestoreExecV3 with a masked argument.
                    failureError = 2;
                    failureInfo = validationMessage;
                    failureStepV3 = V3StructuredLog.Restore.Completed(failureStep, "failed", failureError, failureStage, null, null, null, validationMessage);
                    CFunLog.SetFailureStep(failureStepV3);
                    CFunLog.RecordReturn(nameof(ValidateRestoreExecV3), failureError, CFunLog.Args(CFunLog.Mask));
                    throw new InvalidOperationException(failureInfo);
                }
                CLog.WriteLine(V3StructuredLog.Restore.Completed(failureStep, "success", 0).ToString());
                // Cancellation is checked once before any connection is made. After this point it
                // is only checked again while the worker runs and in the finally block.
                if (IsCancel(iTaskID))
                {
                    failureError = 4300;
                    failureInfo = "task has been canceled";
                    throw new OperationCanceledException(failureInfo);
                }

                failureStage = "target-discovery";
                failureStep = "target-discovery";
                CLog.WriteLine(V3StructuredLog.Restore.Started(failureStep, failureStage).ToString());

                failureStep = "target-connect";
                vCenter = new CvCenter();
                // connect returns a nonzero code on failure. That code becomes failureError and
                // the message comes from vCenter's error info.
                failureError = vCenter.connect(
                    currentItem.StrTargetVCenterIP,
                    currentItem.StrTargetVCenterUserName,
                    currentItem.StrTargetVCenterPassword,
                    currentItem.ITargetVCenterPort);
                if (failureError != 0)
                {
                    failureInfo = vCenter.GetErrorInfo().GetErrorInfo();
                    failureStepV3 = V3StructuredLog.Restore.Completed(failureStep, "failed", failureError, failureStage, "CvCenter.connect", null, new V3LogField[] { V3LogField.Value("targetAddress", currentItem.StrTargetVCenterIP), V3LogField.Value("port", currentItem.ITargetVCenterPort) }, failureInfo);
                    CFunLog.SetFailureStep(failureStepV3);
                    // Only the port is recorded as-is. The other three connect arguments are
                    // passed as CFunLog.Mask.
                    CFunLog.RecordFailure("CvCenter.connect", failureError, failureInfo,
                        null,
                        CFunLog.Args(CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, currentItem.ITargetVCenterPort));
                    throw new InvalidOperationException(failureInfo);
                }
                CLog.WriteLine(V3StructuredLog.Restore.Completed(failureStep, "success", 0, null, "CvCenter.connect", null, new V3LogField[] { V3LogField.Value("runId", runIdentity.Snapshot().RunId), V3LogField.Value("task", iTaskID), V3LogField.Value("targetAddress", currentItem.StrTargetVCenterIP), V3LogField.Value("port", currentItem.ITargetVCenterPort) }).ToString());

                failureStep = "host-discovery";
                // A host count of zero or less is a failure. The code comes from vCenter's error
                // info, with 4208 substituted when that info reports 0.
                int hostCount = vCenter.ListEsxiHost(currentItem.StrTargetVHostIP, false, true);
                if (hostCount <= 0)
                {
                    failureError = vCenter.GetErrorInfo().GetErrorCode();
                    if (failureError == 0) failureError = 4208;
                    failureInfo = vCenter.GetErrorInfo().GetErrorInfo();
                    failureStepV3 = V3StructuredLog.Restore.Completed(failureStep, "failed", failureError, failureStage, "CvCenter.ListEsxiHost", null, null, failureInfo);
                    CFunLog.SetFailureStep(failureStepV3);
                    CFunLog.RecordFailure("CvCenter.ListEsxiHost", failureError, failureInfo, null, CFunLog.Args(CFunLog.Mask));
                    throw new InvalidOperationException(failureInfo);
                }
                CLog.WriteLine(V3StructuredLog.Restore.Completed(failureStep, "success", 0, null, "CvCenter.ListEsxiHost", null, new V3LogField[] { V3LogField.Value("runId", runIdentity.Snapshot().RunId), V3LogField.Value("task", iTaskID), V3LogField.Value("hostCount", hostCount) }).ToString());
                // Even after a successful listing, the named host may be absent. A null result is
                // reported under the same host-discovery step with code 4208.
                CvExsi exsi = vCenter.GetExsi(currentItem.StrTargetVHostIP);
                if (exsi == null)
                {
                    failureError = 4208;
                    failureInfo = "target host does not exist";
                    failureStepV3 = V3StructuredLog.Restore.Completed(failureStep, "failed", failureError, failureStage, "CvCenter.ListEsxiHost", null, null, failureInfo);
                    CFunLog.SetFailureStep(failureStepV3);
                    throw new InvalidOperationException(failureInfo);
                }

                failureStep = "thumbprint-resolve";
                string thumbprint = string.Empty;
                // GetThumbprint fills thumbprint through ref and returns a code. The API name
                // logged depends on m_bvCenter, so it is CvCenter on a vCenter connection and
                // CvExsi otherwise.
                failureError = GetThumbprint(vCenter, exsi, ref thumbprint);
                if (failureError != 0)
                {
                    failureInfo = "failed to get host thumbprint";
                    failureStepV3 = V3StructuredLog.Restore.Completed(failureStep, "failed", failureError, failureStage, vCenter.m_bvCenter ? "CvCenter.GetThumbprint" : "CvExsi.GetThumbprint", null, null, failureInfo);
                    CFunLog.SetFailureStep(failureStepV3);
                    throw new InvalidOperationException(failureInfo);
                }
                CLog.WriteLine(V3StructuredLog.Restore.Completed(failureStep, "success", 0, null, vCenter.m_bvCenter ? "CvCenter.GetThumbprint" : "CvExsi.GetThumbprint", null, new V3LogField[] { V3LogField.Value("runId", runIdentity.Snapshot().RunId), V3LogField.Value("task", iTaskID) }).ToString());

                // The operator shares this method's vCenter connection and host, which is why the
                // finally block does not disconnect while the worker may still be using it.
                vhdOperater = new VhdOperater(vCenter.GetConnect(), exsi, null, null);
                vhdOperater.SetTID(tid);
                vhdOperater.SetCallBack(null, iTaskID);
                vhdOperater.SetRestoreLogContext(logContext);
                vhdOperater.SetWeight(100);
                // An empty disk list reaches the case seed as SelectedDiskIds = null.
                var restoreDisks = BuildRestoreExecV3Disks(VmRestoreExecV3Policy.NormalizeOptional(currentItem.VecTargetDisks));
                var versionPaths = BuildRestoreExecV3PointPaths(currentItem);
                // The restore point is the last entry of versionPaths. An empty list would throw
                // ArgumentOutOfRangeException here, which the general catch turns into code 4220.
                string currentPointPath = versionPaths[versionPaths.Count - 1];

                failureStage = "restore-execution";
                failureStep = "vm-start";
                CLog.WriteLine(V3StructuredLog.Restore.Started(failureStep, failureStage, null, new V3LogField[] { V3LogField.Value("runId", runIdentity.Snapshot().RunId), V3LogField.Value("task", iTaskID), V3LogField.Value("vmUuid", currentItem.StrSrcUuid), V3LogField.Value("vmName", currentItem.StrSrcName) }).ToString());
                failureStep = "route-select";
                bool createNew = currentItem.BIsNew;
                // PlannedPaidSdk is only a default. TrySelect overwrites it when a new VM is
                // created, and the existing-VM path never reads it.
                var newVmRoute = VmRestoreNewVmRoute.PlannedPaidSdk;
                CVirtualMachine existingVm = null;
                if (!createNew)
                {
                    // The existing VM is looked up by real UUID and name. DecideOriginalVm
                    // combines whether it was found with the host's error code.
                    existingVm = exsi.GetSpecificVirtualMachine(currentItem.StrSrcRealUuid, currentItem.StrSrcName);
                    var originalDecision = VmRestoreExecV3Policy.DecideOriginalVm(existingVm != null, exsi.GetErrorInfo().GetErrorCode());
                    // A connection-state failure during the lookup stops the task with code 4268
                    // instead of falling back to creating a VM.
                    if (originalDecision == VmRestoreOriginalVmDecision.ConnectionStateFailure)
                    {
                        failureError = 4268;
                        failureInfo = exsi.GetErrorInfo().GetErrorInfo();
                        failureStepV3 = V3StructuredLog.Restore.Completed("route-select", "failed", failureError, failureStage, "CvExsi.GetSpecificVirtualMachine", null, null, failureInfo);
                        CFunLog.SetFailureStep(failureStepV3);
                        CFunLog.RecordFailure("CvExsi.GetSpecificVirtualMachine", failureError, failureInfo, null, CFunLog.Args(CFunLog.Mask, CFunLog.Mask));
                        throw new InvalidOperationException(failureInfo);
                    }
                    // A missing original VM switches the restore to the new-VM path. The source
                    // name then becomes the target name.
                    if (originalDecision == VmRestoreOriginalVmDecision.ExistVmMissingFallbackToNew)
                    {
                        createNew = true;
                        CLog.WriteLine(V3StructuredLog.Restore.Completed("route-select", "success", 0, null, null, null, null, "decision=missing-vm-fallback").ToString());
                    }
                    else
                    {
                        CLog.WriteLine(V3StructuredLog.Restore.Completed("route-select", "success", 0, null, "CvExsi.GetSpecificVirtualMachine", null, null, "decision=existing-vm").ToString());
                    }
                }
                else
                {
                    CLog.WriteLine(V3StructuredLog.Restore.Completed("route-select", "success", 0, null, null, null, null, "decision=requested-new-vm").ToString());
                }
                // When BIsNew is false but the VM was missing, the new VM takes StrSrcName. When
                // BIsNew is true, it takes StrTargetName.
                string targetName = createNew && !currentItem.BIsNew ? currentItem.StrSrcName : currentItem.StrTargetName;
                if (createNew)
                {
                    failureStep = "provider-select";
                    // These checks run only on the new-VM path. Each failure has its own code:
                    // 4223 for the name, 4252 for the datastore, 4265 for CPU, 4266 for memory and
                    // 4218 for the route.
                    if (string.IsNullOrWhiteSpace(targetName))
                    {
                        failureError = 4223;
                        failureInfo = "target VM name is required";
                        failureStepV3 = V3StructuredLog.Restore.Completed(failureStep, "failed", failureError, failureStage, null, null, null, failureInfo);
                        CFunLog.SetFailureStep(failureStepV3);
                        throw new InvalidOperationException(failureInfo);
                    }
                    if (string.IsNullOrWhiteSpace(currentItem.StrTargetStorage))
                    {
                        failureError = 4252;
                        failureInfo = "target datastore is required";
                        failureStepV3 = V3StructuredLog.Restore.Completed(failureStep, "failed", failureError, failureStage, null, null, null, failureInfo);
                        CFunLog.SetFailureStep(failureStepV3);
                        throw new InvalidOperationException(failureInfo);
                    }
                    // A CPU or memory request of 0 or less skips its capacity check. For example,
                    // 8 cores requested on a host whose m_cpus is 4 fails with 4265.
                    if (currentItem.ITargetCpuCore > 0 && currentItem.ITargetCpuCore > exsi.m_cpus)
                    {
                        failureError = 4265;
                        failureInfo = "CPU count exceeds host capacity";
                        failureStepV3 = V3StructuredLog.Restore.Completed(failureStep, "failed", failureError, failureStage, null, null, null, failureInfo);
                        CFunLog.SetFailureStep(failureStepV3);
                        throw new InvalidOperationException(failureInfo);
                    }
                    if (currentItem.ITargetMemorySize > 0 && currentItem.ITargetMemorySize > exsi.m_memories)
                    {
                        failureError = 4266;
                        failureInfo = "memory exceeds host capacity";
                        failureStepV3 = V3StructuredLog.Restore.Completed(failureStep, "failed", failureError, failureStage, null, null, null, failureInfo);
                        CFunLog.SetFailureStep(failureStepV3);
                        throw new InvalidOperationException(failureInfo);
                    }
                    // The route depends on the host's m_bFree flag and the PaidRestoreVmConfigMode
                    // app setting. routeError becomes the failure message when no route can be
                    // chosen.
                    if (!VmRestoreNewVmRouteSelector.TrySelect(
                        exsi.m_bFree,
                        ConfigurationManager.AppSettings["PaidRestoreVmConfigMode"],
                        out newVmRoute,
                        out string routeError))
                    {
                        failureError = 4218;
                        failureInfo = routeError;
                        failureStepV3 = V3StructuredLog.Restore.Completed(failureStep, "failed", failureError, failureStage, null, null, null, routeError);
                        CFunLog.SetFailureStep(failureStepV3);
                        throw new InvalidOperationException(failureInfo);
                    }
                    CLog.WriteLine(V3StructuredLog.Restore.Completed(failureStep, "success", 0, null, null, null, null, "route=" + newVmRoute).ToString());
                }
                else
                {
                    // The existing VM is given the source UUID before the worker restores into it.
                    existingVm.SetUUid(currentItem.StrSrcUuid);
                }
                // For a vCenter target the server UUID is vCenter's device UUID, otherwise the
                // host's hardware UUID. An existing VM reports 0 CPU and memory and keeps its own
                // name, falling back to the source name when that is blank.
                vhdOperater.SetRestoreCaseSeed(new VMHelper.Restore.RestoreV3CaseSeed
                {
                    RestoreKind = createNew ? "NewVm" : "ExistVm",
                    SourceVmUuid = currentItem.StrSrcUuid,
                    RestorePointId = currentItem.StrBackuptime,
                    TargetServerUuid = vCenter.m_bvCenter ? vCenter.m_strDevUUid : exsi.HostHardwareUuid,
                    TargetHostUuid = exsi.HostHardwareUuid,
                    TargetVmName = createNew
                        ? targetName
                        : (string.IsNullOrWhiteSpace(existingVm.m_strName) ? currentItem.StrSrcName : existingVm.m_strName),
                    RequestedCpu = createNew ? currentItem.ITargetCpuCore : 0,
                    RequestedMemory = createNew ? currentItem.ITargetMemorySize : 0,
                    SelectedDiskIds = restoreDisks.Count == 0
                        ? null
                        : restoreDisks.Select(disk => disk.strUUid).ToArray()
                });
                // The worker name labels the dispatch, completion and failure records. Only
                // PaidSdkLegacy maps to RestoreNewVmLegacy, and every other new-VM route maps to
                // RestoreNewVmPlanned.
                workerName = createNew
                    ? (newVmRoute == VmRestoreNewVmRoute.PaidSdkLegacy
                        ? nameof(VhdOperater.RestoreNewVmLegacy)
                        : nameof(VhdOperater.RestoreNewVmPlanned))
                    : nameof(VhdOperater.RestoreExistVirtualMachine);
                CLog.WriteLine(V3StructuredLog.Restore.Completed("route-select", "success", 0, null, null, null, new V3LogField[] { V3LogField.Value("runId", runIdentity.Snapshot().RunId), V3LogField.Value("task", iTaskID), V3LogField.Value("restoreKind", createNew ? "NewVm" : "ExistVm"), V3LogField.Value("worker", workerName) }).ToString());
                // The provider is logged as FreeSsh or PaidSdk from m_bFree. Existing-VM restores
                // log the route as ExistVm.
                CLog.WriteLine(V3StructuredLog.Restore.Completed("provider-select", "success", 0, null, null, null, new V3LogField[] { V3LogField.Value("runId", runIdentity.Snapshot().RunId), V3LogField.Value("task", iTaskID), V3LogField.Value("provider", exsi.m_bFree ? "FreeSsh" : "PaidSdk"), V3LogField.Value("route", createNew ? newVmRoute.ToString() : "ExistVm") }).ToString());

                // The worker thread writes these two captured locals. They are read only after the
                // wait below returns.
                int workerError = 0;
                string workerErrorInfo = string.Empty;
                restoreThread = new Thread(() =>
                {
                    // Opening a scope on the same failureChain puts the worker's CFunLog records
                    // in the chain that CFunLog.Capture reads after the wait.
                    using (CFunLog.BeginContext(failureChain))
                    {
                        try
                        {
                            if (createNew)
                            {
                                if (newVmRoute == VmRestoreNewVmRoute.PaidSdkLegacy)
                                {
                                    // Only the legacy route receives restoreDisks. The planned
                                    // route does not take a disk list.
                                    workerError = vhdOperater.RestoreNewVmLegacy(
                                        exsi,
                                        thumbprint,
                                        currentItem.StrSrcUuid,
                                        targetName,
                                        currentItem.StrTargetStorage,
                                        currentPointPath,
                                        versionPaths,
                                        restoreDisks,
                                        currentItem.ITargetCpuCore,
                                        currentItem.ITargetMemorySize,
                                        currentItem.BackupStorage.StrUserName,
                                        currentItem.BackupStorage.StrPassword);
                                }
                                else if (newVmRoute >= VmRestoreNewVmRoute.PlannedPaidSdk && newVmRoute < VmRestoreNewVmRoute.PaidSdkLegacy)
                                {
                                    // Routes from PlannedPaidSdk up to, but not including,
                                    // PaidSdkLegacy come here. This range check depends on the
                                    // enum's numeric order.
                                    workerError = vhdOperater.RestoreNewVmPlanned(
                                        exsi,
                                        thumbprint,
                                        currentItem.StrSrcUuid,
                                        targetName,
                                        currentItem.StrTargetStorage,
                                        currentPointPath,
                                        versionPaths,
                                        currentItem.ITargetCpuCore,
                                        currentItem.ITargetMemorySize,
                                        currentItem.BackupStorage.StrUserName,
                                        currentItem.BackupStorage.StrPassword);
                                }
                                else
                                {
                                    // A route outside the known range fails inside the worker with
                                    // 4218 instead of throwing.
                                    workerError = 4218;
                                }
                            }
                            else
                            {
                                // An existing VM is restored with CPU and memory passed as 0, and
                                // the host's m_bFree flag is passed on.
                                workerError = vhdOperater.RestoreExistVirtualMachine(
                                    existingVm,
                                    thumbprint,
                                    currentPointPath,
                                    versionPaths,
                                    restoreDisks,
                                    0,
                                    0,
                                    currentItem.BackupStorage.StrUserName,
                                    currentItem.BackupStorage.StrPassword,
                                    exsi.m_bFree);
                            }
                            if (workerError != 0)
                            {
                                var info = vhdOperater.GetErrorInfo();
                                // A null error info leaves the message empty. The check after the
                                // wait then substitutes "restore failed".
                                workerErrorInfo = info == null ? string.Empty : info.GetErrorInfo();
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception in the worker never leaves the thread. It becomes code
                            // 4220 with the exception message and is recorded under the worker
                            // name.
                            workerError = 4220;
                            workerErrorInfo = ex.Message;
                            CFunLog.RecordFailure(workerName, workerError, ex.Message, null, CFunLog.Args(CFunLog.Mask));
                        }
                    }
                });
                failureStep = "worker-dispatch";
                CLog.WriteLine(V3StructuredLog.Restore.Started(failureStep, null, "VhdOperater." + workerName, new V3LogField[] { V3LogField.Value("runId", runIdentity.Snapshot().RunId), V3LogField.Value("task", iTaskID), V3LogField.Value("worker", workerName) }).ToString());
                restoreThread.Start();
                // The waiter polls IsCancel and calls SetStatus(5) on the operator when
                // cancellation is seen. The two time spans, 2 seconds and 2 minutes, are passed to
                // the waiter. Progress is forwarded only when positive and is capped at 99, so 150
                // reports 99 and 0 reports nothing; the finally block sends 100.
                var workerWait = VmExecV3WorkerWaiter.Wait(
                    restoreThread,
                    () => IsCancel(iTaskID),
                    () => vhdOperater.SetStatus(5),
                    _ =>
                    {
                        int workerProgress = vhdOperater.GetProgress();
                        if (workerProgress > 0)
                        {
                            taskCallBack.SetTaskCompletedSize(iTaskID, Math.Min(99, workerProgress));
                        }
                    },
                    TimeSpan.FromSeconds(2),
                    TimeSpan.FromMinutes(2));
                // Completed false means the thread may still hold the connection. The finally
                // block then skips disconnect and ClearMemory and reports the task as interrupted.
                workerCompleted = workerWait.Completed;
                failureStep = "worker-complete";
                // Timeout takes precedence over cancellation, which takes precedence over the
                // worker's own code. So a worker returning 7 after a timeout is recorded as 4336.
                workerError = workerWait.TimedOut
                    ? 4336
                    : workerWait.CancellationRequested ? 4300 : workerError;
                if (workerWait.TimedOut)
                {
                    failureError = 4336;
                    failureInfo = "restore worker did not stop before timeout";
                    failureStepV3 = V3StructuredLog.Restore.Completed(failureStep, "failed", failureError, failureStage, "VhdOperater." + workerName, null, null, failureInfo);
                    CFunLog.SetFailureStep(failureStepV3);
                    throw new TimeoutException(failureInfo);
                }
                if (workerWait.CancellationRequested)
                {
                    failureError = 4300;
                    failureInfo = "task has been canceled";
                    CLog.WriteLine(V3StructuredLog.Restore.Completed(failureStep, "cancelled", failureError, null, "VhdOperater." + workerName).ToString());
                    throw new OperationCanceledException(failureInfo);
                }
                if (workerError != 0)
                {
                    failureError = workerError;
                    failureInfo = string.IsNullOrWhiteSpace(workerErrorInfo) ? "restore failed" : workerErrorInfo;
                    // When the worker recorded its own failure step in the chain, that step is
                    // kept. Otherwise a generic failed entry for the worker is built.
                    var workerFailure = CFunLog.Capture(failureChain, null);
                    failureStepV3 = workerFailure == null
                        ? V3StructuredLog.Restore.Completed(failureStep, "failed", failureError, failureStage, "VhdOperater." + workerName, null, null, failureInfo)
                        : workerFailure.FailureStep;
                    CFunLog.SetFailureStep(failureStepV3);
                    throw new InvalidOperationException(failureInfo);
                }
                CLog.WriteLine(V3StructuredLog.Restore.Completed(failureStep, "success", 0, null, "VhdOperater." + workerName, null, new V3LogField[] { V3LogField.Value("runId", runIdentity.Snapshot().RunId), V3LogField.Value("task", iTaskID), V3LogField.Value("worker", workerName) }).ToString());
                // Success is reached only here. Clearing the error and message lets the finally
                // block report code 0.
                notificationSuccess = true;

                failureError = 0;
                failureInfo = string.Empty;
            }
            catch (OperationCanceledException ex)
            {
                failureType = ex.GetType().Name;
                // A code set before the throw is kept. Only an unset code falls back to 4300 for
                // cancellation or 4220 for any other exception, and the type name is recorded for
                // the failure signature.
                if (failureError == 0) failureError = 4300;
                if (string.IsNullOrWhiteSpace(failureInfo)) failureInfo = ex.Message;
            }
            catch (Exception ex)
            {
                failureType = ex.GetType().Name;
                if (failureError == 0) failureError = 4220;
                if (string.IsNullOrWhiteSpace(failureInfo)) failureInfo = ex.Message;
            }
            finally
            {
                // The failing stage and step are copied before the finally block reuses
                // failureStage and failureStep for its own cleanup steps.
                string taskFailureStage = failureStage;
                string taskFailureStep = failureStep;
                // A thread still alive at this point overrides whatever the waiter reported, so
                // resources stay with the worker.
                if (restoreThread != null && restoreThread.IsAlive) workerCompleted = false;
                // && binds tighter than ||. A cancel flag seen after the task started therefore
                // turns even a successful restore into a cancelled one with code 4300.
                bool finalCancel = failureError == 4300 || taskTransactionStarted && IsCancel(iTaskID);
                if (finalCancel)
                {
                    notificationSuccess = false;
                    failureError = 4300;
                    if (string.IsNullOrWhiteSpace(failureInfo)) failureInfo = "task has been canceled";
                }
                var cleanupErrors = new List<string>();

                failureStep = "target-disconnect";
                if (!workerCompleted)
                {
                    cleanupErrors.Add("worker still owns vCenter and path resources");
                }
                // Disconnect runs only after the worker stopped. A disconnect exception is
                // collected as a cleanup error, not thrown.
                if (workerCompleted && vCenter != null)
                {
                    try
                    {
                        vCenter.disconnect();
                        CLog.WriteLine(V3StructuredLog.Restore.Completed(failureStep, "success", 0, null, "CvCenter.disconnect", null, new V3LogField[] { V3LogField.Value("runId", runIdentity.Snapshot().RunId), V3LogField.Value("task", iTaskID) }).ToString());
                    }
                    catch (Exception ex) { cleanupErrors.Add("vCenter cleanup: " + ex.Message); }
                }
                if (cleanupErrors.Count > 0)
                {
                    string cleanupMessage = string.Join("; ", cleanupErrors);
                    CLog.WriteLine(V3StructuredLog.Restore.Completed("resource-cleanup", "warning", 1, null, null, null, null, cleanupMessage).ToString());
                    // Cleanup text is appended to the message. For example, "restore failed"
                    // becomes "restore failed; cleanup: worker still owns vCenter and path
                    // resources", and an empty message becomes "cleanup: ..." alone.
                    failureInfo = (string.IsNullOrWhiteSpace(failureInfo) ? "cleanup: " : failureInfo + "; cleanup: ") + cleanupMessage;
                }

                // currentItem is non-null whenever itemTransactionStarted is set. The gate lets
                // this callback block run at most as the gate allows, once per call here.
                if (itemTransactionStarted && callbackGate.TryEnterItem())
                {
                    failureStage = "vm-finalize";
                    failureStep = "vm-callback";
                    try
                    {
                        taskCallBack.SetTaskItemCompletedSize(iTaskID, currentItem.StrSrcUuid, 100);
                        taskCallBack.SetTaskItemStat(iTaskID, currentItem.StrSrcUuid, emTaskStat.emTaskStat_End);
                        // The result is Canceled first, then Successed, then Failed. The code is 0
                        // on success, but the message can still carry cleanup text.
                        taskCallBack.SetTaskItemResult(iTaskID, currentItem.StrSrcUuid, finalCancel ? emTaskResult.emTaskResult_Canceled : notificationSuccess ? emTaskResult.emTaskResult_Successed : emTaskResult.emTaskResult_Failed, notificationSuccess ? 0 : failureError, failureInfo);
                        itemCallbackSent = true;
                        CLog.WriteLine(V3StructuredLog.Restore.Completed(failureStep, "success", 0, null, "TaskCallBack.SetTaskItemResult", null, new V3LogField[] { V3LogField.Value("runId", runIdentity.Snapshot().RunId), V3LogField.Value("task", iTaskID) }).ToString());
                    }
                    catch (Exception ex)
                    {
                        // A failing callback is logged and marked, never rethrown, so the task
                        // callback and status release still run.
                        notificationFailure = true;
                        failureType = ex.GetType().Name;
                        failureStepV3 = V3StructuredLog.Restore.Completed(failureStep, "failed", 1, failureStage, "TaskCallBack.SetTaskItemResult", null, null, ex.Message);
                        CFunLog.SetFailureStep(failureStepV3);
                        CFunLog.RecordFailure("TaskCallBack.SetTaskItemResult", 1, ex.Message, null, CFunLog.Args(iTaskID, CFunLog.Mask));
                        CLog.WriteLine(V3StructuredLog.Restore.Completed(failureStep, "warning", 1, null, "TaskCallBack.SetTaskItemResult", null, null, ex.Message).ToString());
                    }
                }
                // The VM terminal entry prefers the failed entry's own stage and step and falls
                // back to the copies taken at the start of the finally block.
                var vmTerminalFields = new List<V3LogField>();
                if (currentItem != null) vmTerminalFields.Add(V3LogField.Value("vmUuid", currentItem.StrSrcUuid));
                if (failureStepV3 != null)
                {
                    string vmFailureStage = string.IsNullOrWhiteSpace(failureStepV3.Stage) ? taskFailureStage : failureStepV3.Stage;
                    string vmFailureStep = string.IsNullOrWhiteSpace(failureStepV3.Step) ? taskFailureStep : failureStepV3.Step;
                    if (!string.IsNullOrWhiteSpace(vmFailureStage))
                    {
                        vmTerminalFields.Add(V3LogField.Value("failureStage", vmFailureStage));
                    }
                    vmTerminalFields.Add(V3LogField.Value("failureStep", vmFailureStep));
                }
                CLog.WriteLine(V3StructuredLog.Restore.Completed("vm-terminal", notificationSuccess ? "success" : finalCancel ? "cancelled" : "failed", notificationSuccess ? 0 : failureError, "vm-finalize", null, null, vmTerminalFields, notificationSuccess ? null : failureInfo).ToString());
                // The task result uses the same Canceled, Successed, Failed order as the item
                // result.
                if (callbackGate.TryEnterTask())
                {
                    failureStage = "task-finalize";
                    failureStep = "task-callback";
                    try
                    {
                        taskCallBack.SetTaskCompletedSize(iTaskID, 100);
                        taskCallBack.SetTaskResult(iTaskID, finalCancel ? emTaskResult.emTaskResult_Canceled : notificationSuccess ? emTaskResult.emTaskResult_Successed : emTaskResult.emTaskResult_Failed, notificationSuccess ? 0 : failureError, failureInfo);
                        taskCallbackSent = true;
                        CLog.WriteLine(V3StructuredLog.Restore.Completed(failureStep, "success", 0, null, "TaskCallBack.SetTaskResult", null, new V3LogField[] { V3LogField.Value("runId", runIdentity.Snapshot().RunId), V3LogField.Value("task", iTaskID) }).ToString());
                    }
                    catch (Exception ex)
                    {
                        notificationFailure = true;
                        failureType = ex.GetType().Name;
                        failureStepV3 = V3StructuredLog.Restore.Completed(failureStep, "failed", 1, failureStage, "TaskCallBack.SetTaskResult", null, null, ex.Message);
                        CFunLog.SetFailureStep(failureStepV3);
                        CFunLog.RecordFailure("TaskCallBack.SetTaskResult", 1, ex.Message, null, CFunLog.Args(iTaskID, CFunLog.Mask));
                        CLog.WriteLine(V3StructuredLog.Restore.Completed(failureStep, "warning", 1, null, "TaskCallBack.SetTaskResult", null, null, ex.Message).ToString());
                    }
                }
                if (taskTransactionStarted)
                {
                    // The busy status set at the start is released even on failure. An exception
                    // here is only logged as a cleanup warning.
                    try { SetTaskStatus(iTaskID, false); }
                    catch (Exception ex)
                    {
                        CLog.WriteLine(V3StructuredLog.Restore.Completed("resource-cleanup", "warning", 1, null, null, null, null, ex.Message).ToString());
                    }
                }
                // notificationsOk keeps the restore's own success before a failed callback can
                // downgrade it. Both values are reported in the outcome.
                bool notificationsOk = notificationSuccess;
                // A successful, uncancelled restore whose callback threw becomes a 4220 failure.
                // Its message defaults to "restore notification callback failed" unless cleanup
                // text is already present.
                if (notificationFailure && notificationsOk && !finalCancel)
                {
                    notificationSuccess = false;
                    failureError = 4220;
                    failureInfo = string.IsNullOrWhiteSpace(failureInfo) ? "restore notification callback failed" : failureInfo;
                }
                // Precedence is cancelled, then interrupted, then success, then failed. A cancel
                // with a still-running worker reports cancelled.
                string terminalResult = finalCancel ? "cancelled" : !workerCompleted ? "interrupted" : notificationSuccess ? "success" : "failed";
                string signature = null;
                // A signature is computed only for failed or interrupted results with a nonzero
                // code. It is built from a step entry constructed from the copied stage and step
                // when none was recorded.
                if ((terminalResult == "failed" || terminalResult == "interrupted") && failureError != 0)
                {
                    var stepForSignature = failureStepV3 ?? V3StructuredLog.Restore.Completed(
                        taskFailureStep,
                        "failed",
                        failureError,
                        taskFailureStage,
                        null,
                        null,
                        null,
                        failureInfo);
                    if (!VmRestoreTaskLogFinalizer.TryComputeFailureSignature(
                        stepForSignature,
                        taskFailureStage,
                        taskFailureStep,
                        failureError,
                        failureType,
                        out signature,
                        out string signatureInput))
                    {
                        // When no signature can be computed, the task still finishes. A warning
                        // carries signatureInput as its message.
                        CLog.WriteLine(V3StructuredLog.Restore.Completed("task-terminal", "warning", 1, "task-finalize", "RestoreV3IdentityHasher.ComputeFailureSignature", null, new[] { V3LogField.Value("diagnostic", "failure-signature-unavailable") }, signatureInput).ToString());
                    }
                }
                FailureChainSnapshot finalFailure = null;
                // Only failed or interrupted outcomes capture the failure chain for a deferred
                // flush. Success and cancellation flush it at once with no failure.
                if (terminalResult != "success" && terminalResult != "cancelled" && failureError != 0)
                {
                    if (failureStepV3 == null)
                    {
                        failureStepV3 = V3StructuredLog.Restore.Completed(taskFailureStep, "failed", failureError, taskFailureStage, null, null, null, failureInfo);
                    }
                    CFunLog.RecordReturn(nameof(RestoreExecV3), failureError, CFunLog.Args(iTaskID, CFunLog.Mask));
                    finalFailure = CFunLog.Capture(failureChain, failureStepV3);
                }
                else
                {
                    CFunLog.Flush(failureChain, null, false);
                }
                // The failure flush is deferred into an action so that
                // VmRestoreTaskLogFinalizer.Complete decides when it runs.
                Action flushFailure = finalFailure == null ? null : new Action(() => CFunLog.Flush(failureChain, finalFailure, true));
                string terminalStage = failureStepV3 == null ? null : string.IsNullOrWhiteSpace(failureStepV3.Stage) ? taskFailureStage : failureStepV3.Stage;
                string terminalStep = failureStepV3 == null ? null : string.IsNullOrWhiteSpace(failureStepV3.Step) ? taskFailureStep : failureStepV3.Step;
                failureStep = "task-terminal";
                // The outcome carries the final code, the signature, the restore status from
                // notificationsOk, the notification status, and the terminal stage and step. The
                // last two actions clear this thread's CLog entry and dispose the failure scope
                // once. ClearMemory runs only when the worker has finished.
                VmRestoreTaskLogFinalizer.Complete(
                    workerCompleted,
                    new RestoreV3TaskOutcome(terminalResult, notificationSuccess ? 0 : failureError, signature, notificationsOk ? "success" : terminalResult, notificationFailure ? "failed" : "success", terminalStage, terminalStep),
                    itemCallbackSent,
                    taskCallbackSent,
                    logContext,
                    taskWatch.ElapsedMilliseconds,
                    message => CLog.WriteLine(message),
                    flushFailure,
                    () => CLog.ClearUp(tid),
                    () =>
                    {
                        if (failureScope != null)
                        {
                            failureScope.Dispose();
                            failureScope = null;
                        }
                        if (workerCompleted) ClearMemory();
                    });
            }
            // The returned code matches the one in the terminal outcome, except on success, where
            // it is 0.
            return failureError;
        }
    }
}
