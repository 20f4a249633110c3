/*
 * Defines the result types that restore steps hand to each other, plus a helper that builds paths
 * inside a mounted restore volume. The provisioning, operation and transaction results have
 * private setters, so they do not change after they are built. Their factories set the success
 * flag, the error code and the cancel flag together, and a null message becomes an empty string.
 * VmRestoreVolumeWorkspace works out its scratch layout from a restore root. UseMountedVolume must
 * be called before Resolve can map relative paths onto the volume. CLogRestoreTraceSink forwards
 * trace messages to CLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using VMHelper.Restore;
using VMM65;

namespace VMM65 {
    /// <summary>
    /// Success and Canceled are never both true: Succeeded sets only success, Cancelled sets only
    /// canceled, and Failed sets neither.
    /// </summary>
    internal sealed class VmRestoreProvisioningResult {
        private VmRestoreProvisioningResult(bool success, int errorCode, string errorMessage,
            bool canceled, VmRestoreProvisioningLease lease) {
            Success = success; ErrorCode = errorCode; ErrorMessage = errorMessage ?? string.Empty;
            Canceled = canceled; Lease = lease;
        }
        internal bool Success { get; private set; }
        internal int ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }
        internal bool Canceled { get; private set; }
        internal VmRestoreProvisioningLease Lease { get; private set; }
        internal static VmRestoreProvisioningResult Succeeded(VmRestoreProvisioningLease lease) {
            return new VmRestoreProvisioningResult(true, 0, string.Empty, false, lease);
        }
        /// <summary>
        /// A failed result still carries a lease when the caller passes one, and the lease defaults
        /// to null; Succeeded stores whatever lease it is given, even null.
        /// </summary>
        internal static VmRestoreProvisioningResult Failed(int errorCode, string errorMessage,
            VmRestoreProvisioningLease lease = null) {
            return new VmRestoreProvisioningResult(false, errorCode, errorMessage, false, lease);
        }
        /// <summary>
        /// Cancellation uses error code 4300 and keeps the lease, so the caller can still release
        /// what was provisioned.
        /// </summary>
        internal static VmRestoreProvisioningResult Cancelled(
            VmRestoreProvisioningLease lease = null) {
            return new VmRestoreProvisioningResult(false, 4300,
                "task has been canceled", true, lease);
        }
    }

    /// <summary>
    /// Follows the same success, code and cancel rules as the provisioning result but has no lease;
    /// Cancelled also reports code 4300 with the same message.
    /// </summary>
    internal sealed class VmRestoreOperationResult {
        private VmRestoreOperationResult(bool success, int errorCode, string errorMessage,
            bool canceled) {
            Success = success; ErrorCode = errorCode; ErrorMessage = errorMessage ?? string.Empty;
            Canceled = canceled;
        }
        internal bool Success { get; private set; }
        internal int ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }
        internal bool Canceled { get; private set; }
        internal static VmRestoreOperationResult Succeeded() { return new VmRestoreOperationResult(true, 0, string.Empty, false); }
        internal static VmRestoreOperationResult Failed(int errorCode, string errorMessage) { return new VmRestoreOperationResult(false, errorCode, errorMessage, false); }
        internal static VmRestoreOperationResult Cancelled() { return new VmRestoreOperationResult(false, 4300, "task has been canceled", true); }
    }

    internal sealed class VmRestoreTransactionResult {
        /// <summary>
        /// The short form keeps only the flat diagnostics string, with no structured cleanup
        /// details and ManualCleanupRequired set to false.
        /// </summary>
        internal VmRestoreTransactionResult(bool success, int errorCode, string errorMessage,
            string cleanupDiagnostics, VmRestoreProvisioningLease lease)
            : this(success, errorCode, errorMessage, cleanupDiagnostics,
                new List<VmRestoreCleanupDiagnostic>().AsReadOnly(), false, lease) {
        }
        internal VmRestoreTransactionResult(bool success, int errorCode, string errorMessage,
            string cleanupDiagnostics, IList<VmRestoreCleanupDiagnostic> cleanupDetails,
            bool manualCleanupRequired, VmRestoreProvisioningLease lease) {
            Success = success; ErrorCode = errorCode; ErrorMessage = errorMessage ?? string.Empty;
            CleanupDiagnostics = cleanupDiagnostics ?? string.Empty;
            // Null details become an empty read-only list; a non-null list is stored as passed,
            // without a copy.
            CleanupDetails = cleanupDetails ?? new List<VmRestoreCleanupDiagnostic>().AsReadOnly();
            ManualCleanupRequired = manualCleanupRequired;
            Lease = lease;
        }
        internal bool Success { get; private set; }
        internal int ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }
        internal string CleanupDiagnostics { get; private set; }
        internal IList<VmRestoreCleanupDiagnostic> CleanupDetails { get; private set; }
        internal bool ManualCleanupRequired { get; private set; }
        internal VmRestoreProvisioningLease Lease { get; private set; }
    }

    internal sealed class VmRestoreVolumeWorkspace {
        private VmRestoreVolumeWorkspace(string temporaryDirectory, string differencingDiskPath) {
            TemporaryDirectory = temporaryDirectory; DifferencingDiskPath = differencingDiskPath;
        }
        internal string TemporaryDirectory { get; private set; }
        internal string DifferencingDiskPath { get; private set; }
        /// <summary>
        /// Stays null until UseMountedVolume runs, and Resolve throws InvalidOperationException
        /// while it is empty.
        /// </summary>
        internal string MountedVolumePath { get; private set; }

        /// <summary>
        /// The layout is fixed: root\data holds the scratch files, and the differencing disk is
        /// root\data\res.
        /// </summary>
        internal static VmRestoreVolumeWorkspace Create(string restoreRoot) {
            if (string.IsNullOrWhiteSpace(restoreRoot)) throw new ArgumentException("restore root is required", "restoreRoot");
            // Example: restoreRoot C:\r gives TemporaryDirectory C:\r\data and
            // DifferencingDiskPath C:\r\data\res.
            string temp = System.IO.Path.Combine(restoreRoot, "data");
            return new VmRestoreVolumeWorkspace(temp, System.IO.Path.Combine(temp, "res"));
        }

        /// <summary>
        /// Example: E:, E:\ and E:\\ all become E:\ on Windows, because trailing slashes of either
        /// kind are trimmed before exactly one separator is appended.
        /// </summary>
        internal void UseMountedVolume(string mountedVolumePath) {
            if (string.IsNullOrWhiteSpace(mountedVolumePath)) throw new ArgumentException("mounted volume path is required", "mountedVolumePath");
            // A single trailing separator is normalized on, so Combine joins paths consistently.
            MountedVolumePath = mountedVolumePath.TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
        }

        internal string Resolve(string relativePath) {
            if (string.IsNullOrEmpty(MountedVolumePath)) throw new InvalidOperationException("mounted volume is unavailable");
            // Rooted paths are rejected because Path.Combine would discard the volume prefix for
            // them.
            if (string.IsNullOrWhiteSpace(relativePath) || System.IO.Path.IsPathRooted(relativePath)) throw new ArgumentException("relative path is required", "relativePath");
            // Example: a//b\c splits into a, b and c; the segments are used only for the check
            // below.
            string[] segments = relativePath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Rejecting . and .. segments keeps resolved paths inside the mounted volume; empty
            // segments from repeated slashes are ignored.
            if (segments.Length == 0 || segments.Any(segment => segment == "." || segment == ".."))
                throw new ArgumentException("relative path must stay inside the mounted volume", "relativePath");
            return System.IO.Path.Combine(MountedVolumePath, relativePath);
        }
    }

    /// <summary>
    /// Each Write passes the message, together with the caller's file and line, straight to CLog;
    /// there is no catch here, so exceptions from CLog reach the caller.
    /// </summary>
    internal sealed class CLogRestoreTraceSink : IRestoreTraceSink {
        public void Write(string message, [CallerFilePath] string sourceFile = "", [CallerLineNumber] int sourceLine = 0) {
            CLog.WriteLine(message, sourceFile, sourceLine);
        }
    }
}
