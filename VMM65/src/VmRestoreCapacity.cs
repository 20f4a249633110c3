/*
 * Checks whether one target datastore can hold a restore payload and packs the verdict into an
 * immutable result. The caller passes in the datastore's existence, refresh status and raw
 * total/used byte counts. VmRestoreDatastoreCapacityEvaluator.Evaluate checks those inputs in a
 * fixed order and returns the first failure it hits, or success with the derived free space. The
 * result class is built only through its Succeeded and Failed factories, which share one private
 * constructor path.
 */
namespace VMM65 {
    /// <summary>
    /// Pure capacity decision model for restore preflight. It never mutates
    /// datastore state and keeps native calls outside this decision logic.
    /// </summary>
    internal sealed class VmRestoreDatastoreCapacityResult {
        internal bool Success { get; private set; }
        internal int ErrorCode { get; private set; }
        internal VmRestoreDatastoreCapacityFailureKind FailureKind { get; private set; }
        internal string DatastoreName { get; private set; }
        internal long RequiredBytes { get; private set; }
        internal long FreeBytes { get; private set; }
        internal long TotalBytes { get; private set; }
        internal long UsedBytes { get; private set; }
        internal int DatastoreUpdateCode { get; private set; }
        /// <summary>
        /// Unlike the other properties this one has a public-to-assembly setter, so callers can
        /// overwrite the value of 1 that Create assigns.
        /// </summary>
        internal int CheckedDatastoreCount { get; set; }
        internal string Message { get; private set; }

        internal static VmRestoreDatastoreCapacityResult Succeeded(string datastoreName,
            long requiredBytes, long freeBytes, long totalBytes, long usedBytes) {
            // Success always carries error code 0, failure kind None, update code 0 and an empty
            // message.
            return Create(true, 0, VmRestoreDatastoreCapacityFailureKind.None,
                datastoreName, requiredBytes, freeBytes, totalBytes, usedBytes, 0, string.Empty);
        }

        internal static VmRestoreDatastoreCapacityResult Failed(int errorCode,
            VmRestoreDatastoreCapacityFailureKind failureKind, string datastoreName,
            long requiredBytes, long freeBytes, long totalBytes, long usedBytes,
            int datastoreUpdateCode, string message) {
            return Create(false, errorCode, failureKind, datastoreName, requiredBytes,
                freeBytes, totalBytes, usedBytes, datastoreUpdateCode, message);
        }

        private static VmRestoreDatastoreCapacityResult Create(bool success, int errorCode,
            VmRestoreDatastoreCapacityFailureKind failureKind, string datastoreName,
            long requiredBytes, long freeBytes, long totalBytes, long usedBytes,
            int datastoreUpdateCode, string message) {
            // Null names and messages become empty strings, so consumers never see null in
            // DatastoreName or Message.
            return new VmRestoreDatastoreCapacityResult {
                Success = success, ErrorCode = errorCode, FailureKind = failureKind,
                DatastoreName = datastoreName ?? string.Empty,
                RequiredBytes = requiredBytes, FreeBytes = freeBytes,
                TotalBytes = totalBytes, UsedBytes = usedBytes,
                DatastoreUpdateCode = datastoreUpdateCode, CheckedDatastoreCount = 1,
                Message = message ?? string.Empty
            };
        }
    }

    internal static class VmRestoreDatastoreCapacityEvaluator {
        /// <summary>
        /// Checks run in this order: input validity, existence, refresh status and raw counts, then
        /// free space. Only the first failing check is reported, so a datastore that is both
        /// missing and given invalid input reports 4218.
        /// </summary>
        internal static VmRestoreDatastoreCapacityResult Evaluate(string datastoreName,
            long requiredBytes, bool datastoreExists, int datastoreUpdateCode,
            long totalBytes, long usedBytes) {
            // A requiredBytes of zero is accepted. FreeBytes is reported as 0 here because free
            // space is never computed on this path.
            if (string.IsNullOrWhiteSpace(datastoreName) || requiredBytes < 0) {
                return VmRestoreDatastoreCapacityResult.Failed(4218,
                    VmRestoreDatastoreCapacityFailureKind.InvalidCapacity,
                    datastoreName, requiredBytes, 0, totalBytes, usedBytes,
                    datastoreUpdateCode, "Restore datastore capacity input is invalid.");
            }
            if (!datastoreExists) {
                // All capacity figures and the update code are zeroed, so values the caller passed
                // for a missing datastore never appear in the result.
                return VmRestoreDatastoreCapacityResult.Failed(4252,
                    VmRestoreDatastoreCapacityFailureKind.DatastoreNotFound,
                    datastoreName, requiredBytes, 0, 0, 0, 0,
                    "The target datastore is unavailable or does not exist.");
            }
            // Rejecting used > total and negative counts guarantees the subtraction below is never
            // negative and cannot overflow.
            if (datastoreUpdateCode != 0 || totalBytes < 0 || usedBytes < 0 ||
                usedBytes > totalBytes) {
                return VmRestoreDatastoreCapacityResult.Failed(4257,
                    VmRestoreDatastoreCapacityFailureKind.DatastoreRefreshFailed,
                    datastoreName, requiredBytes, 0, totalBytes, usedBytes,
                    datastoreUpdateCode, "Failed to refresh target datastore capacity information.");
            }
            // For example, total 100 and used 60 give free 40. A requirement of 45 then fails with
            // 4253, while 40 passes.
            long freeBytes = totalBytes - usedBytes;
            // The comparison is strict, so a payload exactly equal to free space succeeds.
            if (freeBytes < requiredBytes) {
                return VmRestoreDatastoreCapacityResult.Failed(4253,
                    VmRestoreDatastoreCapacityFailureKind.InsufficientSpace,
                    datastoreName, requiredBytes, freeBytes, totalBytes, usedBytes, 0,
                    "The target datastore does not have enough free space for the restore payload." +
                    " Free space from disks scheduled for later deletion is not counted.");
            }
            return VmRestoreDatastoreCapacityResult.Succeeded(datastoreName, requiredBytes,
                freeBytes, totalBytes, usedBytes);
        }
    }
}
