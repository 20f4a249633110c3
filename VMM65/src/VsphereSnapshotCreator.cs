/*
 * Takes a vSphere snapshot of a VM and records which consistency it actually got.
 * VsphereSnapshotCreator asks its IVsphereSnapshotCreateOperations for one attempt, with the
 * quiesce flag chosen by SnapshotConsistencyResolution. It makes a second, unquiesced attempt only
 * when the first fails with a quiesce fault, then reads the snapshot tree to see whether the
 * snapshot is quiesced. VsphereSnapshotCreateOperations is the live implementation: it starts
 * CreateSnapshot_Task, waits for it, logs one structured line per attempt and takes the snapshot
 * MOR from the task info. Attempts come back as VsphereSnapshotCreateAttemptResult and are wrapped
 * in VsphereSnapshotCreateResult.
 */
using System;
using VMHelper.Logging;

namespace VMM65
{
    /// <summary>
    /// One snapshot create attempt. Success is true only when a snapshot MOR was obtained.
    /// </summary>
    internal sealed class VsphereSnapshotCreateAttemptResult
    {
        private VsphereSnapshotCreateAttemptResult(bool success, Vim25Api.ManagedObjectReference snapshotMor,
            VsphereTaskWaitResult waitResult)
        {
            Success = success;
            SnapshotMor = snapshotMor;
            WaitResult = waitResult;
        }

        internal bool Success { get; private set; }
        internal Vim25Api.ManagedObjectReference SnapshotMor { get; private set; }
        internal VsphereTaskWaitResult WaitResult { get; private set; }

        internal static VsphereSnapshotCreateAttemptResult Succeeded(
            Vim25Api.ManagedObjectReference snapshotMor)
        {
            // A task that finished without a MOR counts as failed, with a result-error wait result
            // so callers have a reason to report.
            return new VsphereSnapshotCreateAttemptResult(snapshotMor != null, snapshotMor,
                snapshotMor == null ?
                    VsphereTaskWaitResult.Failed("result-error", "Snapshot task returned no snapshot MOR.") :
                    VsphereTaskWaitResult.Succeeded());
        }

        internal static VsphereSnapshotCreateAttemptResult Failed(
            VsphereTaskWaitResult waitResult)
        {
            // A missing wait result is replaced with an observation-error one, so WaitResult is
            // never null on an attempt built by these factories.
            return new VsphereSnapshotCreateAttemptResult(false, null,
                waitResult ?? VsphereTaskWaitResult.Failed("observation-error",
                    "Snapshot task returned no wait result."));
        }
    }

    /// <summary>
    /// Final result of Create: the attempt that counts, the consistency requested, whether the
    /// final attempt asked for quiesce, and what the snapshot actually reports.
    /// </summary>
    internal sealed class VsphereSnapshotCreateResult
    {
        private VsphereSnapshotCreateResult(VsphereSnapshotCreateAttemptResult attempt,
            SnapshotConsistency requestedConsistency, bool requestedQuiesce,
            bool finalAttemptQuiesce, bool fallbackUsed, string fallbackReason,
            SnapshotConsistency finalConsistency, bool consistencyVerified)
        {
            Attempt = attempt;
            RequestedConsistency = requestedConsistency;
            RequestedQuiesce = requestedQuiesce;
            FinalAttemptQuiesce = finalAttemptQuiesce;
            FallbackUsed = fallbackUsed;
            FallbackReason = fallbackReason ?? string.Empty;
            FinalConsistency = finalConsistency;
            ConsistencyVerified = consistencyVerified;
        }

        /// <summary>
        /// Success, SnapshotMor and WaitResult are read through the attempt; a null attempt reads
        /// as failed, with no MOR and no wait result.
        /// </summary>
        internal bool Success { get { return Attempt != null && Attempt.Success; } }
        internal Vim25Api.ManagedObjectReference SnapshotMor
        {
            get { return Attempt == null ? null : Attempt.SnapshotMor; }
        }
        internal VsphereTaskWaitResult WaitResult
        {
            get { return Attempt == null ? null : Attempt.WaitResult; }
        }
        internal SnapshotConsistency RequestedConsistency { get; private set; }
        internal bool RequestedQuiesce { get; private set; }
        internal bool FinalAttemptQuiesce { get; private set; }
        internal bool FallbackUsed { get; private set; }
        internal string FallbackReason { get; private set; }
        internal SnapshotConsistency FinalConsistency { get; private set; }
        internal bool ConsistencyVerified { get; private set; }
        private VsphereSnapshotCreateAttemptResult Attempt { get; set; }

