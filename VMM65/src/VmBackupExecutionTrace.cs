/*
 * Collects the facts of one VM backup run behind a single lock and hands them out as a detached
 * snapshot object. The facts are requested and actual mode, provider, CBT states and decision,
 * snapshot consistency and transfer policy. Every setter and Snapshot take the same lock, so a
 * snapshot never shows half of a multi-field call such as RecordCbt. Blank text values are stored
 * as "Unknown" and all other text is trimmed.
 */
using System;

namespace VMM65
{
    /// <summary>
    /// Read-only outside the assembly because its setters are internal; Snapshot fills it once, so
    /// later recording leaves a copy already taken unchanged.
    /// </summary>
    public sealed class VmBackupExecutionTraceSnapshot
    {
        public int RequestedBackupMode { get; internal set; }
        public int ActualBackupMode { get; internal set; }
        public string Provider { get; internal set; }
        public string InitialCbtState { get; internal set; }
        public string FinalCbtState { get; internal set; }
        public string CbtDecisionReason { get; internal set; }
        public string SnapshotConsistency { get; internal set; }
        public int MaxRetryCount { get; internal set; }
        public int DiskConcurrency { get; internal set; }
        public string VerifyMode { get; internal set; }
    }

    public sealed class VmBackupExecutionTrace
    {
        private int _requestedBackupMode;
        private int _actualBackupMode;
        private string _provider;
        private string _initialCbtState;
        private string _finalCbtState;
        private string _cbtDecisionReason;
        private string _snapshotConsistency;
        private int _maxRetryCount;
        private int _diskConcurrency;
        private string _verifyMode;
        private readonly object _syncRoot = new object();

        /// <summary>
        /// A new trace starts as after Reset(0): both modes 0, both counts 0 and every text field
        /// "Unknown".
        /// </summary>
        public VmBackupExecutionTrace()
        {
            Reset(0);
        }

        /// <summary>
        /// Clears every field, not only the ones recorded since the last reset.
        /// </summary>
        public void Reset(int requestedBackupMode)
        {
            lock (_syncRoot)
            {
                _requestedBackupMode = requestedBackupMode;
                // The actual mode equals the requested one until RecordActualBackupMode overrides
                // it.
                _actualBackupMode = requestedBackupMode;
                _provider = "Unknown";
                _initialCbtState = "Unknown";
                _finalCbtState = "Unknown";
                _cbtDecisionReason = "Unknown";
                _snapshotConsistency = "Unknown";
                _maxRetryCount = 0;
                _diskConcurrency = 0;
                _verifyMode = "Unknown";
            }
        }

        public void RecordProvider(string provider)
        {
            lock (_syncRoot)
            {
                _provider = Fact(provider);
            }
        }

        public void RecordCbt(string initialState, string finalState, string decisionReason)
        {
            lock (_syncRoot)
            {
                _initialCbtState = Fact(initialState);
                _finalCbtState = Fact(finalState);
                _cbtDecisionReason = Fact(decisionReason);
            }
        }

        public void RecordSnapshotConsistency(string finalConsistency)
        {
            lock (_syncRoot)
            {
                _snapshotConsistency = Fact(finalConsistency);
            }
        }

        public void RecordActualBackupMode(int actualBackupMode)
        {
            lock (_syncRoot)
            {
                _actualBackupMode = actualBackupMode;
            }
        }

        public void RecordTransferPolicy(int maxRetryCount, int diskConcurrency, string verifyMode)
        {
            lock (_syncRoot)
            {
                // Counts are stored as given with no range check; only the verify mode is
                // normalised.
                _maxRetryCount = maxRetryCount;
                _diskConcurrency = diskConcurrency;
                _verifyMode = Fact(verifyMode);
            }
        }

        public VmBackupExecutionTraceSnapshot Snapshot()
        {
            lock (_syncRoot)
            {
                return new VmBackupExecutionTraceSnapshot
                {
                    RequestedBackupMode = _requestedBackupMode,
                    ActualBackupMode = _actualBackupMode,
                    Provider = _provider,
                    InitialCbtState = _initialCbtState,
                    FinalCbtState = _finalCbtState,
                    CbtDecisionReason = _cbtDecisionReason,
                    SnapshotConsistency = _snapshotConsistency,
                    MaxRetryCount = _maxRetryCount,
                    DiskConcurrency = _diskConcurrency,
                    VerifyMode = _verifyMode
                };
            }
        }

        /// <summary>
        /// For example, "  Enabled " becomes "Enabled", and null, empty or whitespace becomes
        /// "Unknown".
        /// </summary>
        private static string Fact(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "Unknown" : value.Trim();
        }
    }
}
