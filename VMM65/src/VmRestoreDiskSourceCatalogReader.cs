/*
 * Builds the catalog that maps each source snapshot disk to a file name under the mounted restore
 * root. Read first validates the snapshot: disks must be non-null, with unique non-blank logical
 * IDs, unique positive device keys and unique non-blank UUIDs. If backup_manifest.json exists and
 * every disk entry has a configDiskId, the manifest supplies target paths and, when rangeSource
 * allows it, allocated byte counts. If the manifest is absent or no entry has a configDiskId,
 * names come from map.txt through VmRestoreDiskImageNameResolver. Malformed JSON, partial or
 * duplicate IDs, unlinked IDs and unsafe names each fail with their own code.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace VMM65
{
    internal sealed class VmRestoreDiskSourceCatalogReader
    {
        internal VmRestoreDiskSourceCatalogResult Read(
            string mountedRestoreRoot,
            VmRestoreSourceSnapshot sourceSnapshot)
        {
            // Read checks only Success on this result; a failed validation is returned as is.
            VmRestoreDiskSourceCatalogResult validation = ValidateSourceSnapshot(
                sourceSnapshot);
            if (!validation.Success)
                return validation;

            // Path.Combine with an empty root yields just the file name, so a null root makes this
            // look in the working directory.
            string manifestPath = Path.Combine(
                mountedRestoreRoot ?? string.Empty,
                "backup_manifest.json");
            if (!File.Exists(manifestPath))
                return ReadMapCatalog(mountedRestoreRoot, sourceSnapshot);

            JArray manifestDisks;
            try
            {
                JObject manifest = JObject.Parse(
                    File.ReadAllText(manifestPath, Encoding.UTF8));
                // A missing or non-array "disks" value becomes null and is reported below. JSON
                // whose root is not an object makes Parse throw, which is reported as invalid.
                manifestDisks = manifest["disks"] as JArray;
            }
            catch (Exception exception)
            {
                return Failed(
                    "backup-manifest-json-invalid",
                    "Backup Manifest JSON is invalid: " + exception.Message);
            }
            if (manifestDisks == null)
            {
                return Failed(
                    "restore-disk-manifest-disks-missing",
                    "Backup Manifest disk collection is missing.");
            }

            // Each non-object token becomes null, so a single Any check rejects every malformed
            // entry.
            JObject[] disks = manifestDisks
                .Select(token => token as JObject)
                .ToArray();
            if (disks.Any(disk => disk == null))
            {
                return Failed(
                    "restore-disk-manifest-disks-invalid",
                    "Backup Manifest contains an invalid disk entry.");
            }

            int withConfigId = disks.Count(disk =>
                !string.IsNullOrWhiteSpace((string)disk["configDiskId"]));
            // The config ID mapping is all-or-nothing. With no IDs at all, the manifest is ignored
            // and map.txt is used; with some but not all, Read fails.
            if (withConfigId == 0)
            {
                return ReadMapCatalog(mountedRestoreRoot, sourceSnapshot);
            }

            if (withConfigId != disks.Length)
            {
                return Failed(
                    "restore-disk-config-id-missing",
                    "Backup Manifest contains a partial stable disk mapping.");
            }

            return ReadManifestCatalog(sourceSnapshot, disks);
        }

        private static VmRestoreDiskSourceCatalogResult ReadManifestCatalog(
            VmRestoreSourceSnapshot sourceSnapshot,
            IEnumerable<JObject> manifestDisks)
        {
            // ToDictionary cannot throw on duplicates here, because validation already required
            // unique non-blank logical IDs.
            Dictionary<string, VmRestoreSourceDisk> sourceById = sourceSnapshot
                .Disks.ToDictionary(
                    disk => disk.LogicalId,
                    StringComparer.Ordinal);
            Dictionary<string, JObject> manifestById =
                new Dictionary<string, JObject>(StringComparer.Ordinal);
            foreach (JObject disk in manifestDisks)
            {
                // configDiskId values are matched to logical IDs with ordinal, case-sensitive
                // comparison, so IDs differing only in case are distinct.
                string id = (string)disk["configDiskId"] ?? string.Empty;
                if (manifestById.ContainsKey(id))
                {
                    return Failed(
                        "restore-disk-config-id-duplicate",
                        "Backup Manifest disk identity is duplicated.");
                }
                manifestById.Add(id, disk);
            }
            // Every manifest ID must name a snapshot disk. Snapshot disks that no manifest entry
            // names are not checked here and simply get no catalog entry.
            if (manifestById.Keys.Any(id => !sourceById.ContainsKey(id)))
            {
                return Failed(
                    "restore-disk-manifest-link-missing",
                    "Source snapshot disk is not linked one-to-one by the Manifest.");
            }

            List<VmRestoreDiskSourceEntry> entries =
                new List<VmRestoreDiskSourceEntry>();
            foreach (var pair in manifestById)
            {
                string targetPath = (string)pair.Value["targetPath"] ?? string.Empty;
                if (!SafeTargetPath(targetPath))
                {
                    return Failed(
                        "restore-disk-target-path-unsafe",
                        "Restore disk target path is unsafe.");
                }
                // Only manifest-based entries can carry AllocatedBytes; the map.txt path always
                // leaves it null.
                entries.Add(Entry(
                    sourceById[pair.Key],
                    targetPath,
                    ReadReliableAllocatedBytes(pair.Value)));
            }

            return BuildCatalog(entries);
        }

        private static VmRestoreDiskSourceCatalogResult ReadMapCatalog(
            string mountedRestoreRoot,
            VmRestoreSourceSnapshot sourceSnapshot)
        {
            string mapPath = Path.Combine(mountedRestoreRoot ?? string.Empty, "map.txt");
            // Without map.txt there are no mappings, so each disk keeps the original name of its
            // own source file.
            IEnumerable<string> mappings = File.Exists(mapPath)
                ? File.ReadAllLines(mapPath)
                : Enumerable.Empty<string>();
            List<VmRestoreDiskSourceEntry> entries =
                new List<VmRestoreDiskSourceEntry>();
            foreach (VmRestoreSourceDisk disk in sourceSnapshot.Disks)
            {
                // The same path is passed as target and source, so a mapping line applies when its
                // target's normalized name equals the disk's own normalized name.
                string targetPath = VmRestoreDiskImageNameResolver.Resolve(
                    disk.SourcePath,
                    disk.SourcePath,
                    mappings);
                if (!SafeTargetPath(targetPath))
                {
                    return Failed(
                        "restore-disk-target-path-unsafe",
                        "Restore disk target path is unsafe.");
                }
                entries.Add(Entry(disk, targetPath));
            }
            return BuildCatalog(entries);
        }

        private static VmRestoreDiskSourceEntry Entry(
            VmRestoreSourceDisk disk,
            string targetPath,
            long? allocatedBytes = null)
        {
            // ConfigDiskId repeats the logical ID, because manifest IDs were matched against
            // logical IDs. BaseDiskPath is always empty in entries built here.
            return new VmRestoreDiskSourceEntry
            {
                LogicalId = disk.LogicalId,
                ConfigDiskId = disk.LogicalId,
                SourceDeviceKey = disk.SourceDeviceKey,
                SourceUuid = disk.SourceUuid,
                ControllerLogicalId = disk.ControllerLogicalId,
                UnitNumber = disk.UnitNumber,
                SourcePath = disk.SourcePath,
                BaseDiskPath = string.Empty,
                TargetPath = targetPath,
                AllocatedBytes = allocatedBytes
            };
        }

        private static long? ReadReliableAllocatedBytes(JObject disk)
        {
            // Allocated bytes are trusted only when rangeSource, trimmed and case-insensitive, is
            // "allocated" or "allocated_blocks". For example, " Allocated " with allocatedBytes
            // 4096 gives 4096, while any other source gives null.
            string source = ((string)disk["rangeSource"] ?? string.Empty).Trim();
            if (!string.Equals(source, "allocated", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(source, "allocated_blocks", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            JToken value = disk["allocatedBytes"];
            long bytes;
            // A missing, non-numeric or negative value gives null rather than a failure, so an
            // unusable count never stops the restore.
            if (value == null || !long.TryParse(value.ToString(), out bytes) || bytes < 0)
                return null;
            return bytes;
        }

        private static VmRestoreDiskSourceCatalogResult ValidateSourceSnapshot(
            VmRestoreSourceSnapshot sourceSnapshot)
        {
            if (sourceSnapshot == null || sourceSnapshot.Disks == null)
            {
                return Failed(
                    "restore-disk-source-snapshot-missing",
                    "Restore source snapshot is missing.");
            }
            if (sourceSnapshot.Disks.Any(disk => disk == null))
            {
                return Failed(
                    "restore-disk-source-snapshot-invalid",
                    "Restore source snapshot contains a null disk.");
            }
            // GroupBy keeps a null key as its own group, so the blank check catches null logical
            // IDs as well as duplicates.
            if (sourceSnapshot.Disks.GroupBy(
                    disk => disk.LogicalId,
                    StringComparer.Ordinal)
                .Any(group => string.IsNullOrWhiteSpace(group.Key) ||
                              group.Count() != 1))
            {
                return Failed(
                    "restore-disk-source-logical-id-duplicate",
                    "Restore source disk logical ID is missing or duplicated.");
            }
            // Device keys must be positive and appear once each.
            if (sourceSnapshot.Disks.GroupBy(disk => disk.SourceDeviceKey)
                .Any(group => group.Key <= 0 || group.Count() != 1))
            {
                return Failed(
                    "restore-disk-source-key-duplicate",
                    "Restore source disk key is invalid or duplicated.");
            }
            // UUIDs are compared case-insensitively, so two UUIDs differing only in case count as
            // duplicates.
            if (sourceSnapshot.Disks.GroupBy(
                    disk => disk.SourceUuid,
                    StringComparer.OrdinalIgnoreCase)
                .Any(group => string.IsNullOrWhiteSpace(group.Key) ||
                              group.Count() != 1))
            {
                return Failed(
                    "restore-disk-source-uuid-duplicate",
                    "Restore source disk UUID is missing or duplicated.");
            }
            return VmRestoreDiskSourceCatalogResult.Succeeded(
                VmRestoreDiskSourceCatalog.Create(
                    Enumerable.Empty<VmRestoreDiskSourceEntry>()));
        }

        private static VmRestoreDiskSourceCatalogResult BuildCatalog(
            IEnumerable<VmRestoreDiskSourceEntry> entries)
        {
            return VmRestoreDiskSourceCatalogResult.Succeeded(
                VmRestoreDiskSourceCatalog.Create(entries));
        }

        /// <summary>
        /// Accepts only a bare file name: not blank, not rooted, equal to its own GetFileName, and
        /// free of any "..". For example, "disk.vmdk" passes; "sub/disk.vmdk" fails because its
        /// file name is "disk.vmdk"; and "a..b.vmdk" also fails.
        /// </summary>
        private static bool SafeTargetPath(string targetPath)
        {
            return !string.IsNullOrWhiteSpace(targetPath) &&
                   !Path.IsPathRooted(targetPath) &&
                   string.Equals(
                       targetPath,
                       Path.GetFileName(targetPath),
                       StringComparison.Ordinal) &&
                   targetPath.IndexOf("..", StringComparison.Ordinal) < 0;
        }

        private static VmRestoreDiskSourceCatalogResult Failed(
            string code,
            string message)
        {
            return VmRestoreDiskSourceCatalogResult.Failed(code, message);
        }
    }
}
