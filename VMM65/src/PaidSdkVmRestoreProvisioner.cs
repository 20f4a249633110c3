/*
 * Provisions the target virtual machine for a restore through an IPaidSdkVmRestoreOperations
 * backend. Provision first checks that the execution plan is ready, then compiles and validates
 * the VM config spec, runs a target preflight, and compares the planned capacity with the
 * datastore's free space. After that it creates or registers the VM. During creation, every
 * directory and VM the backend reports is recorded in a VmRestoreProvisioningLease together with a
 * rollback callback. Each exit after the plan and target checks goes through FinishProvisioning,
 * which writes one return trace. The logging helpers swallow exceptions from CLog and from the
 * optional observer, so logging can never change the outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Vim25Api;
using VMHelper.Logging;
using VMHelper.Restore;

namespace VMM65
{
    /// <summary>
    /// Provisioner for the PaidSdk provider kind. _logContext is instance state that each Provision
    /// call overwrites, and the rollback callbacks read it only when they later run.
    /// </summary>
    internal sealed class PaidSdkVmRestoreProvisioner : IVmRestoreProvisioner
    {
        /// <summary>
        /// Every call to the target side goes through this field: preflight, datastore capacity, VM
        /// creation, and removal of VMs and directories during rollback.
        /// </summary>
        private readonly IPaidSdkVmRestoreOperations _operations;
        /// <summary>
        /// May be null. When it is set, each log line written by this class is also forwarded here,
        /// and it is handed to every lease this class creates.
        /// </summary>
        private readonly IRestoreLogObserver _observer;
        private readonly PaidSdkVmConfigCompiler _compiler;
        private readonly PaidSdkVmConfigValidator _validator;
        /// <summary>
        /// Set from the execution plan in Provision and read by the rollback methods to tag cleanup
        /// events with the task id; null means those events carry no task id.
        /// </summary>
        private VMHelper.Restore.RestoreV3LogContext _logContext;
        
        /// <summary>
        /// Builds a provisioner without an observer, so log lines go only to CLog.
        /// </summary>
        internal PaidSdkVmRestoreProvisioner(IPaidSdkVmRestoreOperations operations)
            : this(operations, null)
        {
        }
        
        internal PaidSdkVmRestoreProvisioner(IPaidSdkVmRestoreOperations operations, IRestoreLogObserver observer)
        {
            // The operations backend is mandatory; observer may be null.
            _operations = operations ?? throw new ArgumentNullException("operations");
            _observer = observer;
            _compiler = new PaidSdkVmConfigCompiler();
            _validator = new PaidSdkVmConfigValidator();
        }

        public VmRestoreProviderKind ProviderKind
        {
            get { return VmRestoreProviderKind.PaidSdk; }
        }

        public string ProviderName
        {
            get { return "PaidSdk"; }
        }

        /// <summary>
        /// Returns Failed, Cancelled or Succeeded, each carrying the lease. A caller can therefore
        /// roll back whatever the lease collected, even on failure. Cancellation is reported as a
        /// result and is not rethrown.
        /// </summary>
        public VmRestoreProvisioningResult Provision(VmRestoreExecutionPlan execution, CancellationToken cancellationToken)
        {
            // The lease is created before any check, so even the earliest rejection returns one.
            VmRestoreProvisioningLease lease = new VmRestoreProvisioningLease(_observer);
            HashSet<string> registeredDirectories;
            List<string> directoryResourceIds;
            List<string> vmResourceIds;
            RestoreV3EventContext provisioningEvent;
            HashSet<string> registeredVms;
            PaidSdkRestoreResult result;
            
            // These two rejections return before the provisioning event exists, so they produce no
            // call or return trace.
            if (execution == null || execution.State != VmRestoreExecutionPlanState.Ready)
            {
                return VmRestoreProvisioningResult.Failed(
                    4218,
                    "[PaidSdkProvisioner] restore execution plan is not ready",
                    lease);
            }

            if (execution.Target == null)
            {
                return VmRestoreProvisioningResult.Failed(
                    4218,
                    "[PaidSdkProvisioner] restore execution plan target is unavailable",
                    lease);
            }

            // Must be assigned before any rollback delegate is registered, because
            // RemoveVmForRollback and RemoveDirectoryForRollback read it when they run.
            _logContext = execution.LogContext;
            // The task id becomes null when the plan has no log context.
            provisioningEvent = new RestoreV3EventContext(_logContext == null ? (int?)null : _logContext.TaskId, "vm-provisioning");
            TraceCall(provisioningEvent);
            // The NVRAM action is copied onto the lease whatever the later outcome.
            lease.NvramAction = execution.NvramAction;
            // Ordinal sets drop repeated callbacks for the same name. Their counts also decide in
            // ReleaseUnusedPreflight whether the preflight is released here or left to the lease.
            registeredDirectories = new HashSet<string>(StringComparer.Ordinal);
            registeredVms = new HashSet<string>(StringComparer.Ordinal);
            directoryResourceIds = new List<string>();
            vmResourceIds = new List<string>();
            // Checked before RequireResolvedHardwarePlan so that a missing plan or missing
            // capabilities become a 4218 result instead of an exception.
            if (execution.HardwarePlan == null || execution.TargetCapabilities == null)
            {
                CFunLog.SetFailureStep(V3StructuredLog.Restore.Completed(
                    "configuration-compile",
                    "failed",
                    4218,
                    message: "resolved hardware plan and target capabilities are required"));
                return FinishProvisioning(provisioningEvent, VmRestoreProvisioningResult.Failed(
                    4218,
                    "[PaidSdkProvisioner] resolved hardware plan and target capabilities are required",
                    lease));
            }

            ResolvedVmRestoreHardwarePlan hardware = execution.RequireResolvedHardwarePlan();
            Stopwatch compileStopwatch = Stopwatch.StartNew();
            // The restore origin is stamped with the current UTC time and passed to the compiler.
            PaidSdkRestoreOrigin origin = PaidSdkRestoreOriginFactory.Create(execution, DateTime.UtcNow);
            PaidSdkVmConfigCompileResult compile = _compiler.Compile(execution, origin);
            if (!compile.Success)
            {
                CFunLog.SetFailureStep(V3StructuredLog.Restore.Completed(
                    "configuration-compile",
                    "failed",
                    4218,
                    message: compile.Message));
                return FinishProvisioning(provisioningEvent, VmRestoreProvisioningResult.Failed(
                    4218,
                    compile.Message,
                    lease));
            }

            // The compiled spec is checked against the resolved hardware plan and the target's
            // capabilities; a mismatch fails with 4218 under the configuration-validate step.
            PaidSdkVmConfigValidationResult validation = _validator.Validate(compile.ConfigSpec, hardware, execution.TargetCapabilities);
            if (!validation.Success)
            {
                CFunLog.SetFailureStep(V3StructuredLog.Restore.Completed(
                    "configuration-validate",
                    "failed",
                    4218,
                    message: validation.Message));
                return FinishProvisioning(provisioningEvent, VmRestoreProvisioningResult.Failed(
                    4218,
                    validation.Message,
                    lease));
            }

            // The stopwatch covers both compilation and validation and is stopped only on success,
            // so only the success log carries a duration.
            compileStopwatch.Stop();
            CLog.WriteLine(V3StructuredLog.Restore.Completed(
                "configuration-compile",
                "success",
                0,
                durationMs: compileStopwatch.ElapsedMilliseconds,
                fields: new V3LogField[]
                {
                    V3LogField.Value("provider", "PaidSdk"),
                    V3LogField.Value("controllerCount", hardware.Controllers.Count),
                    V3LogField.Value("diskCount", hardware.Disks.Count),
                    V3LogField.Value("networkCount", hardware.Networks.Count),
                    V3LogField.Value("cdromCount", hardware.Cdroms.Count)
                }).ToString());

            VirtualMachineConfigSpec configSpec = compile.ConfigSpec;
            // The compiled spec is used from here on. A preflight, capacity or creation failure
            // does not recompile it.
            TraceDiagnostic(provisioningEvent, 0, RestoreStageLog.Field("state", "config-validated"));
            PaidSdkRestorePreflightResult preflight;
            try
            {
                // When the spec has no files section, the preflight receives an empty VM path
                // instead of null.
                preflight = new PaidSdkRestorePreflightGuard(_operations).Run(
                    execution,
                    configSpec.files == null ? string.Empty : configSpec.files.vmPathName,
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during preflight is reported as Cancelled. Other exceptions become
                // 4223 with a sanitized message.
                return FinishProvisioning(provisioningEvent, VmRestoreProvisioningResult.Cancelled(lease));
            }
            catch (Exception ex)
            {
                return FinishProvisioning(provisioningEvent, VmRestoreProvisioningResult.Failed(
                    4223,
                    "[PaidSdkProvisioner] target preflight failed: " + Sanitize(ex.Message),
                    lease));
            }
            // A preflight that returns unsuccessfully is reported as 4223, with its diagnostic
            // code prefixed to the message.
            if (!preflight.Success)
            {
                return FinishProvisioning(provisioningEvent, VmRestoreProvisioningResult.Failed(
                    4223,
                    "[PaidSdkProvisioner] " + preflight.DiagnosticCode + ": " + Sanitize(preflight.Message),
                    lease));
            }
            // The preflight's Dispose becomes a lease release. Every failure path before creation
            // also disposes the preflight directly.
            lease.RegisterRelease(preflight.Dispose);

            // The required bytes come from the execution plan alone; if they cannot be computed,
            // the run fails with 4218 before the datastore is queried.
            VmRestorePlannedCapacityResult plannedCapacity = VmRestorePlannedCapacityCalculator.Calculate(execution);
            if (!plannedCapacity.Success)
            {
                preflight.Dispose();
                return FinishProvisioning(provisioningEvent, VmRestoreProvisioningResult.Failed(
                    4218,
                    "[PaidSdkProvisioner] " + plannedCapacity.DiagnosticCode + ": " + plannedCapacity.Message,
                    lease));
            }

            VmRestoreDatastoreCapacityResult datastoreCapacity;
            try
            {
                // The backend compares the required bytes with the target datastore. Exceptions
                // map to Cancelled or to 4257.
                datastoreCapacity = _operations.EvaluateDatastoreCapacity(
                    execution,
                    plannedCapacity.RequiredBytes,
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                preflight.Dispose();
                return FinishProvisioning(provisioningEvent, VmRestoreProvisioningResult.Cancelled(lease));
            }
            catch (Exception ex)
            {
                preflight.Dispose();
                return FinishProvisioning(provisioningEvent, VmRestoreProvisioningResult.Failed(
                    4257,
                    "[PaidSdkProvisioner] datastore capacity check failed: " + Sanitize(ex.Message),
                    lease));
            }
            // A null capacity result counts as a failure with error code 4257.
            bool capacityAccepted = datastoreCapacity != null && datastoreCapacity.Success;
            // Shortfall is max(0, required − free). For example, 100 GiB required with 60 GiB free
            // logs a 40 GiB shortfall, while 150 GiB free logs 0. With no result, available is
            // logged as 0 and the shortfall equals the required bytes. The datastore MOR is logged
            // as "*" when there is no vSphere placement.
            CLog.WriteLine(V3StructuredLog.Restore.Completed(
                "datastore-capacity-check",
                capacityAccepted ? "success" : "failed",
                capacityAccepted ? 0 : datastoreCapacity == null ? 4257 : datastoreCapacity.ErrorCode,
                "restore-execution",
                null,
                null,
                PaidSdkRestoreLogFields.With(
                    execution,
                    V3LogField.Value("activity", "capacity-evaluate"),
                    V3LogField.Value("datastoreMor", execution.Target.VspherePlacement == null ? "*" : execution.Target.VspherePlacement.DatastoreMor.Value),
                    V3LogField.Value("datastore", execution.Target.DatastoreName),
                    V3LogField.Value("requiredBytes", plannedCapacity.RequiredBytes),
                    V3LogField.Value("thinAllocatedBytes", plannedCapacity.ThinAllocatedBytes),
                    V3LogField.Value("thinFallbackLogicalBytes", plannedCapacity.ThinFallbackLogicalBytes),
                    V3LogField.Value("thickLogicalBytes", plannedCapacity.ThickLogicalBytes),
                    V3LogField.Value("availableBytes", datastoreCapacity == null ? 0L : datastoreCapacity.FreeBytes),
                    V3LogField.Value("shortfallBytes", datastoreCapacity == null ? plannedCapacity.RequiredBytes : Math.Max(0L, plannedCapacity.RequiredBytes - datastoreCapacity.FreeBytes))),
                datastoreCapacity == null ? "datastore capacity check returned no result" : datastoreCapacity.Message).ToString());
            // The same null-or-failed condition as in the log decides the returned error code and
            // message.
            if (datastoreCapacity == null || !datastoreCapacity.Success)
            {
                preflight.Dispose();
                return FinishProvisioning(provisioningEvent, VmRestoreProvisioningResult.Failed(
                    datastoreCapacity == null ? 4257 : datastoreCapacity.ErrorCode,
                    "[PaidSdkProvisioner] " + (datastoreCapacity == null ? "datastore capacity check returned no result" : datastoreCapacity.Message),
                    lease));
            }

            Stopwatch createStopwatch = Stopwatch.StartNew();
            try
            {
                // The backend calls the first delegate for each directory it creates and the
                // second for each VM it creates or registers. Each one is recorded in the lease as
                // soon as it is reported, so a later failure still leaves it rollback-able.
                result = _operations.Provision(execution, configSpec, delegate(string directoryName)
                {
                    // A repeated directory name is ignored, so each directory is registered once,
                    // under "directory:" plus its name.
                    if (!registeredDirectories.Add(directoryName))
                    {
                        return;
                    }

                    string resourceId = "directory:" + directoryName;
                    directoryResourceIds.Add(resourceId);
                    // The list of VM resource ids is passed as the dependency argument. VMs
                    // registered afterwards are also linked explicitly through
                    // AddResourceDependency.
                    lease.RegisterResource(resourceId, "directory", directoryName, vmResourceIds, provisioningEvent, delegate(CancellationToken token)
                    {
                        return RemoveDirectoryForRollback(directoryName, token);
                    });
                }, delegate(ManagedObjectReference createdVmMor, RestoreV3EventContext createEvent)
                {
                    // A null MOR or an already-seen MOR value is ignored. Otherwise the VM is
                    // registered as "mor:" plus its value.
                    string vmValue = createdVmMor == null ? string.Empty : createdVmMor.Value;
                    if (createdVmMor == null || !registeredVms.Add(vmValue))
                    {
                        return;
                    }

                    string resourceId = "mor:" + vmValue;
                    vmResourceIds.Add(resourceId);
                    lease.RegisterResource(
                        resourceId,
                        "vm",
                        vmValue,
                        new string[0],
                        createEvent,
                        delegate(CancellationToken token)
                        {
                            return RemoveVmForRollback(createdVmMor, token);
                        });

                    // Links each directory registered so far with this VM. A directory reported
                    // after this VM is not linked here.
                    foreach (string directoryResourceId in directoryResourceIds)
                    {
                        lease.AddResourceDependency(directoryResourceId, resourceId);
                    }
                }, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // The preflight is disposed here only when nothing was registered; otherwise it
                // stays with the lease.
                ReleaseUnusedPreflight(preflight, registeredDirectories, registeredVms);
                return FinishProvisioning(provisioningEvent, VmRestoreProvisioningResult.Cancelled(lease));
            }
            catch (Exception ex)
            {
                ReleaseUnusedPreflight(preflight, registeredDirectories, registeredVms);
                CFunLog.SetFailureStep(V3StructuredLog.Restore.Completed(
                    "vm-create-or-register",
                    "failed",
                    4223,
                    message: Sanitize(ex.Message)));
                // The trace records the exception's HResult and type name alongside the message.
                TraceDiagnostic(
                    provisioningEvent,
                    ex.HResult,
                    RestoreStageLog.Field("exceptionType", ex.GetType().Name),
                    RestoreStageLog.Field("message", ex.Message));
                return FinishProvisioning(provisioningEvent, VmRestoreProvisioningResult.Failed(
                    4223,
                    "[PaidSdkProvisioner] " + Sanitize(ex.Message),
                    lease));
            }

            // A null SDK result is treated as failure 4223 under the vm-create-or-register step.
            if (result == null)
            {
                ReleaseUnusedPreflight(preflight, registeredDirectories, registeredVms);
                CFunLog.SetFailureStep(V3StructuredLog.Restore.Completed(
                    "vm-create-or-register",
                    "failed",
                    4223,
                    message: "SDK returned no result"));
                return FinishProvisioning(provisioningEvent, VmRestoreProvisioningResult.Failed(
                    4223,
                    "[PaidSdkProvisioner] SDK returned no result",
                    lease));
            }

            if (!result.Success)
            {
                // Handles a failed run that created directories but reported no VM while partial
                // VM discovery is Unknown. A placeholder resource is added, and its cleanup always
                // reports Failed with the discovery message, or with the default text when that
                // message is blank.
                if (result.PartialVmDiscoveryState == PaidSdkPartialVmDiscoveryState.Unknown
                    && registeredVms.Count == 0
                    && registeredDirectories.Count > 0)
                {
                    vmResourceIds.Add("partial-vm:unknown");
                    lease.RegisterResource(
                        "partial-vm:unknown",
                        "vm",
                        "unknown-current-run-partial-vm",
                        new string[0],
                        provisioningEvent,
                        delegate
                        {
                            return VmRestoreCleanupResult.Failed(
                                "partial-vm-discovery-unknown",
                                string.IsNullOrWhiteSpace(result.PartialVmDiscoveryMessage)
                                    ? "Partial VM discovery is uncertain; manual cleanup may be required."
                                    : result.PartialVmDiscoveryMessage,
                                false,
                                true);
                        });
                    // The placeholder is linked with each registered directory in the same way a
                    // real VM is.
                    foreach (string directoryResourceId in directoryResourceIds)
                    {
                        lease.AddResourceDependency(directoryResourceId, "partial-vm:unknown");
                    }
                }

                // When directories exist, the preflight stays with the lease.
                ReleaseUnusedPreflight(preflight, registeredDirectories, registeredVms);
                // A canceled SDK result returns Cancelled even though it also reported failure.
                if (result.Canceled)
                {
                    return FinishProvisioning(provisioningEvent, VmRestoreProvisioningResult.Cancelled(lease));
                }

                // An error code of 0 is replaced with 4223, so a failed result never carries code
                // 0.
                return FinishProvisioning(provisioningEvent, VmRestoreProvisioningResult.Failed(
                    result.ErrorCode == 0
                        ? 4223
                        : result.ErrorCode,
                    result.ErrorMessage,
                    lease));
            }

            // An SDK result marked successful but without a VM is still a failure, code 4223.
            if (result.VirtualMachine == null)
            {
                ReleaseUnusedPreflight(preflight, registeredDirectories, registeredVms);
                CFunLog.SetFailureStep(V3StructuredLog.Restore.Completed(
                    "vm-create-or-register",
                    "failed",
                    4223,
                    message: "virtual machine is unavailable"));
                return FinishProvisioning(provisioningEvent, VmRestoreProvisioningResult.Failed(
                    4223,
                    "[PaidSdkProvisioner] virtual machine is unavailable",
                    lease));
            }

            createStopwatch.Stop();
            CLog.WriteLine(V3StructuredLog.Restore.Completed(
                "vm-create-or-register",
                "success",
                0,
                operation: "VimPortType.CreateVM_Task",
                durationMs: createStopwatch.ElapsedMilliseconds,
                fields: new V3LogField[]
                {
                    V3LogField.Value("provider", "PaidSdk"),
                    V3LogField.Value("vmIdentity", result.VirtualMachine.GetVmMorValue())
                }).ToString());
            // The lease receives the VM and the hardware plan and is marked provisioned only on
            // this path.
            lease.VirtualMachine = result.VirtualMachine;
            lease.HardwarePlan = hardware;
            lease.MarkProvisioned();
            return FinishProvisioning(provisioningEvent, VmRestoreProvisioningResult.Succeeded(lease));
        }

        /// <summary>
        /// Disposes the preflight only when neither callback registered anything. With any
        /// registered resource, the lease's registered release takes over.
        /// </summary>
        private static void ReleaseUnusedPreflight(
            PaidSdkRestorePreflightResult preflight,
            ISet<string> registeredDirectories,
            ISet<string> registeredVms)
        {
            if (preflight != null && registeredDirectories.Count == 0 && registeredVms.Count == 0)
            {
                preflight.Dispose();
            }
        }

        /// <summary>
        /// A null MOR yields an empty identity in the logs, but it is still passed to
        /// RemoveVirtualMachine.
        /// </summary>
        private VmRestoreCleanupResult RemoveVmForRollback(ManagedObjectReference vmMor, CancellationToken cancellationToken)
        {
            string identity = vmMor == null ? string.Empty : Sanitize(vmMor.Value);
            // Cleanup events use the task id of the most recent Provision call at the time the
            // rollback runs.
            RestoreV3EventContext cleanupEvent = new RestoreV3EventContext(_logContext == null ? (int?)null : _logContext.TaskId, "rollback-resource");
            TraceCall(
                cleanupEvent,
                new RestoreV3LogField[]
                {
                    RestoreStageLog.Field("resourceKind", "vm"),
                    RestoreStageLog.Field("resourceId", identity)
                });
            VmRestoreCleanupResult result = _operations.RemoveVirtualMachine(vmMor, cancellationToken);
            TraceCleanupReturn(cleanupEvent, "vm", identity, result);
            return result;
        }

        /// <summary>
        /// Directory rollback: traces the call, asks the backend to remove the directory, and
        /// traces the returned cleanup result.
        /// </summary>
        private VmRestoreCleanupResult RemoveDirectoryForRollback(string directoryName, CancellationToken cancellationToken)
        {
            string identity = Sanitize(directoryName);
            RestoreV3EventContext cleanupEvent = new RestoreV3EventContext(_logContext == null ? (int?)null : _logContext.TaskId, "rollback-resource");
            TraceCall(
                cleanupEvent,
                new RestoreV3LogField[]
                {
                    RestoreStageLog.Field("resourceKind", "directory"),
                    RestoreStageLog.Field("resourceId", identity)
                });
            VmRestoreCleanupResult result = _operations.RemoveDirectory(directoryName, cancellationToken);
            TraceCleanupReturn(cleanupEvent, "directory", identity, result);
            return result;
        }

        /// <summary>
        /// Success logs code "0". Otherwise the result's code is sanitized, so a null result or a
        /// null code logs as an empty string.
        /// </summary>
        private void TraceCleanupReturn(
            RestoreV3EventContext eventContext,
            string kind,
            string identity,
            VmRestoreCleanupResult result,
            [System.Runtime.CompilerServices.CallerMemberName] string functionName = "",
            [System.Runtime.CompilerServices.CallerFilePath] string sourceFile = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0)
        {
            bool success = result != null && result.Success;
            string code = success ? "0" : Sanitize(result == null ? null : result.Code);
            string line = RestoreStageLog.FormatReturn(
                functionName,
                null,
                eventContext,
                code,
                success ? "success" : "failed",
                code,
                RestoreStageLog.Field("resourceKind", kind),
                RestoreStageLog.Field("resourceId", identity),
                RestoreStageLog.Field("message", result == null ? null : result.ErrorMessage));
            // Logs directly rather than through SafeLog, so there is no blank-line check. Failures
            // of CLog and of the observer are each swallowed independently.
            try
            {
                CLog.WriteLine(line, sourceFile, sourceLine);
            }
            catch
            {
            }

            if (_observer == null)
            {
                return;
            }

            try
            {
                _observer.Observe(line, sourceFile, sourceLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the single return trace for Provision and hands back value unchanged.
        /// </summary>
        private VmRestoreProvisioningResult FinishProvisioning(
            RestoreV3EventContext eventContext,
            VmRestoreProvisioningResult value,
            [System.Runtime.CompilerServices.CallerMemberName] string functionName = "",
            [System.Runtime.CompilerServices.CallerFilePath] string sourceFile = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0)
        {
            // Maps the result to a code: null gives 4223, success gives 0, cancellation gives
            // 4300, and anything else gives its ErrorCode. For example, a datastore failure with
            // ErrorCode 4257 logs 4257.
            int code = value == null
                ? 4223
                : value.Success ? 0 : value.Canceled ? 4300 : value.ErrorCode;
            // Only genuine failures are recorded in CFunLog, with both arguments masked; success
            // and cancellation are not.
            if (value == null || (!value.Success && !value.Canceled))
            {
                CFunLog.RecordReturn("Provision", code, CFunLog.Args(CFunLog.Mask, CFunLog.Mask));
            }

            // The message field is filled only for non-successful results, and it is sanitized.
            string line = RestoreStageLog.FormatReturn(
                functionName,
                null,
                eventContext,
                code,
                value != null && value.Success ? "success" : "failed",
                code.ToString(),
                RestoreStageLog.Field("message", value != null && !value.Success ? Sanitize(value.ErrorMessage) : null));
            SafeLog(line, sourceFile, sourceLine);
            return value;
        }

        /// <summary>
        /// Writes a call trace carrying the caller's member name, file and line, which are filled
        /// in by the caller-info attributes.
        /// </summary>
        private void TraceCall(
            RestoreV3EventContext eventContext,
            RestoreV3LogField[] fields = null,
            [System.Runtime.CompilerServices.CallerMemberName] string functionName = "",
            [System.Runtime.CompilerServices.CallerFilePath] string sourceFile = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0)
        {
            SafeLog(RestoreStageLog.FormatCall(
                functionName,
                null,
                eventContext,
                fields), sourceFile, sourceLine);
        }

        /// <summary>
        /// Null fields are dropped, so callers may pass zero, one or two fields. The code is
        /// written as its string form, or as null.
        /// </summary>
        private void TraceDiagnostic(
            RestoreV3EventContext eventContext,
            object code,
            RestoreV3LogField field1 = null,
            RestoreV3LogField field2 = null,
            [System.Runtime.CompilerServices.CallerMemberName] string functionName = "",
            [System.Runtime.CompilerServices.CallerFilePath] string sourceFile = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0)
        {
            SafeLog(RestoreStageLog.FormatDiagnostic(
                functionName,
                null,
                eventContext,
                code == null ? null : code.ToString(),
                new RestoreV3LogField[] { field1, field2 }.Where(field => field != null).ToArray()), sourceFile, sourceLine);
        }

        /// <summary>
        /// A blank message is skipped. CLog and the observer are wrapped separately so that a
        /// failure in one still lets the other receive the line.
        /// </summary>
        private void SafeLog(string message, string sourceFile, int sourceLine)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            try
            {
                CLog.WriteLine(message, sourceFile, sourceLine);
            }
            catch
            {
            }

            if (_observer == null)
            {
                return;
            }

            try
            {
                _observer.Observe(message, sourceFile, sourceLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Null becomes empty, CR and LF each become a space, and the result is cut to 512
        /// characters. For example, "a\r\nb" becomes "a  b", and a 600-character message keeps its
        /// first 512 characters.
        /// </summary>
        private static string Sanitize(string message)
        {
            string value = (message ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            return value.Length <= 512 ? value : value.Substring(0, 512);
        }
    }
}