        /// <summary>
        /// Failed attempts take the defaults, so their final consistency is Unknown and unverified.
        /// </summary>
        internal static VsphereSnapshotCreateResult FromAttempt(
            VsphereSnapshotCreateAttemptResult attempt, SnapshotConsistency requestedConsistency,
            bool requestedQuiesce, bool finalAttemptQuiesce, bool fallbackUsed,
            string fallbackReason, SnapshotConsistency finalConsistency = SnapshotConsistency.Unknown,
            bool consistencyVerified = false)
        {
            return new VsphereSnapshotCreateResult(attempt, requestedConsistency, requestedQuiesce,
                finalAttemptQuiesce, fallbackUsed, fallbackReason, finalConsistency, consistencyVerified);
        }
    }

    internal sealed class VsphereSnapshotCreator
    {
        private readonly IVsphereSnapshotCreateOperations _operations;

        internal VsphereSnapshotCreator(IVsphereSnapshotCreateOperations operations)
        {
            _operations = operations ?? throw new ArgumentNullException("operations");
        }

        // A quiesce fault on the first attempt is retried without quiesce and names
        // the fault type as the fallback reason; other attempt failures are returned as they are.
        internal VsphereSnapshotCreateResult Create(CVirtualMachine vm, string snapshotName,
            SnapshotConsistencyResolution consistency)
        {
            if (consistency == null) throw new ArgumentNullException("consistency");
            // The first attempt quiesces only if the resolution allows it. For crash consistency,
            // or when the plugin is missing, it is unquiesced.
            VsphereSnapshotCreateAttemptResult requestedAttempt = _operations.Create(vm,
                snapshotName, string.Empty, consistency.InitialAttemptQuiesce);
            // A retry needs all of these: a failed attempt, a quiesced first attempt, and a
            // quiesce fault anywhere in the fault's cause chain.
            if (!requestedAttempt.Success && consistency.InitialAttemptQuiesce &&
                requestedAttempt.WaitResult != null &&
                VsphereSnapshotFaultClassifier.IsQuiesceFailure(requestedAttempt.WaitResult.Fault))
            {
                VsphereSnapshotCreateAttemptResult fallback = _operations.Create(vm, snapshotName,
                    string.Empty, false);
                // The retry result reports an unquiesced final attempt and a fallback, with the
                // first fault's type as the reason. If the retry also fails, its failure is what
                // is returned.
                return FinalizeSuccessfulAttempt(vm, fallback, consistency, false, true,
                    requestedAttempt.WaitResult.FaultType);
            }
            // Without a retry, the resolution's fallback state carries through, such as
            // VddkPluginUnavailable.
            return FinalizeSuccessfulAttempt(vm, requestedAttempt, consistency,
                consistency.InitialAttemptQuiesce, consistency.FallbackUsed,
                consistency.FallbackReason);
        }

        private VsphereSnapshotCreateResult FinalizeSuccessfulAttempt(CVirtualMachine vm,
            VsphereSnapshotCreateAttemptResult attempt, SnapshotConsistencyResolution consistency,
            bool finalAttemptQuiesce, bool fallbackUsed, string fallbackReason)
        {
            // Failed attempts are passed on without reading the snapshot tree.
            if (attempt == null || !attempt.Success)
            {
                return VsphereSnapshotCreateResult.FromAttempt(attempt,
                    consistency.RequestedConsistency, consistency.RequestedQuiesce,
                    finalAttemptQuiesce, fallbackUsed, fallbackReason);
            }
            bool quiesced;
            // Consistency is judged from the snapshot tree, not from the flag that was sent. Only
            // a readable, quiesced snapshot counts as application consistent; an unreadable one is
            // treated as crash consistent.
            bool readable = _operations.TryReadSnapshotQuiesced(vm, attempt.SnapshotMor, out quiesced);
            SnapshotConsistency finalConsistency = readable && quiesced ?
                SnapshotConsistency.ApplicationConsistent : SnapshotConsistency.CrashConsistent;
            // A downgrade of an application-consistent request is recorded as a fallback unless
            // one is already recorded, in which case the earlier reason stays. If a quiesced
            // attempt succeeds but the tree reports quiesced false, the reason is
            // SnapshotReportedNotQuiesced and ConsistencyVerified is true. If the tree cannot be
            // read, the reason is SnapshotConsistencyUnverified and ConsistencyVerified is false.
            if (consistency.RequestedConsistency == SnapshotConsistency.ApplicationConsistent &&
                finalConsistency == SnapshotConsistency.CrashConsistent && !fallbackUsed)
            {
                fallbackUsed = true;
                fallbackReason = readable ? "SnapshotReportedNotQuiesced" :
                    "SnapshotConsistencyUnverified";
            }
            return VsphereSnapshotCreateResult.FromAttempt(attempt,
                consistency.RequestedConsistency, consistency.RequestedQuiesce,
                finalAttemptQuiesce, fallbackUsed, fallbackReason, finalConsistency, readable);
        }
    }

