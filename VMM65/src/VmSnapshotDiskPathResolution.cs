/*
 * Resolves datastore disk paths of the form "[datastore] folder/name.vmdk" to their base disk.
 * Both public operations first pass the path through one shared validation, then look for a
 * six-digit snapshot suffix such as -000001 before .vmdk. ResolveBaseDiskPath strips that suffix,
 * while GetBaseDiskFileName rejects a path that still has one and returns only the file name.
 * Outcomes come back as success or failure objects carrying a string error code, not as
 * exceptions.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace VMM65
{
    /// <summary>
    /// Built only through Succeeded or Failed: Value is empty on failure, the error fields are
    /// empty on success, and none of them is null.
    /// </summary>
    internal sealed class VmSnapshotDiskPathResolution
    {
        private VmSnapshotDiskPathResolution()
        {
        }

        internal bool Success { get; private set; }
        internal string Value { get; private set; }
        internal string ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }

        internal static VmSnapshotDiskPathResolution Succeeded(string value)
        {
            return new VmSnapshotDiskPathResolution
            {
                Success = true,
                Value = value ?? string.Empty,
                ErrorCode = string.Empty,
                ErrorMessage = string.Empty
            };
        }

        internal static VmSnapshotDiskPathResolution Failed(
            string errorCode,
            string errorMessage)
        {
            return new VmSnapshotDiskPathResolution
            {
                Success = false,
                Value = string.Empty,
                ErrorCode = errorCode ?? string.Empty,
                ErrorMessage = errorMessage ?? string.Empty
            };
        }
    }

    internal sealed class VmSnapshotDiskPathResolver
    {
        /// <summary>
        /// Matches -NNNNNN.vmdk at the end of a name in any letter case; a suffix of 000000 matches
        /// the pattern, but both callers treat it as not a snapshot.
        /// </summary>
        private static readonly Regex SnapshotDescriptor = new Regex(
            @"-(?<number>[0-9]{6})\.vmdk$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// For "[ds1] vm/vm-000002.vmdk", the matched -000002.vmdk is cut off and .vmdk added back,
        /// giving "[ds1] vm/vm.vmdk". A name without a positive suffix is returned unchanged.
        /// </summary>
        internal VmSnapshotDiskPathResolution ResolveBaseDiskPath(string sourcePath)
        {
            string fileName;
            VmSnapshotDiskPathResolution valid = ValidateDatastoreVmdkPath(
                sourcePath,
                out fileName);
            if (!valid.Success)
            {
                return valid;
            }

            Match snapshot = SnapshotDescriptor.Match(fileName);
            int suffix;
            if (!snapshot.Success
                || !int.TryParse(
                    snapshot.Groups["number"].Value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out suffix)
                || suffix <= 0)
            {
                return VmSnapshotDiskPathResolution.Succeeded(sourcePath);
            }

            // The match was made on fileName, which is the tail of sourcePath, so its length can
            // be cut from sourcePath directly. The extension is taken from the input's last five
            // characters, so letter case is kept: -000003.VMDK resolves to a name ending .VMDK.
            string extension = sourcePath.Substring(
                sourcePath.Length - ".vmdk".Length);
            return VmSnapshotDiskPathResolution.Succeeded(
                sourcePath.Substring(
                    0,
                    sourcePath.Length - snapshot.Value.Length) + extension);
        }

        /// <summary>
        /// Expects a path already resolved to its base. A positive snapshot suffix is a failure;
        /// otherwise Value holds only the file name part.
        /// </summary>
        internal VmSnapshotDiskPathResolution GetBaseDiskFileName(
            string baseDiskPath)
        {
            string fileName;
            VmSnapshotDiskPathResolution valid = ValidateDatastoreVmdkPath(
                baseDiskPath,
                out fileName);
            if (!valid.Success)
            {
                return valid;
            }

            Match snapshot = SnapshotDescriptor.Match(fileName);
            int suffix;
            if (snapshot.Success
                && int.TryParse(
                    snapshot.Groups["number"].Value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out suffix)
                && suffix > 0)
            {
                return VmSnapshotDiskPathResolution.Failed(
                    "snapshot-base-disk-path-still-snapshot",
                    "Snapshot base disk path still contains a snapshot descriptor suffix.");
            }

            return VmSnapshotDiskPathResolution.Succeeded(fileName);
        }

        /// <summary>
        /// Requires a leading '[', a '] ' separator after a non-empty datastore name, at least one
        /// character after that separator, and a file name ending in .vmdk in any letter case.
        /// fileName stays empty unless the path passes the first checks.
        /// </summary>
        private static VmSnapshotDiskPathResolution ValidateDatastoreVmdkPath(
            string path,
            out string fileName)
        {
            fileName = string.Empty;
            // Rejecting blank input first also keeps path[0] below from indexing an empty string.
            if (string.IsNullOrWhiteSpace(path))
            {
                return VmSnapshotDiskPathResolution.Failed(
                    "snapshot-disk-path-empty",
                    "Snapshot disk path is empty.");
            }

            int closing = path.IndexOf("] ", StringComparison.Ordinal);
            if (path[0] != '['
                || closing <= 1
                || closing + "] ".Length >= path.Length)
            {
                return VmSnapshotDiskPathResolution.Failed(
                    "snapshot-disk-path-invalid",
                    "Snapshot disk path is not a datastore path.");
            }

            // The file name starts after the last forward or back slash, but never before the text
            // that follows '] ', so a slash inside the datastore name is ignored. For "[ds1]
            // vm/a.vmdk", closing is 4 and the last '/' is at 8, so the start is max(9, 6) = 9 and
            // fileName is a.vmdk.
            int fileNameStart = Math.Max(
                path.LastIndexOf('/'),
                path.LastIndexOf('\\'));
            fileNameStart = Math.Max(
                fileNameStart + 1,
                closing + "] ".Length);
            // Reached when the path ends in a slash, such as "[ds1] vm/".
            if (fileNameStart >= path.Length)
            {
                return VmSnapshotDiskPathResolution.Failed(
                    "snapshot-disk-path-invalid",
                    "Snapshot disk path does not contain a file name.");
            }

            fileName = path.Substring(fileNameStart);
            if (!fileName.EndsWith(
                ".vmdk",
                StringComparison.OrdinalIgnoreCase))
            {
                return VmSnapshotDiskPathResolution.Failed(
                    "snapshot-disk-path-not-vmdk",
                    "Snapshot disk path is not a VMDK descriptor.");
            }

            return VmSnapshotDiskPathResolution.Succeeded(path);
        }
    }
}
