/*
 * Turns a source disk identity into an absolute file path under a mounted restore root. Resolve
 * first asks the catalog for the matching entry and converts an InvalidDataException into a
 * failure, taking the error code from the message prefix. It then joins the entry's relative
 * target path to the normalized root and rejects any result outside that root. Finally it checks
 * that the file exists through an injected predicate. Each result carries either both paths or a
 * code and message, with empty strings in place of nulls.
 */
using System;
using System.IO;

namespace VMM65
{
    /// <summary>
    /// Outcome of one resolve. On success SourceDataPath is the absolute path under the restore
    /// root; on failure both paths are empty.
    /// </summary>
    internal sealed class VmRestoreDiskDataSourceResult
    {
        private VmRestoreDiskDataSourceResult()
        {
        }

        internal bool Success { get; private set; }
        internal string SourceDataPath { get; private set; }
        internal string BaseDiskPath { get; private set; }
        internal string ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }

        internal static VmRestoreDiskDataSourceResult Succeeded(string sourceDataPath, string baseDiskPath)
        {
            return new VmRestoreDiskDataSourceResult
            {
                Success = true,
                SourceDataPath = sourceDataPath ?? string.Empty,
                BaseDiskPath = baseDiskPath ?? string.Empty,
                ErrorCode = string.Empty,
                ErrorMessage = string.Empty
            };
        }

        internal static VmRestoreDiskDataSourceResult Failed(string errorCode, string errorMessage)
        {
            return new VmRestoreDiskDataSourceResult
            {
                Success = false,
                SourceDataPath = string.Empty,
                BaseDiskPath = string.Empty,
                ErrorCode = errorCode ?? string.Empty,
                ErrorMessage = errorMessage ?? string.Empty
            };
        }
    }

    internal sealed class VmRestoreDiskDataSourceResolver
    {
        private readonly Func<string, bool> _sourceExists;

        internal VmRestoreDiskDataSourceResolver(Func<string, bool> sourceExists = null)
        {
            _sourceExists = sourceExists ?? File.Exists;
        }

        internal VmRestoreDiskDataSourceResult Resolve(
            string mountedRestoreRoot,
            VmRestoreDiskSourceCatalog catalog,
            VmRestoreDiskSourceIdentity identity)
        {
            if (catalog == null)
            {
                return VmRestoreDiskDataSourceResult.Failed(
                    "restore-disk-source-catalog-missing",
                    "Restore disk source catalog is missing.");
            }
            string targetPath;
            string baseDiskPath;
            try
            {
                // Only InvalidDataException from the catalog is turned into a failure result; any
                // other exception propagates to the caller.
                VmRestoreDiskSourceEntry entry = catalog.Resolve(identity);
                targetPath = entry.TargetPath;
                baseDiskPath = entry.BaseDiskPath;
            }
            catch (InvalidDataException exception)
            {
                return VmRestoreDiskDataSourceResult.Failed(
                    ErrorCodePrefix(exception.Message),
                    exception.Message);
            }
            if (string.IsNullOrWhiteSpace(targetPath))
            {
                return VmRestoreDiskDataSourceResult.Failed(
                    "restore-source-disk-path-missing",
                    "Restore source disk path is missing.");
            }

            string sourcePath;
            try
            {
                // Trailing separators are trimmed so that appending exactly one separator later
                // gives a consistent prefix. A null or empty root makes GetFullPath throw, which
                // the catch below reports as an invalid path.
                string root = Path.GetFullPath(mountedRestoreRoot ?? string.Empty)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // GetFullPath collapses ".." segments, and Combine returns targetPath unchanged
                // when it is rooted. Both cases are caught by the prefix test below. For example,
                // root C:\mnt with target ..\x.vmdk becomes C:\x.vmdk and is rejected.
                sourcePath = Path.GetFullPath(Path.Combine(
                    root + Path.DirectorySeparatorChar,
                    targetPath));
                // The separator is part of the prefix so that a sibling such as C:\mnt2\a does not
                // pass for root C:\mnt. The comparison ignores case.
                if (!sourcePath.StartsWith(
                        root + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return VmRestoreDiskDataSourceResult.Failed(
                        "restore-source-disk-path-unsafe",
                        "Restore source disk path escapes the restore root.");
                }
            }
            catch (Exception exception)
            {
                return VmRestoreDiskDataSourceResult.Failed(
                    "restore-source-disk-path-unsafe",
                    "Restore source disk path is invalid: " + exception.Message);
            }

            // The existence check runs only after the path has been proven to lie inside the root.
            if (!_sourceExists(sourcePath))
            {
                return VmRestoreDiskDataSourceResult.Failed(
                    "restore-source-disk-missing",
                    "Restore source disk does not exist: " + sourcePath);
            }
            return VmRestoreDiskDataSourceResult.Succeeded(sourcePath, baseDiskPath);
        }

        /// <summary>
        /// Takes the text before the first colon as the error code, so "restore-disk-x: detail"
        /// gives "restore-disk-x". A message with no colon, or one starting with a colon, gets the
        /// generic code.
        /// </summary>
        private static string ErrorCodePrefix(string message)
        {
            int index = (message ?? string.Empty).IndexOf(':');
            return index > 0 ? message.Substring(0, index) : "restore-disk-source-invalid";
        }
    }
}
