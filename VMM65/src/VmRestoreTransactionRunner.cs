/*
 * Runs a VM restore as a transaction: provision, run the restore work against the returned lease,
 * commit the lease's remote resources, then run local cleanup. Exceptions and null results from
 * the provision, restore and cleanup callbacks become failure results with fixed codes instead of
 * escaping. Any failure before commit rolls the lease back, then still runs local cleanup and
 * merges its diagnostics. After commit only local cleanup remains, and its failure leaves the
 * transaction successful but flagged. Each stage reports its outcome through TraceReturn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using VMHelper.Restore;

namespace VMM65
{
    internal sealed class VmRestoreTransactionRunner
    {
        private readonly IRestoreLogObserver _observer;

        internal VmRestoreTransactionRunner()
            : this(null)
        {
        }

        internal VmRestoreTransactionRunner(IRestoreLogObserver observer)
        {
            _observer = observer;
        }

        /// <summary>
        /// Provision and restore are required, while localCleanup may be null. Codes are 4223 for
        /// provisioning and commit failures, 4220 for restore failures, and 4300 for any stage that
        /// was cancelled.
        /// </summary>
        internal VmRestoreTransactionResult Execute(
            string providerName,
            RestoreV3LogContext logContext,
            Func<CancellationToken, VmRestoreProvisioningResult> provision,
            Func<VmRestoreProvisioningLease, CancellationToken, VmRestoreOperationResult> restore,
            Func<CancellationToken, VmRestoreLocalCleanupResult> localCleanup,
            CancellationToken cancellationToken)
        {
            if (provision == null) throw new ArgumentNullException("provision");
            if (restore == null) throw new ArgumentNullException("restore");

            VmRestoreProvisioningResult provisioning;
            try
            {
                // A token that is already cancelled skips the callback entirely. An
                // OperationCanceledException thrown inside the callback is treated the same way.
                provisioning = cancellationToken.IsCancellationRequested
                    ? VmRestoreProvisioningResult.Cancelled()
                    : provision(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                provisioning = VmRestoreProvisioningResult.Cancelled();
            }
            catch (Exception ex)
            {
                provisioning = VmRestoreProvisioningResult.Failed(4223, (providerName ?? "restore") + " provision failed: " + Sanitize(ex.Message));
            }

            // A provider returning null instead of a result counts as a provisioning failure.
            if (provisioning == null)
            {
                provisioning = VmRestoreProvisioningResult.Failed(4223, (providerName ?? "restore") + " returned no provisioning result");
            }

            VmRestoreProvisioningLease lease = provisioning.Lease;
            // A failed provisioning may still return a partial lease, and that lease is rolled
            // back; a null lease gives an empty rollback. Local cleanup runs after the rollback,
            // and its failures are appended.
            if (!provisioning.Success)
            {
                VmRestoreTransactionResult failure = Failed(provisioning.Canceled ? 4300 : NonZero(provisioning.ErrorCode, 4223), provisioning.ErrorMessage, lease, Rollback(lease, logContext));
                return AppendLocalCleanup(failure, localCleanup, lease, logContext);
            }
            // Nothing can be rolled back here, and local cleanup is not run on this path.
            if (lease == null)
            {
                return Failed(4223, (providerName ?? "restore") + " returned no provisioning lease", null, EmptyRollback());
            }

            VmRestoreOperationResult operation;
            try
            {
                operation = cancellationToken.IsCancellationRequested
                    ? VmRestoreOperationResult.Cancelled()
                    : restore(lease, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                operation = VmRestoreOperationResult.Cancelled();
            }
            catch (Exception ex)
            {
                operation = VmRestoreOperationResult.Failed(4220, "restore transaction failed: " + Sanitize(ex.Message));
            }

            if (operation == null)
            {
                operation = VmRestoreOperationResult.Failed(4220, "restore transaction returned no result");
            }
            TraceReturn(logContext, "restore-work", operation.Success ? 0 : operation.ErrorCode,
                operation.Success ? "success" : "failed");

            if (!operation.Success)
            {
                // A cancelled operation always reports 4300. Otherwise NonZero keeps a failure
                // from reporting 0, so a failed operation with ErrorCode 0 is reported as 4220.
                VmRestoreTransactionResult failure = Failed(operation.Canceled ? 4300 : NonZero(operation.ErrorCode, 4220), operation.ErrorMessage, lease, Rollback(lease, logContext));
                return AppendLocalCleanup(failure, localCleanup, lease, logContext);
            }

            // CommitRemote throws unless MarkProvisioned moved the lease to Provisioned during
            // provision or restore. That exception lands in the catch below, and the lease is
            // rolled back like any other failure.
            try
            {
                lease.CommitRemote();
            }
            catch (Exception ex)
            {
                TraceReturn(logContext, "provisioning-commit", 4223, "failed");
                VmRestoreTransactionResult failure = Failed(4223, (providerName ?? "restore") + " commit failed: " + Sanitize(ex.Message), lease, Rollback(lease, logContext));
                return AppendLocalCleanup(failure, localCleanup, lease, logContext);
            }
            TraceReturn(logContext, "provisioning-commit", 0, "success");
            // With no local cleanup, the lease goes straight to Committed.
            if (localCleanup == null)
            {
                lease.CompleteLocalCleanup();
                return new VmRestoreTransactionResult(true, 0, string.Empty, string.Empty, lease);
            }
            VmRestoreLocalCleanupResult localResult = RunLocalCleanup(localCleanup, logContext);
            if (localResult.Success)
            {
                lease.CompleteLocalCleanup();
                return new VmRestoreTransactionResult(true, 0, string.Empty, string.Empty, localResult.Diagnostics, false, lease);
            }
            else
            {
                // Remote resources are kept. The result stays successful but carries the cleanup
                // message and diagnostics with the flag set, and the lease ends in
                // RollbackIncomplete.
                lease.MarkLocalCleanupIncomplete();
                return new VmRestoreTransactionResult(true, 0, string.Empty, localResult.Message, localResult.Diagnostics, true, lease);
            }
        }

        /// <summary>
        /// Returns the primary failure untouched when there is no cleanup or the cleanup succeeded.
        /// Otherwise it concatenates the rollback diagnostics and then the local ones, and rebuilds
        /// the result with the same code and message and the flag set.
        /// </summary>
        private VmRestoreTransactionResult AppendLocalCleanup(VmRestoreTransactionResult primary,
            Func<CancellationToken, VmRestoreLocalCleanupResult> cleanup,
            VmRestoreProvisioningLease lease, RestoreV3LogContext logContext)
        {
            if (cleanup == null) return primary;
            VmRestoreLocalCleanupResult local = RunLocalCleanup(cleanup, logContext);
            if (local.Success) return primary;
            var diagnostics = (primary.CleanupDetails ?? new List<VmRestoreCleanupDiagnostic>())
                .Concat(local.Diagnostics).ToList().AsReadOnly();
            return new VmRestoreTransactionResult(false, primary.ErrorCode, primary.ErrorMessage,
                string.Join("; ", diagnostics.Select(x => x.ToString())), diagnostics, true, lease);
        }

        /// <summary>
        /// Passes CancellationToken.None so cleanup still runs after the transaction was cancelled.
        /// A null result or an exception becomes a retryable failure diagnostic. The outcome is
        /// traced as step "restore-point-unmount", with 4260 on failure.
        /// </summary>
        private VmRestoreLocalCleanupResult RunLocalCleanup(
            Func<CancellationToken, VmRestoreLocalCleanupResult> cleanup,
            RestoreV3LogContext logContext)
        {
            VmRestoreLocalCleanupResult result;
            try
            {
                result = cleanup(CancellationToken.None)
                    ?? VmRestoreLocalCleanupResult.Failed(new VmRestoreCleanupDiagnostic("local-cleanup-no-result", string.Empty, "local cleanup returned no result", true));
            }
            catch (Exception ex)
            {
                result = VmRestoreLocalCleanupResult.Failed(new VmRestoreCleanupDiagnostic("local-cleanup-exception", ex.HResult.ToString(), Sanitize(ex.Message), true));
            }
            TraceReturn(logContext, "restore-point-unmount", result.Success ? 0 : 4260,
                result.Success ? "success" : "failed");
            return result;
        }

        /// <summary>
        /// Rolls back without cancellation, so teardown is not cut short by the caller's token. A
        /// missing lease counts as a successful empty rollback. An exception from the lease becomes
        /// a single retryable "rollback-exception" diagnostic.
        /// </summary>
        private VmRestoreRollbackResult Rollback(VmRestoreProvisioningLease lease, RestoreV3LogContext logContext)
        {
            if (lease == null)
            {
                VmRestoreRollbackResult none = EmptyRollback();
                TraceReturn(logContext, "provisioning-rollback", 0, "success");
                return none;
            }
            VmRestoreRollbackResult result;
            try { result = lease.Rollback(new RestoreV3EventContext(logContext == null ? (int?)null : logContext.TaskId, "rollback"), CancellationToken.None); }
            catch (Exception ex)
            {
                result = new VmRestoreRollbackResult(new List<VmRestoreCleanupDiagnostic> { new VmRestoreCleanupDiagnostic("rollback-exception", ex.HResult.ToString(), Sanitize(ex.Message), true) }.AsReadOnly());
            }
            TraceReturn(logContext, "provisioning-rollback", result.Success ? 0 : 4223,
                result.Success ? "success" : "failed");
            return result;
        }

        /// <summary>
        /// Logs one return entry for the named step under the Execute call, using the task ID from
        /// the log context when there is one. Failures from CLog or the observer are swallowed.
        /// </summary>
        private void TraceReturn(RestoreV3LogContext logContext, string step, int code, string result,
            [CallerFilePath] string sourceFile = "", [CallerLineNumber] int sourceLine = 0)
        {
            string message = RestoreStageLog.FormatReturn("Execute", logContext,
                new RestoreV3EventContext(logContext == null ? (int?)null : logContext.TaskId, step),
                code, result, code.ToString());
            try { CLog.WriteLine(message, sourceFile, sourceLine); }
            catch { }
            if (_observer == null) return;
            try { _observer.Observe(message, sourceFile, sourceLine); }
            catch { }
        }
        /// <summary>
        /// A null rollback counts as empty. The flag is set only when the rollback left
        /// diagnostics.
        /// </summary>
        private static VmRestoreTransactionResult Failed(int errorCode, string errorMessage,
            VmRestoreProvisioningLease lease, VmRestoreRollbackResult rollback)
        {
            rollback = rollback ?? EmptyRollback();
            return new VmRestoreTransactionResult(false, errorCode, errorMessage, rollback.Message, rollback.Diagnostics, !rollback.Success, lease);
        }

        private static VmRestoreRollbackResult EmptyRollback()
        {
            return new VmRestoreRollbackResult(new List<VmRestoreCleanupDiagnostic>().AsReadOnly());
        }

        /// <summary>
        /// Maps 0 to the fallback so a failure never reports the success code. For example,
        /// NonZero(0, 4223) is 4223 and NonZero(17, 4223) is 17.
        /// </summary>
        private static int NonZero(int value, int fallback)
        {
            return value == 0 ? fallback : value;
        }

        /// <summary>
        /// Replaces CR and LF with spaces so the message stays on one log line, then cuts it to 512
        /// characters; null becomes empty.
        /// </summary>
        private static string Sanitize(string message)
        {
            string clean = (message ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            return clean.Length <= 512 ? clean : clean.Substring(0, 512);
        }
    }
}
