using System;
using System.Collections.Generic;
using System.Linq;

namespace VMM65 {
    // Provider execution sees a stable read-only collection; a null source becomes empty.
    public static class VmRestoreExecV3Policy {
        public static IList<T> NormalizeOptional<T>(IEnumerable<T> source){
            return (source==null ? new List<T>() : source.ToList()).AsReadOnly();
        }
        // Only a definite not-found result may enter the first-restore-on-target
        // branch; every other lookup failure remains a visible restore failure.
        public static VmRestoreOriginalVmDecision DecideOriginalVm(bool virtualMachineFound, int lookupErrorCode)
        {
            if (virtualMachineFound) return VmRestoreOriginalVmDecision.RestoreExisting;
            // 4267 is the only lookup code treated as definitely not found.
            return lookupErrorCode == 4267
                ? VmRestoreOriginalVmDecision.ExistVmMissingFallbackToNew
                : VmRestoreOriginalVmDecision.ConnectionStateFailure;
        }
    }
    // Native add-in results may be delivered from more than one thread. This
    // latch lets only the first terminal result for an item or task through.
    public sealed class VmRestoreTerminalCallbackGate {
        private int _itemTerminal;
        private int _taskTerminal;
        /// <summary>
        /// CompareExchange lets exactly one caller go from 0 to 1. Every later call returns false.
        /// </summary>
        public bool TryEnterItem(){ return System.Threading.Interlocked.CompareExchange(ref _itemTerminal, 1, 0) == 0; }
        public bool TryEnterTask(){ return System.Threading.Interlocked.CompareExchange(ref _taskTerminal, 1, 0) == 0; }
    }

    public sealed class VmExecV3WorkerWaitResult {
        internal VmExecV3WorkerWaitResult(bool completed,
            bool cancellationRequested, bool timedOut){
            Completed = completed;
            CancellationRequested = cancellationRequested;
            TimedOut = timedOut;
        }
        public bool Completed { get; private set; }          // blocking worker actually exited
        public bool CancellationRequested { get; private set; }
        public bool TimedOut { get; private set; }           // cancellation shutdown missed its deadline
    }

    // The waiter polls bounded joins, reports progress while waiting, requests
    // cancellation once and makes shutdown expiry explicit.
    public static class VmExecV3WorkerWaiter {
        /// <summary>
        /// Returns Completed only after the worker has actually exited. When the shutdown deadline
        /// passes, the worker may still be running.
        /// </summary>
        public static VmExecV3WorkerWaitResult Wait(System.Threading.Thread worker,
            Func<bool> isCancellationRequested, Action requestCancellation,
            Action<int> reportProgress, TimeSpan pollInterval,
            TimeSpan cancellationShutdownTimeout){
            if (worker == null) throw new ArgumentNullException("worker");
            if (isCancellationRequested == null) throw new ArgumentNullException("isCancellationRequested");
            if (requestCancellation == null) throw new ArgumentNullException("requestCancellation");
            if (reportProgress == null) throw new ArgumentNullException("reportProgress");
            if (pollInterval <= TimeSpan.Zero) throw new ArgumentOutOfRangeException("pollInterval");
            if (cancellationShutdownTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException("cancellationShutdownTimeout");
            bool cancellationPhase = false; DateTime deadline = DateTime.MaxValue;
            // Rounded down to whole milliseconds but never below 1. For example, 0.4 ms becomes 1.
            int milliseconds = Math.Max(1, (int)pollInterval.TotalMilliseconds);
            while (!worker.Join(milliseconds)) {
                // Exceptions from the callbacks are swallowed so a faulty observer can't abandon
                // the join loop.
                try { reportProgress(milliseconds); } catch { }
                // Cancellation is requested only once. The shutdown deadline starts when
                // cancellation is first seen, not when the wait begins.
                if (!cancellationPhase && isCancellationRequested()) {
                    cancellationPhase = true;
                    deadline = DateTime.UtcNow.Add(cancellationShutdownTimeout);
                    try { requestCancellation(); } catch { }
                }
                if (cancellationPhase && DateTime.UtcNow >= deadline)
                    return new VmExecV3WorkerWaitResult(false, true, true);
            }
            return new VmExecV3WorkerWaitResult(true,
                cancellationPhase || isCancellationRequested(), false);
        }
    }
}