    internal sealed class VsphereSnapshotCreateOperations : IVsphereSnapshotCreateOperations
    {
        public VsphereSnapshotCreateAttemptResult Create(CVirtualMachine vm,
            string snapshotName, string description, bool quiesce)
        {
            // A null VM fails at once with validation-error, before any server call or log line.
            if (vm == null) return VsphereSnapshotCreateAttemptResult.Failed(
                VsphereTaskWaitResult.Failed("validation-error", "Virtual machine is required."));
            Vim25Api.ManagedObjectReference task = null;
            bool completedObservation = false;
            try
            {
                ServiceUtil service = vm.GetService();
                // The fourth argument is the memory flag, so no memory state is captured; quiesce
                // follows the caller.
                task = service.GetSrvConnection()._service
                    .CreateSnapshot_Task(vm.GetSelf(), snapshotName, description, false, quiesce);
                VsphereTaskWaitResult wait = service.WaitForTaskResult(task,
                    VsphereTaskWaitOptions.ForSdkTask("snapshot-create",
                        "VimPortType.CreateSnapshot_Task", 900, false));
                // Log result code: 0 on success, otherwise the wait's HResult when it is nonzero,
                // otherwise 4222.
                int result = wait != null && wait.Success ? 0 :
                    wait != null && wait.HResult != 0 ? wait.HResult : 4222;
                // One structured log line per observed attempt. Diagnostic text is attached only
                // to failures that have a wait result.
                CLog.WriteLine(V3StructuredLog.Backup.Completed("snapshot-create",
                    result == 0 ? "success" : "failed", result, null, "VimPortType.CreateSnapshot_Task",
                    null,
                    new[]
                    {
                        V3LogField.Value("snapshotName", snapshotName),
                        V3LogField.Value("quiesce", quiesce),
                        V3LogField.Value("sdkTask", task == null ? "*" : task.Value),
                        V3LogField.Value("sdkState", wait == null ? "missing-result" : wait.State)
                    },
                    result == 0 || wait == null ? null : wait.ToDiagnosticText()).ToString());
                // Set after logging, so an exception from the task-info read below is not logged a
                // second time; it is still returned as an observation failure.
                completedObservation = true;
                if (wait == null || !wait.Success)
                {
                    return VsphereSnapshotCreateAttemptResult.Failed(wait);
                }
                // The SDK returns the snapshot MOR when CreateSnapshot_Task finishes.
                Vim25Api.TaskInfo info = service.GetDynamicProperty(task, "info") as Vim25Api.TaskInfo;
                // If the task info or its result is missing, or the result is not a MOR, Succeeded
                // turns this into a failed attempt.
                return VsphereSnapshotCreateAttemptResult.Succeeded(
                    info == null ? null : info.result as Vim25Api.ManagedObjectReference);
            }
            catch (Exception ex)
            {
                // Exceptions thrown before the log line get their own failed log entry, using 4222
                // when the exception has no HResult.
                if (!completedObservation)
                {
                    CLog.WriteLine(V3StructuredLog.Backup.Completed("snapshot-create", "failed",
                        ex.HResult == 0 ? 4222 : ex.HResult,
                        null, "VimPortType.CreateSnapshot_Task", null,
                        new[]
                        {
                            V3LogField.Value("snapshotName", snapshotName),
                            V3LogField.Value("quiesce", quiesce),
                            V3LogField.Value("sdkTask", task == null ? "*" : task.Value),
                            V3LogField.Value("sdkState", "exception")
                        },
                        ex.GetType().Name + ": " + ex.Message).ToString());
                }
                return VsphereSnapshotCreateAttemptResult.Failed(
                    VsphereTaskWaitResult.ObservationFailed(ex));
            }
        }

        public bool TryReadSnapshotQuiesced(CVirtualMachine vm,
            Vim25Api.ManagedObjectReference snapshotMor, out bool quiesced)
        {
            // quiesced stays false whenever the method returns false.
            quiesced = false;
            if (vm == null) return false;
            try
            {
                Vim25Api.VirtualMachineSnapshotInfo info = vm.listSnapshot();
                Vim25Api.VirtualMachineSnapshotTree node;
                // The snapshot is looked up by MOR in the VM's snapshot tree; not finding it
                // counts as unreadable.
                if (!VsphereSnapshotTreeFinder.TryFind(info == null ? null : info.rootSnapshotList,
                        snapshotMor, out node))
                    return false;
                quiesced = node.quiesced;
                return true;
            }
            catch
            {
                // Any exception while listing or searching counts as unreadable, which
                // FinalizeSuccessfulAttempt treats as crash consistent and unverified.
                return false;
            }
        }
    }
}
