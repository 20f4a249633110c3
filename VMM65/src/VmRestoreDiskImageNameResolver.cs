/*
 * Chooses the file name a disk image is restored under. By default it is the original name of
 * targetPath's last segment, as normalized by InstantHelper.GetOriDiskName. A mapping line of the
 * form "left;target" overrides this when its target's normalized name matches the source's
 * normalized name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GARVEVAN.SshIns;

namespace VMM65
{
    internal static class VmRestoreDiskImageNameResolver
    {
        internal static string Resolve(
            string targetPath,
            string sourcePath,
            IEnumerable<string> mappings)
        {
            string targetName = OriginalFileName(targetPath);
            string sourceName = OriginalFileName(sourcePath);
            if (mappings == null)
                return targetName;

            foreach (string mapping in mappings)
            {
                if (string.IsNullOrWhiteSpace(mapping))
                    continue;
                // The line is split only at the first semicolon, so later semicolons stay in the
                // target part; the left part is never read.
                string[] parts = mapping.Split(new[] { ';' }, 2);
                if (parts.Length != 2)
                    continue;
                string mappedTarget = FileName(parts[1]);
                if (string.Equals(
                        OriginalFileName(mappedTarget),
                        sourceName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // The first matching line wins, and it returns the mapped name as written
                    // rather than its normalized form.
                    return mappedTarget;
                }
            }

            return targetName;
        }

        private static string OriginalFileName(string path)
        {
            return InstantHelper.GetOriDiskName(FileName(path));
        }

        private static string FileName(string path)
        {
            // Backslashes become forward slashes so that datastore-style paths give their last
            // segment on any platform.
            return Path.GetFileName((path ?? string.Empty)
                .Replace('\\', '/'));
        }
    }
}
