/*
 * Runs restore rollback cleanup in two forms. VmRestoreCleanupGraph holds named cleanup callbacks
 * with dependencies and runs them in dependency order, recording per-node state so a later Execute
 * can retry only what is left. VmRestoreLocalCleanup handles the fixed local case: it unmounts a
 * restore volume, then deletes a temporary directory that must sit under the task's temp root.
 * Every unmount or delete goes through a bounded retry loop, and each problem becomes a
 * VmRestoreCleanupDiagnostic in a VmRestoreLocalCleanupResult.
 * FileSystemVmRestoreLocalCleanupOperations supplies the real unmount and directory deletion
 * behind the operations interface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using VMHelper.Restore;

namespace VMM65 {
    /// <summary>
    /// All access to nodes goes through _sync, and Execute holds that lock while the cleanup
    /// callbacks run. Add and AddDependency calls made during a run therefore wait until it
    /// finishes.
    /// </summary>
    internal sealed class VmRestoreCleanupGraph {
        private readonly object _sync = new object();
        private readonly Dictionary<string, VmRestoreCleanupNode> _nodes =
            new Dictionary<string, VmRestoreCleanupNode>(StringComparer.Ordinal);
        /// <summary>
        /// Kept separately because Dictionary enumeration order is not part of its contract. This
        /// list is what makes the execution order deterministic.
        /// </summary>
        private readonly List<string> _registrationOrder = new List<string>();

        internal void Add(VmRestoreCleanupNode node) {
            if (node == null) throw new ArgumentNullException("node");
            lock (_sync) {
                if (_nodes.ContainsKey(node.Id))
                    throw new InvalidOperationException("Cleanup node is duplicated: " + node.Id);
                _nodes.Add(node.Id, node);
                _registrationOrder.Add(node.Id);
            }
        }

        /// <summary>
        /// The dependency id is not checked here. An unknown id only surfaces when Execute builds
        /// the order and throws.
        /// </summary>
        internal void AddDependency(string nodeId, string dependencyId) {
            lock (_sync) {
                VmRestoreCleanupNode node;
                if (!_nodes.TryGetValue(nodeId, out node))
                    throw new InvalidOperationException("Cleanup node is missing: " + nodeId);
                node.AddDependency(dependencyId);
            }
        }

        /// <summary>
        /// Dependencies are always placed before their dependents, so each dependency's state is
        /// final for this pass when a node is checked. Calling Execute again retries nodes that are
        /// Blocked, or Failed with a retryable result, and leaves succeeded nodes alone.
        /// </summary>
        internal VmRestoreCleanupExecutionResult Execute(CancellationToken cancellationToken) {
            lock (_sync) {
                // Missing dependencies or cycles throw here, before any callback runs.
                IList<VmRestoreCleanupNode> ordered = TopologicalOrder();
                foreach (VmRestoreCleanupNode node in ordered) {
                    if (node.State == VmRestoreCleanupNodeState.Succeeded) continue;
                    // Non-retryable failures are left as they are. A failure with no LastResult is
                    // run again.
                    if (node.State == VmRestoreCleanupNodeState.Failed && node.LastResult != null && !node.LastResult.Retryable)
                        continue;
                    // A node whose dependency failed or was blocked is marked Blocked, not Failed.
                    // The non-retryable skip above never applies to it, so it is reconsidered on
                    // every later Execute.
                    if (node.DependsOn.Any(id => _nodes[id].State != VmRestoreCleanupNodeState.Succeeded)) {
                        node.State = VmRestoreCleanupNodeState.Blocked;
                        node.LastResult = VmRestoreCleanupResult.Failed(
                            "cleanup-dependency-blocked",
                            "cleanup requires successful dependencies: " +
                            string.Join(",", node.DependsOn.Where(id => _nodes[id].State != VmRestoreCleanupNodeState.Succeeded).ToArray()),
                            false,
                            true);
                        continue;
                    }

                    node.State = VmRestoreCleanupNodeState.Running;
                    // Attempts counts invocations, including ones that throw. Blocked and skipped
                    // nodes do not count.
                    node.Attempts++;
                    try {
                        VmRestoreCleanupResult result = node.Cleanup.Invoke(cancellationToken);
                        // A null result is turned into a failure so LastResult is never null when
                        // the state is set below.
                        node.LastResult = result ?? VmRestoreCleanupResult.Failed(
                            "cleanup-no-result", "Cleanup returned no result.", true, true);
                    } catch (Exception ex) {
                        // Any exception, including cancellation raised inside the callback, is
                        // recorded as this node's failure, and the loop goes on to the remaining
                        // nodes.
                        node.LastResult = VmRestoreCleanupResult.Failed(
                            "cleanup-exception", Sanitize(ex.Message), true, true);
                    }
                    node.State = node.LastResult.Success
                        ? VmRestoreCleanupNodeState.Succeeded
                        : VmRestoreCleanupNodeState.Failed;
                }
                // The result is built from the full ordered list, including nodes skipped in this
                // pass, so it shows every node's current state.
                return new VmRestoreCleanupExecutionResult(ordered);
            }
        }

        /// <summary>
        /// Later-registered nodes are visited first, and each visit places a node's dependencies
        /// ahead of it. With no dependencies, nodes registered A, B, C run as C, B, A.
        /// </summary>
        private IList<VmRestoreCleanupNode> TopologicalOrder() {
            // Validate all edges first so execution and diagnostics describe one
            // unambiguous graph; registration order provides deterministic ties.
            foreach (VmRestoreCleanupNode node in _nodes.Values) {
                foreach (string dependency in node.DependsOn) {
                    if (!_nodes.ContainsKey(dependency))
                        throw new InvalidOperationException("Cleanup dependency is missing: " + dependency);
                }
            }

            var order = new List<VmRestoreCleanupNode>();
            var visiting = new HashSet<string>(StringComparer.Ordinal);
            var visited = new HashSet<string>(StringComparer.Ordinal);
            for (int index = _registrationOrder.Count - 1; index >= 0; index--) {
                Visit(_nodes[_registrationOrder[index]], visiting, visited, order);
            }
            return order;
        }

        /// <summary>
        /// Depth-first post-order. A node is appended only after all its dependencies, which are
        /// visited in ordinal id order so sibling order does not depend on the order edges were
        /// added.
        /// </summary>
        private void Visit(VmRestoreCleanupNode node, ISet<string> visiting, ISet<string> visited,
            IList<VmRestoreCleanupNode> result) {
            if (visited.Contains(node.Id)) return;
            // An id still in visiting has been reached again through its own dependency chain,
            // which means a cycle.
            if (!visiting.Add(node.Id))
                throw new InvalidOperationException("Cleanup dependency cycle detected at: " + node.Id);
            foreach (string dependency in node.DependsOn.OrderBy(x => x, StringComparer.Ordinal))
                Visit(_nodes[dependency], visiting, visited, result);
            visiting.Remove(node.Id);
            visited.Add(node.Id);
            result.Add(node);
        }

        /// <summary>
        /// Replaces CR and LF with spaces so one message stays on one log line, then cuts it to 512
        /// characters.
        /// </summary>
        private static string Sanitize(string value) {
            string sanitized = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            return sanitized.Length <= 512 ? sanitized : sanitized.Substring(0, 512);
        }
    }

    internal sealed class VmRestoreCleanupDiagnostic {
        /// <summary>
        /// Chains to the five-argument constructor with an empty identity, which in turn uses an
        /// empty resource kind and leaves Blocked false.
        /// </summary>
        internal VmRestoreCleanupDiagnostic(string code, string nativeCode, string message, bool retryable)
            : this(code, nativeCode, message, retryable, string.Empty) {
        }

        internal VmRestoreCleanupDiagnostic(string code, string nativeCode, string message,
            bool retryable, string resourceKind, string resourceIdentity, bool blocked) {
            // Every string is stripped of line breaks and limited to 512 characters; null becomes
            // empty.
            Code = Sanitize(code);
            NativeCode = Sanitize(nativeCode);
            Message = Sanitize(message);
            Retryable = retryable;
            ResourceKind = Sanitize(resourceKind);
            ResourceIdentity = Sanitize(resourceIdentity);
            Blocked = blocked;
        }

        internal VmRestoreCleanupDiagnostic(string code, string nativeCode, string message,
            bool retryable, string resourceIdentity)
            : this(code, nativeCode, message, retryable, string.Empty, resourceIdentity, false) {
        }

        internal string Code { get; private set; }
        internal string NativeCode { get; private set; }
        internal string Message { get; private set; }
        internal bool Retryable { get; private set; }
        internal string ResourceKind { get; private set; }
        internal string ResourceIdentity { get; private set; }
        internal bool Blocked { get; private set; }

        /// <summary>
        /// Builds code(native)[kind:identity][blocked]: message and leaves out empty parts. For
        /// example, "a(7)[volume:v][blocked]: m". The brackets appear when either kind or identity
        /// is set, so an identity-only diagnostic renders as "[:id]".
        /// </summary>
        public override string ToString() {
            string result = Code;
            if (!string.IsNullOrEmpty(NativeCode)) result += "(" + NativeCode + ")";
            if (!string.IsNullOrEmpty(ResourceKind) || !string.IsNullOrEmpty(ResourceIdentity))
                result += "[" + ResourceKind + ":" + ResourceIdentity + "]";
            if (Blocked) result += "[blocked]";
            if (!string.IsNullOrEmpty(Message)) result += ": " + Message;
            return result;
        }

        private static string Sanitize(string value) {
            string sanitized = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            return sanitized.Length <= 512 ? sanitized : sanitized.Substring(0, 512);
        }
    }

    internal sealed class VmRestoreLocalCleanupResult {
        /// <summary>
        /// The factories always pass a list, so the null fallback only guards this private
        /// constructor.
        /// </summary>
        private VmRestoreLocalCleanupResult(IList<VmRestoreCleanupDiagnostic> diagnostics) {
            Diagnostics =
                diagnostics ?? new List<VmRestoreCleanupDiagnostic>().AsReadOnly();
        }

        /// <summary>
        /// Success depends only on the count, so Failed called with no diagnostics still reports
        /// success.
        /// </summary>
        internal bool Success {
            get { return Diagnostics.Count == 0; }
        }

        internal IList<VmRestoreCleanupDiagnostic> Diagnostics {
            get;
            private set;
        }

        internal string Message {
            // Joins each diagnostic's ToString with "; " into one summary line.
            get { return string.Join("; ", Diagnostics.Select(x => x.ToString()).ToArray()); }
        }

        internal static VmRestoreLocalCleanupResult Succeeded() {
            return new VmRestoreLocalCleanupResult(
                new List<VmRestoreCleanupDiagnostic>().AsReadOnly());
        }

        internal static VmRestoreLocalCleanupResult Failed(params VmRestoreCleanupDiagnostic[] diagnostics) {
            return new VmRestoreLocalCleanupResult(
                new List<VmRestoreCleanupDiagnostic>(diagnostics ?? new VmRestoreCleanupDiagnostic[0])
                    .AsReadOnly());
        }
    }

    internal sealed class VmRestoreLocalCleanup {
        /// <summary>
        /// Each entry is the wait before one attempt: immediate, then after 1 second, then after 5
        /// seconds. That gives three attempts per operation.
        /// </summary>
        private static readonly TimeSpan[] RetryDelays = new[] {
            TimeSpan.Zero,
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(5)
        };

        private readonly IVmRestoreLocalCleanupOperations _operations;
        private readonly string _taskTempRoot;
        /// <summary>
        /// Injectable so callers can replace real waiting, for example with a no-op.
        /// </summary>
        private readonly Action<TimeSpan, CancellationToken> _delay;

        internal VmRestoreLocalCleanup(IVmRestoreLocalCleanupOperations operations,
            string taskTempRoot)
            : this(operations, taskTempRoot, (delay, token) => token.WaitHandle.WaitOne(delay)) {
        }

        internal VmRestoreLocalCleanup(IVmRestoreLocalCleanupOperations operations,
            string taskTempRoot, Action<TimeSpan, CancellationToken> delay) {
            _operations = operations ?? throw new ArgumentNullException("operations");
            if (string.IsNullOrWhiteSpace(taskTempRoot)) throw new ArgumentException("Task temp root is required.", "taskTempRoot");
            // The root is stored as a full path so TryNormalizeTaskDirectory compares two
            // normalized paths.
            _taskTempRoot = System.IO.Path.GetFullPath(taskTempRoot);
            _delay = delay ?? throw new ArgumentNullException("delay");
        }

        /// <summary>
        /// Unmount runs first, then directory deletion, because the directory may still be in use
        /// while the volume is mounted. Either argument may be blank to skip that step.
        /// Cancellation observed between attempts throws OperationCanceledException out of this
        /// method instead of becoming a diagnostic.
        /// </summary>
        internal VmRestoreLocalCleanupResult Execute(string volumePath, string tempDirectory,
            CancellationToken cancellationToken, RestoreV3LogContext logContext = null) {
            var diagnostics = new List<VmRestoreCleanupDiagnostic>();
            var logEvent = new RestoreV3EventContext(
                logContext == null ? (int?)null : logContext.TaskId,
                "rollback-resource");
            bool unmountSucceeded = true;
            if (!string.IsNullOrWhiteSpace(volumePath)) {
                int lastError = 0;
                // The closure writes each attempt's code into lastError, so the diagnostic reports
                // the code from the final attempt that set it.
                bool unmounted = Retry(cancellationToken, () =>
                    _operations.Unmount(volumePath, out lastError));
                if (!unmounted) {
                    unmountSucceeded = false;
                    SafeLog(RestoreStageLog.FormatDiagnostic("Execute", null, logEvent, "local-unmount-failed",
                        RestoreStageLog.Field("resourceKind", "volume"),
                        RestoreStageLog.Field("resourceId", SanitizeIdentity(volumePath)),
                        RestoreStageLog.Field("nativeCode", lastError)));
                    diagnostics.Add(new VmRestoreCleanupDiagnostic(
                        "local-unmount-failed", lastError.ToString(),
                        "restore volume could not be unmounted", true, "volume", volumePath, false));
                }
            }
            if (!string.IsNullOrWhiteSpace(tempDirectory)) {
                string normalized;
                // A path outside the root is rejected without any delete attempt, and marked
                // non-retryable because retrying the same path cannot succeed.
                if (!TryNormalizeTaskDirectory(tempDirectory, out normalized)) {
                    SafeLog(RestoreStageLog.FormatDiagnostic("Execute", null, logEvent,
                        "local-temp-path-invalid",
                        RestoreStageLog.Field("resourceKind", "directory"),
                        RestoreStageLog.Field("resourceId", SanitizeIdentity(tempDirectory))));
                    diagnostics.Add(new VmRestoreCleanupDiagnostic(
                        "local-temp-path-invalid", string.Empty,
                        "temporary directory is outside the restore task root", false,
                        "directory", tempDirectory, false));
                } else {
                    // When the volume is still mounted, deletion is not attempted. The method
                    // returns right away with both the unmount failure and this blocked
                    // diagnostic, which is marked retryable so a later run can finish the cleanup.
                    if (!unmountSucceeded) {
                        SafeLog(RestoreStageLog.FormatDiagnostic("Execute", null, logEvent,
                            "local-temp-delete-blocked",
                            RestoreStageLog.Field("resourceKind", "directory"),
                            RestoreStageLog.Field("resourceId", SanitizeIdentity(normalized)),
                            RestoreStageLog.Field("dependency", "volume-unmount")));
                        diagnostics.Add(new VmRestoreCleanupDiagnostic(
                            "local-temp-delete-blocked", string.Empty,
                            "temporary directory cleanup requires a successful unmount", true,
                            "directory", normalized, true));
                        return diagnostics.Count == 0
                            ? VmRestoreLocalCleanupResult.Succeeded()
                            : VmRestoreLocalCleanupResult.Failed(diagnostics.ToArray());
                    }
                    string lastError = string.Empty;
                    // A directory that no longer exists counts as deleted, so a retry after a
                    // partial earlier delete still succeeds.
                    bool deleted = Retry(cancellationToken, () => _operations.DeleteDirectory(
                        normalized, out lastError));
                    if (!deleted) {
                        SafeLog(RestoreStageLog.FormatDiagnostic("Execute", null, logEvent,
                            "local-temp-delete-failed",
                            RestoreStageLog.Field("resourceKind", "directory"),
                            RestoreStageLog.Field("resourceId", SanitizeIdentity(normalized)),
                            RestoreStageLog.Field("nativeCode", "io"),
                            RestoreStageLog.Field("message", SanitizeIdentity(lastError))));
                        // The raw error text is passed on, and the diagnostic constructor strips
                        // its line breaks and limits its length.
                        diagnostics.Add(new VmRestoreCleanupDiagnostic(
                            "local-temp-delete-failed", "io", lastError, true,
                            "directory", normalized, false));
                    }
                }
            }
            return diagnostics.Count == 0
                ? VmRestoreLocalCleanupResult.Succeeded()
                : VmRestoreLocalCleanupResult.Failed(diagnostics.ToArray());
        }

        /// <summary>
        /// Cancellation is checked before each wait and each attempt, and it is the only thing that
        /// escapes. Exceptions thrown by the operation itself are swallowed, so the loop always
        /// ends after three attempts.
        /// </summary>
        private bool Retry(CancellationToken cancellationToken, Func<bool> operation) {
            foreach (TimeSpan delay in RetryDelays) {
                cancellationToken.ThrowIfCancellationRequested();
                if (delay > TimeSpan.Zero) _delay(delay, cancellationToken);
                try {
                    if (operation()) return true;
                } catch {
                    // An exception counts as a failed attempt so cleanup remains bounded.
                }
            }
            return false;
        }

        /// <summary>
        /// Accepts only paths strictly below the root, compared case-insensitively. With root
        /// C:\tmp\task1 the prefix is C:\tmp\task1\, so C:\tmp\task1\x passes while C:\tmp\task10\x
        /// and the root itself are rejected. Relative segments are resolved by GetFullPath first,
        /// so C:\tmp\task1\..\other is rejected too.
        /// </summary>
        private bool TryNormalizeTaskDirectory(string directoryPath, out string normalized) {
            try {
                normalized = System.IO.Path.GetFullPath(directoryPath);
                string root = _taskTempRoot.TrimEnd(
                    System.IO.Path.DirectorySeparatorChar,
                    System.IO.Path.AltDirectorySeparatorChar);
                string prefix = root + System.IO.Path.DirectorySeparatorChar;
                return normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            } catch {
                normalized = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// The caller attributes are filled at each SafeLog call, so the log records where in
        /// Execute the event came from, not this helper.
        /// </summary>
        private static void SafeLog(string message,
            [CallerFilePath] string sourceFile = "",
            [CallerLineNumber] int sourceLine = 0) {
            if (string.IsNullOrWhiteSpace(message)) return;
            try {
                CLog.WriteLine(message, sourceFile, sourceLine);
            } catch {
                // Logging is diagnostic only and must never interrupt local
                // resource cleanup or hide the owning task's original result.
            }
        }

        private static string SanitizeIdentity(string value) {
            string sanitized = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            return sanitized.Length <= 512 ? sanitized : sanitized.Substring(0, 512);
        }
    }

    internal sealed class FileSystemVmRestoreLocalCleanupOperations :
        IVmRestoreLocalCleanupOperations {
        public bool Unmount(string volumePath, out int errorCode) {
            errorCode = 0;
            // The code is reset to 0 before the native call so a failure that sets no code reports
            // 0 instead of a leftover value.
            return VMCommon.VHDHelper.Unmount(volumePath, ref errorCode);
        }

        /// <summary>
        /// Deletes recursively. A missing directory is a success, and any exception becomes a false
        /// return with its message, so callers never see a throw from here.
        /// </summary>
        public bool DeleteDirectory(string directoryPath, out string errorMessage) {
            try {
                if (System.IO.Directory.Exists(directoryPath))
                    System.IO.Directory.Delete(directoryPath, true);
                errorMessage = string.Empty;
                return true;
            } catch (Exception ex) {
                errorMessage = ex.Message;
                return false;
            }
        }
    }
}
