/*
 * Checks whether a datastore file listing already holds an entry with a given name. Files match by
 * Path, ignoring case. Folders match only when category is exactly "Folder" and FullPath matches
 * with exact case. A null listing, a blank name or a null entry never matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VMM65
{
    internal static class PaidSdkDatastoreCollisionGuard
    {
        internal static bool HasExactFile(IEnumerable<CvDatastoreFile> files, string fileName)
        {
            if (files == null || string.IsNullOrWhiteSpace(fileName)) return false;
            return files.Any(file => file != null
                && string.Equals(file.Path, fileName, StringComparison.OrdinalIgnoreCase));
        }
        internal static bool HasExactDirectory(IEnumerable<CvDatastoreFile> files, string directoryName)
        {
            if (files == null || string.IsNullOrWhiteSpace(directoryName)) return false;
            return files.Any(file => file != null
                && string.Equals(file.category, "Folder", StringComparison.Ordinal)
                && string.Equals(file.FullPath, directoryName, StringComparison.Ordinal));
        }
    }
}
