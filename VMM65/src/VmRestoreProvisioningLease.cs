/*
 * Tracks the resources a VM restore provisions so they can either be committed or torn down. A
 * lease moves from Provisioning to Provisioned. From there it either goes through CommitRemote to
 * RemoteCommitted and then to Committed or RollbackIncomplete, or goes through Rollback to
 * RolledBack or RollbackIncomplete. While provisioning, callers register cleanup callbacks as
 * nodes of a cleanup graph, plus release actions. Rollback runs the graph's Execute and turns each
 * node that did not succeed into a diagnostic. State changes happen under one lock, and the
 * release actions run once, newest first, after commit or rollback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using VMHelper.Restore;

namespace VMM65
{
    /// <summary>
    /// Outcome of one cleanup callback. A null code or message becomes an empty string, so
    /// diagnostics built from it never carry null text.
    /// </summary>
    internal sealed class VmRestoreCleanupResult
    {
        private VmRestoreCleanupResult(bool success, string code, string errorMessage,
            bool retryable, bool blocksDependents)
        {
            Success = success;
            Code = code ?? string.Empty;
            ErrorMessage = errorMessage ?? string.Empty;
            Retryable = retryable;
            BlocksDependents = blocksDependents;
        }
        internal bool Success { get; private set; }
        internal string Code { get; private set; }
        internal string ErrorMessage { get; private set; }
        internal bool Retryable { get; private set; }
        internal bool BlocksDependents { get; private set; }
        internal static VmRestoreCleanupResult Succeeded()
        {
            return new VmRestoreCleanupResult(true, string.Empty, string.Empty, false, false);
        }
        /// <summary>
        /// Short form for a plain failure: code "cleanup-failed", retryable and not blocking
        /// dependents, which is the reverse of the defaults on the full overload below.
        /// </summary>
        internal static VmRestoreCleanupResult Failed(string errorMessage)
            { return Failed("cleanup-failed", errorMessage, true, false); }
        /// <summary>
        /// Defaults to not retryable and blocking dependents.
        /// </summary>
        internal static VmRestoreCleanupResult Failed(string code, string errorMessage,
            bool retryable = false, bool blocksDependents = true) {
            return new VmRestoreCleanupResult(false, code, errorMessage, retryable, blocksDependents); }
    }

    /// <summary>
    /// Outcome of a whole rollback. It counts as successful exactly when no diagnostics were
    /// recorded, and a null list is replaced by an empty read-only one so Success and Message work
    /// without null checks.
    /// </summary>
    internal sealed class VmRestoreRollbackResult
    {
        internal VmRestoreRollbackResult(IList<VmRestoreCleanupDiagnostic> diagnostics) { Diagnostics = diagnostics ?? new List<VmRestoreCleanupDiagnostic>().AsReadOnly(); }
        internal IList<VmRestoreCleanupDiagnostic> Diagnostics { get; private set; }
        internal bool Success { get { return Diagnostics.Count == 0; } }
        /// <summary>
        /// Joins each diagnostic's text with "; ", which gives an empty string for a successful
        /// rollback.
        /// </summary>
        internal string Message { get { return string.Join("; ", Diagnostics.Select(x => x.ToString())); } }
    }

    internal sealed class VmRestoreProvisioningLease
    {
        /// <summary>
        /// Guards State, the cleanup graph, the release list, the cached result and both flags.
        /// Rollback also waits and pulses on it so that concurrent rollbacks share one run.
        /// </summary>
        private readonly object _sync = new object();
        private readonly VmRestoreCleanupGraph _cleanupGraph = new VmRestoreCleanupGraph();
        /// <summary>
        /// Callbacks that Release runs once after commit or rollback, in reverse order of
        /// registration.
        /// </summary>
        private readonly List<Action> _releaseActions = new List<Action>();
        private readonly IRestoreLogObserver _observer;
        /// <summary>
        /// Result of the single rollback that ran, handed to later callers and to callers that were
        /// waiting on it.
        /// </summary>
        private VmRestoreRollbackResult _rollbackResult;
        private bool _released;
        /// <summary>
        /// Set by CommitRemote and never cleared. Once true, Rollback does nothing and reports
        /// success.
        /// </summary>
        private bool _remoteCommitted;
        internal VmRestoreProvisioningLease() : this(null) { }
        internal VmRestoreProvisioningLease(IRestoreLogObserver observer)
        {
            _observer = observer;
            State = VmRestoreProvisioningState.Provisioning;
        }

        internal VmRestoreProvisioningState State { get; private set; }
        internal CVirtualMachine VirtualMachine { get; set; }
        internal ResolvedVmRestoreHardwarePlan HardwarePlan { get; set; }
        internal VmRestoreNvramAction NvramAction { get; set; }
        /// <summary>
        /// Shortest form: kind "resource", the identifier doubling as resource identity, no
        /// dependencies and no logging.
        /// </summary>
        internal void RegisterResource(string identifier,
            Func<CancellationToken, VmRestoreCleanupResult> cleanup)
        { RegisterResource(identifier, "resource", identifier, new string[0], null, cleanup); }
        internal void RegisterResource(string identifier, string kind,
            IEnumerable<string> dependsOn, Func<CancellationToken, VmRestoreCleanupResult> cleanup)
        { RegisterResource(identifier, kind, identifier, dependsOn, null, cleanup); }
        internal void RegisterResource(string identifier, string kind, string resourceIdentity,
            IEnumerable<string> dependsOn, Func<CancellationToken, VmRestoreCleanupResult> cleanup)
        { RegisterResource(identifier, kind, resourceIdentity, dependsOn, null, cleanup); }
        /// <summary>
        /// Adds a cleanup node to the graph, only while the lease is still Provisioning. The
        /// identifier, kind, identity and each dependency are sanitized first. A null or blank
        /// identifier therefore reaches the node constructor as an empty or blank string, and the
        /// node constructor rejects it.
        /// </summary>
        internal void RegisterResource(string identifier, string kind, string resourceIdentity,
            IEnumerable<string> dependsOn, RestoreV3EventContext eventContext,
            Func<CancellationToken, VmRestoreCleanupResult> cleanup)
        {
            // Checked before any logging, so a null callback throws without writing a call entry.
            if (cleanup == null) throw new ArgumentNullException("cleanup");
            if (eventContext != null) SafeLog(RestoreStageLog.FormatCall("RegisterResource", null, eventContext,
                RestoreStageLog.Field("resourceKind", kind), RestoreStageLog.Field("resourceId", resourceIdentity)));
            // When an event context is given, a failure is logged as a diagnostic with the
            // exception's HResult, type and message and then rethrown unchanged. The return entry
            // is written only on success.
            try
            {
                lock (_sync)
                {
                    if (State != VmRestoreProvisioningState.Provisioning) throw new InvalidOperationException("resources can only be registered while provisioning");
                    _cleanupGraph.Add(new VmRestoreCleanupNode(Sanitize(identifier), Sanitize(kind), Sanitize(resourceIdentity), (dependsOn ?? new string[0]).Select(Sanitize), cleanup));
                }
            }
            catch (Exception ex)
            {
                if (eventContext != null) SafeLog(RestoreStageLog.FormatDiagnostic("RegisterResource", null, eventContext, ex.HResult.ToString(CultureInfo.InvariantCulture), RestoreStageLog.Field("exceptionType", ex.GetType().Name), RestoreStageLog.Field("message", ex.Message)));
                throw;
            }
            if (eventContext != null) SafeLog(RestoreStageLog.FormatReturn("RegisterResource", null, eventContext, "void", null, null, RestoreStageLog.Field("resourceKind", kind), RestoreStageLog.Field("resourceId", resourceIdentity)));
        }
        /// <summary>
        /// Both IDs are sanitized the same way as at registration, so they are in the same form as
        /// the stored node IDs.
        /// </summary>
        internal void AddResourceDependency(string identifier, string dependencyIdentifier)
        {
            lock (_sync)
            {
                if (State != VmRestoreProvisioningState.Provisioning) throw new InvalidOperationException("resource dependencies can only be registered while provisioning");
                _cleanupGraph.AddDependency(Sanitize(identifier), Sanitize(dependencyIdentifier));
            }
        }
        /// <summary>
        /// Ends the registration phase. After this, no resource, dependency or release action can
        /// be added, and CommitRemote becomes allowed. A second call throws.
        /// </summary>
        internal void MarkProvisioned()
        {
            lock (_sync) { if (State != VmRestoreProvisioningState.Provisioning) throw new InvalidOperationException("lease is not provisioning"); State = VmRestoreProvisioningState.Provisioned; }
        }

        internal void RegisterRelease(Action release)
        {
            if (release == null) throw new ArgumentNullException("release");
            lock (_sync)
            {
                if (State != VmRestoreProvisioningState.Provisioning) throw new InvalidOperationException("release actions can only be registered while provisioning");
                _releaseActions.Add(release);
            }
        }

        /// <summary>
        /// Commits remote resources and then marks local cleanup done in one call, for callers with
        /// no separate local cleanup step.
        /// </summary>
        internal void Commit()
        {
            CommitRemote();
            CompleteLocalCleanup();
        }
        /// <summary>
        /// Valid only from Provisioned. The flag and state are set under the lock before Release
        /// runs, so a Rollback arriving during or after the release actions already sees the commit
        /// and does nothing.
        /// </summary>
        internal void CommitRemote()
        {
            lock (_sync) { if (State != VmRestoreProvisioningState.Provisioned) throw new InvalidOperationException("only a provisioned lease can commit remote resources"); _remoteCommitted = true; State = VmRestoreProvisioningState.RemoteCommitted; }
            Release();
        }
        /// <summary>
        /// Final step after CommitRemote when local cleanup succeeded. Any other state throws.
        /// </summary>
        internal void CompleteLocalCleanup()
        {
            lock (_sync) { if (!_remoteCommitted || State != VmRestoreProvisioningState.RemoteCommitted) { throw new InvalidOperationException("remote resources are not committed"); } State = VmRestoreProvisioningState.Committed; }
        }
        /// <summary>
        /// Records that the remote commit held but local cleanup failed. The lease ends in
        /// RollbackIncomplete, yet Rollback still returns an empty result because _remoteCommitted
        /// is checked first.
        /// </summary>
        internal void MarkLocalCleanupIncomplete()
        {
            lock (_sync) { if (!_remoteCommitted || State != VmRestoreProvisioningState.RemoteCommitted) throw new InvalidOperationException("remote resources are not committed"); State = VmRestoreProvisioningState.RollbackIncomplete; }
        }

        /// <summary>
        /// Runs the cleanup graph at most once per lease. Committed leases get an empty, successful
        /// result. RolledBack and RollbackIncomplete leases get the stored result.
        /// </summary>
        internal VmRestoreRollbackResult Rollback(CancellationToken cancellationToken)
        {
            bool waited = false;
            lock (_sync)
            {
                // Another caller is rolling back. This caller waits for that caller's PulseAll,
                // then returns its stored result rather than running cleanup a second time.
                while (State == VmRestoreProvisioningState.RollingBack)
                {
                    waited = true;
                    Monitor.Wait(_sync);
                }
                if (_remoteCommitted || State == VmRestoreProvisioningState.Committed) return new VmRestoreRollbackResult(new List<VmRestoreCleanupDiagnostic>().AsReadOnly());
                if (State == VmRestoreProvisioningState.RolledBack || State == VmRestoreProvisioningState.RollbackIncomplete || waited) return _rollbackResult;
                State = VmRestoreProvisioningState.RollingBack;
            }
            VmRestoreCleanupExecutionResult executed;
            // The callbacks run without holding the lock. Meanwhile other rollbacks see
            // RollingBack and wait, and registration calls are refused.
            try { executed = _cleanupGraph.Execute(cancellationToken); }
            catch (Exception ex)
            {
                // An exception from the graph itself becomes a single non-retryable
                // "cleanup-graph-failed" diagnostic. Waiters are still woken and release actions
                // still run.
                VmRestoreRollbackResult failed = new VmRestoreRollbackResult(new List<VmRestoreCleanupDiagnostic> { new VmRestoreCleanupDiagnostic("cleanup-graph-failed", string.Empty, Sanitize(ex.Message), false, "graph", string.Empty, false) }.AsReadOnly());
                lock (_sync) { _rollbackResult = failed; State = VmRestoreProvisioningState.RollbackIncomplete; Monitor.PulseAll(_sync); }
                Release();
                return failed;
            }
            // Every node not in the Succeeded state becomes a diagnostic, and the last argument
            // marks nodes left Blocked. For example, with three nodes where one Succeeded, one is
            // Blocked and one is still Pending with no result, there are two diagnostics. The
            // Pending one is coded "cleanup-not-run", and the lease ends RollbackIncomplete.
            var diagnostics = executed.Nodes.Where(x => x.State != VmRestoreCleanupNodeState.Succeeded).Select(x => new VmRestoreCleanupDiagnostic(x.Result == null ? "cleanup-not-run" : x.Result.Code, string.Empty, x.Result == null ? "cleanup did not run" : x.Result.ErrorMessage, x.Result != null && x.Result.Retryable, x.Kind, x.ResourceIdentity, x.State == VmRestoreCleanupNodeState.Blocked)).ToList();
            var result = new VmRestoreRollbackResult(diagnostics.AsReadOnly());
            // PulseAll wakes every caller parked in the wait loop, and each of them then returns
            // _rollbackResult.
            lock (_sync) { _rollbackResult = result; State = executed.Success ? VmRestoreProvisioningState.RolledBack : VmRestoreProvisioningState.RollbackIncomplete; Monitor.PulseAll(_sync); }
            Release();
            return result;
        }

        /// <summary>
        /// Logging wrapper around the rollback above. The caller's file and line are passed through
        /// to each entry. The return is logged with code 0 on success, otherwise 1 and
        /// "cleanup-incomplete". Exceptions are logged and rethrown.
        /// </summary>
        internal VmRestoreRollbackResult Rollback(RestoreV3EventContext eventContext, CancellationToken cancellationToken,
            [CallerFilePath] string sourceFile = "", [CallerLineNumber] int sourceLine = 0)
        {
            SafeLog(RestoreStageLog.FormatCall("Rollback", null, eventContext), sourceFile, sourceLine);
            try { VmRestoreRollbackResult result = Rollback(cancellationToken); SafeLog(RestoreStageLog.FormatReturn("Rollback", null, eventContext, result != null && result.Success ? 0 : 1, null, result != null && result.Success ? "0" : "cleanup-incomplete"), sourceFile, sourceLine); return result; }
            catch (Exception ex) { SafeLog(RestoreStageLog.FormatDiagnostic("Rollback", null, eventContext, ex.HResult.ToString(), RestoreStageLog.Field("exceptionType", ex.GetType().Name), RestoreStageLog.Field("message", Sanitize(ex.Message))), sourceFile, sourceLine); throw; }
        }

        /// <summary>
        /// Runs at most once, guarded by _released. The list is copied in reverse under the lock
        /// and run outside it, so the first action registered runs last. An exception from one
        /// action is swallowed and the rest still run.
        /// </summary>
        private void Release()
        {
            List<Action> actions;
            lock (_sync) { if (_released) return; _released = true; actions = _releaseActions.AsEnumerable().Reverse().ToList(); }
            foreach (Action release in actions)
            {
                try { release(); }
                catch { }
            }
        }

        /// <summary>
        /// Replaces every control character with a space and cuts the text to 512 characters; null
        /// becomes empty. For example, "a\r\nb" becomes "a  b".
        /// </summary>
        private static string Sanitize(string value)
        {
            string clean = value ?? string.Empty;
            var builder = new System.Text.StringBuilder(clean.Length);
            foreach (char ch in clean) builder.Append(char.IsControl(ch) ? ' ' : ch);
            clean = builder.ToString();
            return clean.Length <= 512 ? clean : clean.Substring(0, 512);
        }

        /// <summary>
        /// Writes to CLog and then to the optional observer. Blank messages are skipped, and
        /// failures from either target are swallowed so logging cannot break provisioning or
        /// rollback.
        /// </summary>
        private void SafeLog(string message, [CallerFilePath] string sourceFile = "", [CallerLineNumber] int sourceLine = 0)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            try { CLog.WriteLine(message, sourceFile, sourceLine); } catch { }
            if (_observer == null) return;
            try { _observer.Observe(message, sourceFile, sourceLine); } catch { }
        }
    }

    /// <summary>
    /// One resource in the cleanup graph: its cleanup callback, the IDs it depends on, and settable
    /// state, last result and attempt count.
    /// </summary>
    internal sealed class VmRestoreCleanupNode
    {
        private readonly List<string> _dependsOn;

        internal VmRestoreCleanupNode(string id, string kind, IEnumerable<string> dependsOn, Func<CancellationToken, VmRestoreCleanupResult> cleanup)
            : this(id, kind, id, dependsOn, cleanup)
        {
        }

        /// <summary>
        /// The ID must be non-blank, and kind and identity fall back to empty. Dependencies are
        /// copied into a new list, and the state starts as Pending.
        /// </summary>
        internal VmRestoreCleanupNode(string id, string kind, string resourceIdentity, IEnumerable<string> dependsOn, Func<CancellationToken, VmRestoreCleanupResult> cleanup)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Cleanup node ID is required.", "id");
            if (cleanup == null) throw new ArgumentNullException("cleanup");
            Id = id;
            Kind = kind ?? string.Empty;
            ResourceIdentity = resourceIdentity ?? string.Empty;
            _dependsOn = new List<string>(dependsOn ?? new string[0]);
            Cleanup = cleanup;
            State = VmRestoreCleanupNodeState.Pending;
        }

        internal string Id { get; private set; }
        internal string Kind { get; private set; }
        internal string ResourceIdentity { get; private set; }

        /// <summary>
        /// Read-only view over the live list, so dependencies added later through AddDependency
        /// show up here.
        /// </summary>
        internal IList<string> DependsOn { get { return _dependsOn.AsReadOnly(); } }

        internal Func<CancellationToken, VmRestoreCleanupResult> Cleanup { get; private set; }

        internal VmRestoreCleanupNodeState State { get; set; }

        internal VmRestoreCleanupResult LastResult { get; set; }

        internal int Attempts { get; set; }

        /// <summary>
        /// A dependency already present under ordinal comparison is ignored, so registering it
        /// twice is harmless.
        /// </summary>
        internal void AddDependency(string dependencyId)
        {
            if (string.IsNullOrWhiteSpace(dependencyId)) throw new ArgumentException("Cleanup dependency ID is required.", "dependencyId");
            if (!_dependsOn.Contains(dependencyId, StringComparer.Ordinal)) _dependsOn.Add(dependencyId);
        }
    }

    /// <summary>
    /// Snapshot of a node's fields taken at construction. Later changes to the node's state or
    /// attempt count do not show here.
    /// </summary>
    internal sealed class VmRestoreCleanupNodeResult
    {
        internal VmRestoreCleanupNodeResult(VmRestoreCleanupNode node)
        {
            Id = node.Id;
            Kind = node.Kind;
            ResourceIdentity = node.ResourceIdentity;
            State = node.State;
            Result = node.LastResult;
            Attempts = node.Attempts;
        }

        internal string Id { get; private set; }
        internal string Kind { get; private set; }
        internal string ResourceIdentity { get; private set; }

        internal VmRestoreCleanupNodeState State { get; private set; }

        internal VmRestoreCleanupResult Result { get; private set; }

        internal int Attempts { get; private set; }
    }

    /// <summary>
    /// Results of one graph run, keyed by node ID with ordinal comparison. Two nodes sharing an ID
    /// make ToDictionary throw.
    /// </summary>
    internal sealed class VmRestoreCleanupExecutionResult
    {
        private readonly IDictionary<string, VmRestoreCleanupNodeResult> _nodes;

        internal VmRestoreCleanupExecutionResult(IEnumerable<VmRestoreCleanupNode> nodes)
        {
            _nodes = nodes.ToDictionary(x => x.Id, x => new VmRestoreCleanupNodeResult(x), StringComparer.Ordinal);
        }

        internal bool Success
        {
            // True for a graph with no nodes, since All holds on an empty set.
            get { return _nodes.Values.All(x => x.State == VmRestoreCleanupNodeState.Succeeded); }
        }

        internal VmRestoreCleanupNodeResult this[string id]
        {
            // Throws KeyNotFoundException for an ID that is not in the run.
            get { return _nodes[id]; }
        }

        internal IList<VmRestoreCleanupNodeResult> Nodes
        {
            // Builds a new read-only copy on every call.
            get { return _nodes.Values.ToList().AsReadOnly(); }
        }
    }
}
