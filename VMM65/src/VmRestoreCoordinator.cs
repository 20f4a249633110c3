/*
 * Runs one VM restore. It checks a draft plan, reads the target host's capabilities, resolves the
 * draft into a ready plan, and then hands provisioning and the caller's restore delegate to the
 * transaction runner. Data moves in this order: draft plan, capabilities, resolved plan,
 * provisioning lease, restore callback. Any failure before the transaction runner starts becomes a
 * failed transaction result with an empty rollback. Each Execute call sets `_logContext`, and the
 * trace helpers read it afterwards. All log output goes through SafeLog, which writes to CLog and
 * to the optional observer and swallows their exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using VMHelper.Restore;

namespace VMM65
{
    internal sealed class VmRestoreCoordinator
    {
        /// <summary>
        /// Execute checks that this reader reports the same ProviderKind as the draft plan's
        /// target, or the restore fails with 4218 before anything is read.
        /// </summary>
        private readonly ITargetEsxiCapabilityReader _targetCapabilityReader;
        /// <summary>
        /// Must report the plan's ProviderKind. Its ProviderName is passed to the transaction
        /// runner, and its Provision call runs inside the runner's provisioning delegate.
        /// </summary>
        private readonly IVmRestoreProvisioner _restoreProvisioner;
        /// <summary>
        /// May be null, in which case SafeLog writes only to CLog. The same reference is also given
        /// to the transaction runner.
        /// </summary>
        private readonly IRestoreLogObserver _observer;
        private readonly VmRestoreExecutionPlanResolver _planResolver;
        private readonly VmRestoreTransactionRunner _transactionRunner;
        /// <summary>
        /// Set by each Execute call once the plan and provider checks pass. Stays null before that,
        /// which is why TraceManualCleanupIfRequired tolerates null.
        /// </summary>
        private RestoreV3LogContext _logContext;

        /// <summary>
        /// Chains with a null observer, so log lines go only to CLog.
        /// </summary>
        internal VmRestoreCoordinator(
            ITargetEsxiCapabilityReader targetCapabilityReader,
            IVmRestoreProvisioner restoreProvisioner)
            : this(targetCapabilityReader, restoreProvisioner, null)
        {
        }

        internal VmRestoreCoordinator(
            ITargetEsxiCapabilityReader targetCapabilityReader,
            IVmRestoreProvisioner restoreProvisioner,
            IRestoreLogObserver observer)
        {
            _targetCapabilityReader = targetCapabilityReader
                ?? throw new ArgumentNullException("targetCapabilityReader");
            _restoreProvisioner = restoreProvisioner
                ?? throw new ArgumentNullException("restoreProvisioner");
            _observer = observer;
            // The resolver and runner are built here rather than injected, so only the reader and
            // provisioner can be replaced.
            _planResolver = new VmRestoreExecutionPlanResolver();
            _transactionRunner = new VmRestoreTransactionRunner(observer);
        }

        /// <summary>
        /// Passes a null localCleanup delegate to the full overload, which forwards it unchanged to
        /// the transaction runner.
        /// </summary>
        internal VmRestoreTransactionResult Execute(
            VmRestoreExecutionPlan draftPlan,
            Func<VmRestoreProvisioningLease, VmRestoreExecutionPlan, CancellationToken, VmRestoreOperationResult> restore,
            CancellationToken cancellationToken)
        {
            return Execute(draftPlan, restore, null, cancellationToken);
        }

        /// <summary>
        /// Stages run in a fixed order: validation, cancellation check, capability read, plan
        /// resolution, then the transaction. Each early exit goes through FinishExecute with an
        /// empty rollback, so failures before provisioning carry no lease. Error codes: 4218 for
        /// invalid input or resolution failure, 4300 for cancellation, 4270 for SSH connection or
        /// authentication failures.
        /// </summary>
        internal VmRestoreTransactionResult Execute(
            VmRestoreExecutionPlan draftPlan,
            Func<VmRestoreProvisioningLease, VmRestoreExecutionPlan, CancellationToken, VmRestoreOperationResult> restore,
            Func<CancellationToken, VmRestoreLocalCleanupResult> localCleanup,
            CancellationToken cancellationToken)
        {
            if (draftPlan == null)
                throw new ArgumentNullException("draftPlan");
            if (restore == null)
                throw new ArgumentNullException("restore");
            // This exit returns before `_logContext` is set, so no transaction trace is written.
            // FinishExecute is also skipped, so this failure is not recorded through CFunLog.
            if (draftPlan.State != VmRestoreExecutionPlanState.Draft || draftPlan.Target == null)
                return Failed(4218, "restore execution plan is not a complete Draft", null, EmptyRollback());

            var providerKind = draftPlan.Target.ProviderKind;
            // Both dependencies must match the planned kind. For example, a FreeSsh plan with a
            // provisioner of another kind fails with 4218, and the message lists all three kinds.
            if (_targetCapabilityReader.ProviderKind != providerKind ||
                _restoreProvisioner.ProviderKind != providerKind)
            {
                return Failed(
                    4218,
                    "restore provider dependency mismatch: planned="
                        + providerKind + ", capabilityReader=" + _targetCapabilityReader.ProviderKind
                        + ", provisioner=" + _restoreProvisioner.ProviderKind,
                    null,
                    EmptyRollback());
            }

            // Without a plan log context, a new one is created with a null task id and the
            // provider kind's name.
            _logContext = draftPlan.LogContext ?? new RestoreV3LogContext(null, providerKind.ToString());
            var transactionEvent = new RestoreV3EventContext(_logContext.TaskId, "transaction");
            TraceCall(transactionEvent);
            // Cancellation is checked before any remote call. The resulting 4300 is not recorded
            // by FinishExecute.
            if (cancellationToken.IsCancellationRequested)
                return FinishExecute(
                    transactionEvent,
                    Failed(4300, "task has been canceled", null, EmptyRollback()));

            var capabilityEvent = new RestoreV3EventContext(_logContext.TaskId, "capabilities-read");
            // This timer covers the read, the diagnostics logging and the fingerprint, and it
            // stops just before the success trace.
            var capabilityTimer = Stopwatch.StartNew();
            TraceCall(capabilityEvent);
            TargetEsxiCapabilityResult capabilityReadResult;
            try
            {
                capabilityReadResult = _targetCapabilityReader.Read(capabilityEvent, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // A cancellation thrown by the reader maps to 4300 with no diagnostic trace.
                return FinishExecute(
                    transactionEvent,
                    Failed(4300, "task has been canceled", null, EmptyRollback()));
            }
            catch (Exception ex)
            {
                // The exception's HResult becomes the diagnostic code. Only its sanitized message
                // goes into the returned error.
                TraceDiagnostic(
                    capabilityEvent,
                    ex.HResult,
                    RestoreStageLog.Field("exceptionType", ex.GetType().Name),
                    RestoreStageLog.Field("message", ex.Message));
                return FinishExecute(
                    transactionEvent,
                    Failed(4218, "target capability read failed: " + Sanitize(ex.Message), null, EmptyRollback()));
            }

            // A null result is treated like an unsuccessful one. The error code comes from
            // CapabilityReadErrorCode, and the capability event gets a "failed" return trace.
            if (capabilityReadResult == null || !capabilityReadResult.Success)
            {
                var capabilityReadErrorCode = CapabilityReadErrorCode(capabilityReadResult);
                TraceReturn(
                    capabilityEvent,
                    capabilityReadErrorCode,
                    "failed",
                    capabilityReadErrorCode,
                    RestoreStageLog.Field(
                        "message",
                        capabilityReadResult == null ? "target capability reader returned no result"
                            : capabilityReadResult.ErrorMessage));
                return FinishExecute(
                    transactionEvent,
                    Failed(
                        capabilityReadErrorCode,
                        capabilityReadResult == null ? "target capability reader returned no result" : capabilityReadResult.ErrorMessage,
                        null,
                        EmptyRollback()));
            }
            // Reader diagnostics are logged only when the read succeeded; on failure only the
            // error message is traced.
            LogCapabilityDiagnostics(capabilityReadResult, capabilityEvent);
            var capabilities = capabilityReadResult.Capabilities;
            string environmentFingerprint = null;
            // Fingerprints are computed only when the log context carries a run identity. A
            // failure is logged and does not stop the restore; the fingerprint then stays null in
            // the success trace.
            if (_logContext.RunIdentity != null)
            {
                try
                {
                    environmentFingerprint = RestoreFingerprint.Environment(
                        draftPlan.Target.ServerUuid,
                        draftPlan.Target.HostUuid,
                        draftPlan.Target.DatastoreUuid,
                        capabilities);
                    _logContext.RunIdentity.SetEnvironmentFingerprint(environmentFingerprint);
                }
                catch (Exception ex)
                {
                    TraceDiagnostic(
                        capabilityEvent,
                        null,
                        RestoreStageLog.Field("diagnosticCode", "environment-fingerprint-unavailable"),
                        RestoreStageLog.Field("exceptionType", ex.GetType().Name));
                }
            }
            capabilityTimer.Stop();
            TraceReturn(
                capabilityEvent,
                0,
                "success",
                0,
                RestoreStageLog.Field("environmentFingerprint", environmentFingerprint),
                RestoreStageLog.Field("durationMs", capabilityTimer.ElapsedMilliseconds));

            var planEvent = new RestoreV3EventContext(_logContext.TaskId, "execution-plan-resolve");
            var planTimer = Stopwatch.StartNew();
            TraceCall(planEvent);
            // The draft is resolved against the capabilities just read, and `planResolution.Plan`
            // becomes the ready plan used for provisioning and restore.
            var planResolution = _planResolver.ResolveAutomatically(draftPlan, capabilities);
            // Diagnostics are logged before the success check, so the reasons for a failed
            // resolution still reach the log.
            LogExecutionPlanDiagnostics(
                planResolution == null ? null : planResolution.Diagnosis,
                planEvent);
            // Every resolution failure is reported as 4218, with the resolver's message or a fixed
            // text when it returned nothing.
            if (planResolution == null || !planResolution.Success)
            {
                var planResolutionMessage = planResolution == null ? "restore execution plan resolver returned no result"
                    : planResolution.ErrorMessage;
                TraceReturn(
                    planEvent,
                    4218,
                    "failed",
                    4218,
                    RestoreStageLog.Field("diagnostics", planResolutionMessage));
                return FinishExecute(
                    transactionEvent,
                    Failed(
                        4218,
                        planResolutionMessage,
                        null,
                        EmptyRollback()));
            }

            var readyPlan = planResolution.Plan;
            string planFingerprint = null;
            if (_logContext.RunIdentity != null)
            {
                try
                {
                    planFingerprint = RestoreFingerprint.Plan(readyPlan);
                    _logContext.RunIdentity.SetPlanFingerprint(planFingerprint);
                }
                catch (Exception ex)
                {
                    TraceDiagnostic(
                        planEvent,
                        null,
                        RestoreStageLog.Field("diagnosticCode", "plan-fingerprint-unavailable"),
                        RestoreStageLog.Field("exceptionType", ex.GetType().Name));
                }
            }
            planTimer.Stop();
            // Counts Adjustment-severity diagnostics from the successful resolution's Diagnosis.
            // The count selects the logged mode: 0 gives FullFidelity, and for example 2 gives
            // BootSafe.
            var adjustmentCount = planResolution.Diagnosis.Diagnostics.Count(
                item => item.Severity == VmRestoreExecutionPlanDiagnosticSeverity.Adjustment);
            TraceCompatibilitySummary(draftPlan, readyPlan, capabilities, planEvent, adjustmentCount);
            TraceReturn(
                planEvent,
                0,
                "success",
                0,
                RestoreStageLog.Field("adjustments", adjustmentCount),
                RestoreStageLog.Field("planFingerprint", planFingerprint),
                RestoreStageLog.Field(
                    "mode",
                    adjustmentCount == 0 ? VmRestoreResolutionMode.FullFidelity.ToString()
                        : VmRestoreResolutionMode.BootSafe.ToString()),
                RestoreStageLog.Field("durationMs", planTimer.ElapsedMilliseconds));
            // Records the NVRAM action chosen by the resolver, under a separate "nvram-decision"
            // event.
            TraceDiagnostic(
                new RestoreV3EventContext(_logContext.TaskId, "nvram-decision"),
                null,
                RestoreStageLog.Field("nvramAction", readyPlan.NvramAction.ToString()));

            // The runner receives a provisioning delegate, the restore delegate, the optional
            // local cleanup and the caller's token. The transaction result it returns is traced
            // and passed back unchanged.
            var transactionResult = _transactionRunner.Execute(
                _restoreProvisioner.ProviderName,
                _logContext,
                token =>
                {
                    var result = _restoreProvisioner.Provision(readyPlan, token);
                    // A null result or null lease is returned as is, for the runner to handle.
                    // Otherwise the lease is given the ready plan's resolved hardware plan and
                    // NVRAM action, so the restore callback sees them.
                    if (result != null && result.Lease != null)
                    {
                        result.Lease.HardwarePlan = readyPlan.RequireResolvedHardwarePlan();
                        result.Lease.NvramAction = readyPlan.NvramAction;
                    }
                    return result;
                },
                (lease, token) => restore(lease, readyPlan, token),
                localCleanup,
                cancellationToken);
            // Manual-cleanup tracing happens before FinishExecute, so it is written even when
            // FinishExecute records the failure.
            TraceManualCleanupIfRequired(transactionResult);
            return FinishExecute(transactionEvent, transactionResult);
        }

        /// <summary>
        /// Builds a failed result. A null rollback is replaced with an empty one, both messages are
        /// sanitized, and the manual-cleanup flag is the negation of the rollback's Success.
        /// </summary>
        private static VmRestoreTransactionResult Failed(
            int errorCode,
            string errorMessage,
            VmRestoreProvisioningLease lease,
            VmRestoreRollbackResult rollback)
        {
            var rollbackResult = rollback ?? EmptyRollback();
            return new VmRestoreTransactionResult(
                false,
                errorCode,
                Sanitize(errorMessage),
                Sanitize(rollbackResult.Message),
                rollbackResult.Diagnostics,
                !rollbackResult.Success,
                lease);
        }

        /// <summary>
        /// Cancellation takes precedence and returns 4300. SSH connection or authentication
        /// failures return 4270. Anything else, including a null result, returns 4218.
        /// </summary>
        private static int CapabilityReadErrorCode(TargetEsxiCapabilityResult capabilityReadResult)
        {
            if (capabilityReadResult != null && capabilityReadResult.Canceled)
                return 4300;
            if (capabilityReadResult != null
                && (capabilityReadResult.FailureKind == TargetEsxiCapabilityFailureKind.SshConnection
                    || capabilityReadResult.FailureKind == TargetEsxiCapabilityFailureKind.SshAuthentication))
            {
                return 4270;
            }
            return 4218;
        }

        /// <summary>
        /// Builds a rollback with an empty, read-only diagnostics list, used for failures that
        /// occur before any resource was provisioned.
        /// </summary>
        private static VmRestoreRollbackResult EmptyRollback()
        {
            return new VmRestoreRollbackResult(new List<VmRestoreCleanupDiagnostic>().AsReadOnly());
        }

        /// <summary>
        /// Writes one 4260 diagnostic with the number of cleanup details, only when the result says
        /// manual cleanup is required. With no log context, the task id is null.
        /// </summary>
        private void TraceManualCleanupIfRequired(VmRestoreTransactionResult finalTransactionResult)
        {
            if (finalTransactionResult == null || !finalTransactionResult.ManualCleanupRequired)
                return;
            TraceDiagnostic(
                new RestoreV3EventContext(_logContext == null ? null : _logContext.TaskId, "manual-cleanup"),
                4260,
                RestoreStageLog.Field("resources", finalTransactionResult.CleanupDetails.Count));
        }

        /// <summary>
        /// Turns null into empty text and CR or LF into spaces, so each message stays on one log
        /// line. Text is cut to 1024 characters; a 1500-character message keeps its first 1024.
        /// </summary>
        private static string Sanitize(string value)
        {
            var text = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            return text.Length <= 1024 ? text : text.Substring(0, 1024);
        }

        /// <summary>
        /// Writes one log line per diagnostic, with the severity lowercased as the level. The
        /// "risk" field repeats the diagnostic message.
        /// </summary>
        private void LogExecutionPlanDiagnostics(
            VmRestoreExecutionPlanDiagnosis diagnosis,
            RestoreV3EventContext eventContext)
        {
            if (diagnosis == null)
                return;
            foreach (var diagnostic in diagnosis.Diagnostics)
            {
                TraceDiagnosticFields(
                    eventContext,
                    diagnostic.Code,
                    new RestoreV3LogField[]
                    {
                        RestoreStageLog.Field("level", diagnostic.Severity.ToString().ToLowerInvariant()),
                        RestoreStageLog.Field("message", diagnostic.Message),
                        RestoreStageLog.Field("logicalId", diagnostic.LogicalId),
                        RestoreStageLog.Field("original", diagnostic.CurrentValue),
                        RestoreStageLog.Field("targetLimit", diagnostic.TargetLimit),
                        RestoreStageLog.Field("resolved", diagnostic.SuggestedValue),
                        RestoreStageLog.Field("risk", diagnostic.Message)
                    });
            }
        }

        /// <summary>
        /// Capability diagnostics carry no severity, so each is logged at "warning" level with only
        /// its code and message.
        /// </summary>
        private void LogCapabilityDiagnostics(
            TargetEsxiCapabilityResult capabilityReadResult,
            RestoreV3EventContext eventContext)
        {
            if (capabilityReadResult == null || capabilityReadResult.Diagnostics == null)
                return;
            foreach (var diagnostic in capabilityReadResult.Diagnostics)
            {
                TraceDiagnosticFields(
                    eventContext,
                    diagnostic.Code,
                    new RestoreV3LogField[]
                    {
                        RestoreStageLog.Field("level", "warning"),
                        RestoreStageLog.Field("message", diagnostic.Message)
                    });
            }
        }

        /// <summary>
        /// Returns without logging unless the target's mode is PreserveSourceVersion and the draft,
        /// its hardware plan, its target, the ready plan and the capabilities are all present. The
        /// summary compares the source hardware version policy against the host's supported
        /// versions.
        /// </summary>
        private void TraceCompatibilitySummary(
            VmRestoreExecutionPlan draft,
            VmRestoreExecutionPlan ready,
            TargetEsxiCapabilities capabilities,
            RestoreV3EventContext eventContext,
            int adjustmentCount)
        {
            if (draft == null || draft.HardwarePlan == null || draft.Target == null || ready == null
                || capabilities == null
                || draft.Target.CompatibilityMode !=
                VmRestoreHardwareCompatibilityMode.PreserveSourceVersion)
            {
                return;
            }
            var decision = VmRestoreHardwareVersionPolicy.PreserveSource(
                draft.HardwarePlan.SourceHardwareVersion,
                capabilities.HardwareVersions);
            // The VMX guest OS is resolved only for the free SSH provider. With no source file set, an
            // empty VMX path is passed.
            var vmxGuestOs = draft.Target.ProviderKind == VmRestoreProviderKind.FreeSsh
                ? VmxGuestOsResolver.Resolve(
                    draft.Source == null || draft.Source.Files == null
                        ? string.Empty
                        : draft.Source.Files.VmxPath,
                    draft.HardwarePlan.GuestId)
                : null;
            // The function name "Execute" and code "0" are fixed here, so the summary line reads
            // like a diagnostic from Execute rather than from this helper.
            SafeLog(RestoreStageLog.FormatDiagnostic(
                "Execute",
                null,
                eventContext,
                "0",
                VmRestoreCompatibilityLogFields.Summary(
                    draft.HardwarePlan.GuestId,
                    vmxGuestOs == null ? string.Empty : vmxGuestOs.VmxGuestOs,
                    decision,
                    ready.RequireResolvedHardwarePlan().HardwareVersion,
                    adjustmentCount)));
        }

        /// <summary>
        /// Passes the result through unchanged and records only abnormal endings through CFunLog,
        /// with all four arguments masked. A null result is recorded as 4223. Successes and 4300
        /// cancellations are not recorded.
        /// </summary>
        private VmRestoreTransactionResult FinishExecute(
            RestoreV3EventContext transactionEvent,
            VmRestoreTransactionResult value,
            [CallerMemberName] string functionName = "",
            [CallerFilePath] string sourceFile = "",
            [CallerLineNumber] int sourceLine = 0)
        {
            var code = value == null ? 4223 : (value.Success ? 0 : value.ErrorCode);
            if (value == null || !value.Success && value.ErrorCode != 4300)
            {
                CFunLog.RecordReturn(
                    "Execute",
                    code,
                    CFunLog.Args(
                        CFunLog.Mask,
                        CFunLog.Mask,
                        CFunLog.Mask,
                        CFunLog.Mask));
            }
            return value;
        }

        /// <summary>
        /// Because of CallerMemberName, calls from Execute are logged under "Execute" together with
        /// Execute's own file and line.
        /// </summary>
        private void TraceCall(
            RestoreV3EventContext eventContext,
            RestoreV3LogField[] fields = null,
            [CallerMemberName] string functionName = "",
            [CallerFilePath] string sourceFile = "",
            [CallerLineNumber] int sourceLine = 0)
        {
            SafeLog(
                RestoreStageLog.FormatCall(functionName, null, eventContext, fields),
                sourceFile,
                sourceLine);
        }

        /// <summary>
        /// Null fields are dropped before formatting, so callers pass only the extras they have, up
        /// to four. A null code is logged as null rather than as text.
        /// </summary>
        private void TraceReturn(
            RestoreV3EventContext eventContext,
            object returnValue,
            string result,
            object code,
            RestoreV3LogField field1 = null,
            RestoreV3LogField field2 = null,
            RestoreV3LogField field3 = null,
            RestoreV3LogField field4 = null,
            [CallerMemberName] string functionName = "",
            [CallerFilePath] string sourceFile = "",
            [CallerLineNumber] int sourceLine = 0)
        {
            SafeLog(
                RestoreStageLog.FormatReturn(
                    functionName,
                    null,
                    eventContext,
                    returnValue,
                    result,
                    code == null ? null : code.ToString(),
                    new RestoreV3LogField[] { field1, field2, field3, field4 }.Where(field => field != null).ToArray()),
                sourceFile,
                sourceLine);
        }

        /// <summary>
        /// Like TraceReturn but without a return value or result, and it takes up to three optional
        /// fields. Null entries are filtered out.
        /// </summary>
        private void TraceDiagnostic(
            RestoreV3EventContext eventContext,
            object code,
            RestoreV3LogField field1 = null,
            RestoreV3LogField field2 = null,
            RestoreV3LogField field3 = null,
            [CallerMemberName] string functionName = "",
            [CallerFilePath] string sourceFile = "",
            [CallerLineNumber] int sourceLine = 0)
        {
            SafeLog(
                RestoreStageLog.FormatDiagnostic(
                    functionName,
                    null,
                    eventContext,
                    code == null ? null : code.ToString(),
                    new RestoreV3LogField[] { field1, field2, field3 }.Where(field => field != null).ToArray()),
                sourceFile,
                sourceLine);
        }

        /// <summary>
        /// Passes a prebuilt field array as is, for callers with a fixed field set larger than
        /// TraceDiagnostic allows.
        /// </summary>
        private void TraceDiagnosticFields(
            RestoreV3EventContext eventContext,
            object code,
            RestoreV3LogField[] fields,
            [CallerMemberName] string functionName = "",
            [CallerFilePath] string sourceFile = "",
            [CallerLineNumber] int sourceLine = 0)
        {
            SafeLog(
                RestoreStageLog.FormatDiagnostic(
                    functionName,
                    null,
                    eventContext,
                    code == null ? null : code.ToString(),
                    fields),
                sourceFile,
                sourceLine);
        }

        /// <summary>
        /// Drops blank messages. Exceptions from CLog and from the observer are swallowed
        /// separately, so a logging failure cannot abort a restore.
        /// </summary>
        private void SafeLog(
            string message,
            [CallerFilePath] string sourceFile = "",
            [CallerLineNumber] int sourceLine = 0)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;
            try
            {
                CLog.WriteLine(message, sourceFile, sourceLine);
            }
            catch
            {
            }
            if (_observer == null)
                return;
            try
            {
                // Still runs when CLog threw, so the observer receives every non-blank message.
                _observer.Observe(message, sourceFile, sourceLine);
            }
            catch
            {
            }
        }

    }
}
