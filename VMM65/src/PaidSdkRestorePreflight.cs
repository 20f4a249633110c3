/*
 * Runs restore work for one target at a time within a process and carries the outcome of a
 * preflight check. PaidSdkRestoreTargetLock.Acquire blocks until the target's one-slot semaphore
 * is free and returns a releaser. A successful preflight result holds that releaser, so disposing
 * the result is what lets the next restore of the same target proceed. Failed results hold no lock
 * and report a health state, diagnostic code and message instead, with null text stored as empty
 * strings.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace VMM65 {
    internal sealed class PaidSdkRestorePreflightResult : IDisposable {
        private IDisposable _targetLock;

        private PaidSdkRestorePreflightResult(bool success,
                                             PaidSdkRestoreHealthState healthState,
                                             string diagnosticCode,
                                             string message,
                                             IDisposable targetLock) {
            Success = success;
            HealthState = healthState;
            DiagnosticCode = diagnosticCode ?? string.Empty;
            Message = message ?? string.Empty;
            _targetLock = targetLock;
        }

        internal bool Success { get; private set; }
        internal PaidSdkRestoreHealthState HealthState { get; private set; }
        internal string DiagnosticCode { get; private set; }
        internal string Message { get; private set; }

        internal static PaidSdkRestorePreflightResult Succeeded(IDisposable targetLock) {
            // A successful preflight has proved the target absent.
            return new PaidSdkRestorePreflightResult(true, PaidSdkRestoreHealthState.Absent,
                string.Empty, string.Empty, targetLock);
        }

        internal static PaidSdkRestorePreflightResult Failed(PaidSdkRestoreHealthState healthState,
                                                            string diagnosticCode,
                                                            string message) {
            return new PaidSdkRestorePreflightResult(false, healthState, diagnosticCode, message, null);
        }

        public void Dispose() {
            // Exchange with null makes Dispose idempotent across threads: only the first call gets
            // the lock and releases it, later calls find null and do nothing.
            var toRelease = Interlocked.Exchange(ref _targetLock, null);
            if (toRelease != null) toRelease.Dispose();
        }
    }

    /// <summary>
    /// One in-process lock per resolved vSphere restore target.
    /// </summary>
    internal static class PaidSdkRestoreTargetLock {
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks =
            new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.Ordinal);

        internal static IDisposable Acquire(VmRestoreExecutionPlan execution, CancellationToken cancellationToken) {
            if (execution == null || execution.Target == null) throw new ArgumentException("Restore target is required.", "execution");
            var key = BuildKey(execution.Target);
            // ConcurrentDictionary stores one semaphore per key even if two threads race here, so
            // every caller for the same target waits on the same gate with a count of one.
            var gate = Locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
            // Waits with no timeout; if the token is cancelled first, Wait throws
            // OperationCanceledException and no releaser is returned, so there is nothing to
            // release.
            gate.Wait(cancellationToken);
            return new Releaser(gate);
        }

        /// <summary>
        /// Joins six target parts with '|' and upper-cases the result, so keys differing only in
        /// case share a lock; null parts become empty. Example: server "s1", host "h1", the rest
        /// null gives "S1|H1||||".
        /// </summary>
        private static string BuildKey(VmRestoreTargetSpec target) {
            return string.Join("|", new[] {
                target.ServerUuid ?? string.Empty,
                target.HostUuid ?? string.Empty,
                target.DatastoreUuid ?? string.Empty,
                target.DatastoreName ?? string.Empty,
                target.VmDirectoryName ?? string.Empty,
                target.InventoryName ?? string.Empty
            }).ToUpperInvariant();
        }

        /// <summary>
        /// Dispose calls Release at most once, so disposing the same releaser twice cannot release
        /// the semaphore twice.
        /// </summary>
        private sealed class Releaser : IDisposable {
            private SemaphoreSlim _targetLock;
            internal Releaser(SemaphoreSlim targetLock) { _targetLock = targetLock; }
            public void Dispose() {
                var toRelease = Interlocked.Exchange(ref _targetLock, null);
                if (toRelease != null) toRelease.Release();
            }
        }
    }
}
