/*
 * Estimates how many datastore bytes a ready restore plan needs, for the capacity check to compare
 * against free space. Calculate walks the plan's disks and adds each disk's contribution. A thin
 * disk contributes its source's allocated size when the source catalog gives a usable value;
 * otherwise, and for every non-thin disk, the disk's logical size is used. The payload is then
 * raised by a rounded-up percentage and a fixed overhead. Invalid plans, invalid disks and
 * arithmetic overflow each produce a failed result with a diagnostic code instead of an exception.
 */
using System;
using VMM65;

namespace VMM65 {
    /// <summary>
    /// The thin, fallback and thick totals break down how the payload was formed. Their sum before
    /// margin and overhead is the disk payload.
    /// </summary>
    internal sealed class VmRestorePlannedCapacityResult {
        private VmRestorePlannedCapacityResult(bool success, long requiredBytes,
            long thinAllocatedBytes, long thinFallbackLogicalBytes, long thickLogicalBytes,
            string diagnosticCode, string message) {
            Success = success;
            RequiredBytes = requiredBytes;
            ThinAllocatedBytes = thinAllocatedBytes;
            ThinFallbackLogicalBytes = thinFallbackLogicalBytes;
            ThickLogicalBytes = thickLogicalBytes;
            DiagnosticCode = diagnosticCode ?? string.Empty;
            Message = message ?? string.Empty;
        }

        internal bool Success { get; private set; }
        internal long RequiredBytes { get; private set; }
        internal long ThinAllocatedBytes { get; private set; }
        internal long ThinFallbackLogicalBytes { get; private set; }
        internal long ThickLogicalBytes { get; private set; }
        internal string DiagnosticCode { get; private set; }
        internal string Message { get; private set; }

        internal static VmRestorePlannedCapacityResult Succeeded(long requiredBytes,
            long thinAllocatedBytes, long thinFallbackLogicalBytes, long thickLogicalBytes) {
            return new VmRestorePlannedCapacityResult(true, requiredBytes,
                thinAllocatedBytes, thinFallbackLogicalBytes, thickLogicalBytes,
                string.Empty, string.Empty);
        }

        internal static VmRestorePlannedCapacityResult Failed(string diagnosticCode, string message) {
            // Failure zeroes every byte figure, so RequiredBytes must not be used unless Success
            // is true.
            return new VmRestorePlannedCapacityResult(false, 0, 0, 0, 0, diagnosticCode, message);
        }
    }

    /// <summary>
    /// Computes the datastore space required by the planned disks: the logical size
    /// of thick disks, the allocated size of thin disks when known (otherwise their
    /// logical size), plus a safety margin and a fixed overhead.
    /// </summary>
    internal static class VmRestorePlannedCapacityCalculator {
        /// <summary>
        /// 64 MiB, added once per plan, not per disk.
        /// </summary>
        internal const long FixedOverheadBytes = 64L * 1024L * 1024L;
        internal const int SafetyPercent = 5;

        /// <summary>
        /// An empty disk collection is valid and yields only the overhead: safety on a payload of 0
        /// is 0, so 67108864 bytes are required.
        /// </summary>
        internal static VmRestorePlannedCapacityResult Calculate(VmRestoreExecutionPlan execution) {
            if (execution == null || execution.State != VmRestoreExecutionPlanState.Ready ||
                execution.HardwarePlan == null || execution.HardwarePlan.Disks == null) {
                return VmRestorePlannedCapacityResult.Failed("planned-capacity-input-invalid",
                    "Ready restore execution plan and disk collection are required.");
            }
            try {
                long diskPayload = 0, thinAllocated = 0, thinFallback = 0, thick = 0;
                foreach (VmRestoreDiskPlan disk in execution.HardwarePlan.Disks) {
                    // One bad disk fails the whole calculation; no partial total is returned.
                    if (disk == null || disk.SizeKilobytes <= 0)
                        return VmRestorePlannedCapacityResult.Failed("planned-disk-size-invalid",
                            "Every planned disk must have a positive logical size.");
                    // Sizes arrive in kilobytes. Converting inside checked makes a huge size take
                    // the overflow path below.
                    long logicalBytes = checked(disk.SizeKilobytes * 1024L);
                    long contribution = logicalBytes;
                    // Any format other than thin, including null, is counted at full logical size.
                    if (IsThin(disk.ProvisioningFormat)) {
                        long allocatedBytes;
                        if (TryGetThinAllocatedBytes(execution, disk.LogicalId, logicalBytes, out allocatedBytes)) {
                            contribution = allocatedBytes;
                            thinAllocated = checked(thinAllocated + allocatedBytes);
                        } else {
                            thinFallback = checked(thinFallback + logicalBytes);
                        }
                    } else {
                        thick = checked(thick + logicalBytes);
                    }
                    diskPayload = checked(diskPayload + contribution);
                }
                // Integer ceiling of 5 percent. A payload of 1000 gives (5000 + 99) / 100 = 50,
                // and 1001 gives (5005 + 99) / 100 = 51, so any fraction rounds up.
                long safety = checked((diskPayload * SafetyPercent + 99L) / 100L);
                long required = checked(diskPayload + safety + FixedOverheadBytes);
                return VmRestorePlannedCapacityResult.Succeeded(required,
                    thinAllocated, thinFallback, thick);
            } catch (OverflowException) {
                // Every checked step above reports through this one code.
                return VmRestorePlannedCapacityResult.Failed("planned-capacity-overflow",
                    "Planned restore capacity exceeds the supported range.");
            }
        }

        private static bool IsThin(string provisioningFormat) {
            return string.Equals(provisioningFormat, "thin", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns false, so the caller falls back to the logical size, when the plan has no source
        /// catalog, TryGetUnique fails for the id, or the allocated size is missing, negative or
        /// larger than the logical size. An allocated size of 0 is accepted, so that disk adds
        /// nothing to the payload.
        /// </summary>
        private static bool TryGetThinAllocatedBytes(VmRestoreExecutionPlan execution,
            string logicalId, long logicalBytes, out long allocatedBytes) {
            allocatedBytes = 0;
            VmRestoreDiskSourceCatalog catalog = execution.Source == null ? null : execution.Source.DiskSources;
            VmRestoreDiskSourceEntry source;
            if (catalog == null || !catalog.TryGetUnique(logicalId, out source) ||
                source.AllocatedBytes == null || source.AllocatedBytes.Value < 0 ||
                source.AllocatedBytes.Value > logicalBytes) {
                return false;
            }
            allocatedBytes = source.AllocatedBytes.Value;
            return true;
        }
    }
}
