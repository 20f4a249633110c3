/*
 * Produces the identity and fingerprint strings that describe a VM backup: the requested case, the
 * source VM and its disks, the storage environment, and the executed plan. Each public fingerprint
 * method turns its inputs into an ordered list of name/value pairs and passes it with a fixed
 * domain label to BackupV3IdentityHasher. Because of this, inputs that differ only in casing,
 * surrounding whitespace, Unicode form or the order of selected disk ids give the same string.
 * Private helpers normalize text and paths, resolve which disks take part, and turn null values
 * into empty strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using VMHelper.Backup;

namespace VMM65
{
    public static class BackupFingerprint
    {
        /// <summary>
        /// Packs the request into a BackupV3CaseInput with schema version 1 and a fixed kind label,
        /// and lets BackupV3IdentityHasher derive the case identity; a null host contributes an
        /// empty host UUID, while a null vm throws.
        /// </summary>
        public static BackupV3CaseIdentity IdentifyCase(
            CVirtualMachine vm,
            string sourceServerUuid,
            CvExsi host,
            int requestedBackupMode,
            bool isFullBackup,
            long? dependencyPointId,
            IEnumerable<string> selectedDiskIds,
            int compressLevel,
            int storageOption,
            string filter)
        {
            if (vm == null) throw new ArgumentNullException(nameof(vm));
            return BackupV3IdentityHasher.IdentifyCase(new BackupV3CaseInput
            {
                SchemaVersion = 1,
                BackupKind = "VmBackupV3",
                SourceVmUuid = vm.m_strRealUuid,
                SourceServerUuid = sourceServerUuid,
                SourceHostUuid = host == null ? string.Empty : host.HostHardwareUuid,
                RequestedBackupMode = requestedBackupMode,
                IsFullBackup = isFullBackup,
                DependencyPointId = dependencyPointId,
                SelectedDiskIds = selectedDiskIds,
                CompressLevel = compressLevel,
                StorageOption = storageOption,
                Filter = filter
            });
        }

        public static string Source(
            CvExsi host,
            CVirtualMachine vm,
            IEnumerable<string> selectedDiskIds)
        {
            if (vm == null) throw new ArgumentNullException(nameof(vm));
            // Host fields fall back to empty strings when host is null, so a source fingerprint
            // can still be built without host details.
            var pairs = new List<KeyValuePair<string, string>>
            {
                Pair("hostUuid", host?.HostHardwareUuid ?? string.Empty),
                Pair("hostVersion", host?.m_Version ?? string.Empty),
                Pair("hostProductVersion", host?.m_VersionStr ?? string.Empty),
                Pair("sourceVmUuid", vm.m_strRealUuid),
                Pair("vmHardwareVersion", vm.m_strHardwareVersion)
            };
            // Disks arrive sorted by normalized UUID, so the same disk set yields the same
            // positional keys whatever order the VM lists them in.
            IList<CvDisk> disks = GetSelectedDisks(vm, selectedDiskIds);
            for (int i = 0; i < disks.Count; i++)
            {
                CvDisk disk = disks[i];
                // Each disk adds four keys under its position, e.g. the second disk gives
                // "disk.1.uuid", "disk.1.capacityBytes", "disk.1.channel" and
                // "disk.1.backingType".
                string prefix = "disk." + i.ToString(CultureInfo.InvariantCulture) + ".";
                pairs.Add(Pair(prefix + "uuid", disk.m_strUuid));
                pairs.Add(Pair(prefix + "capacityBytes",
                    DiskCapacity(disk).ToString(CultureInfo.InvariantCulture)));
                pairs.Add(Pair(prefix + "channel",
                    disk.m_iChannel.ToString(CultureInfo.InvariantCulture)));
                pairs.Add(Pair(prefix + "backingType", disk.m_strBackingType));
            }
            return BackupV3IdentityHasher.ComputeFingerprint(
                "backup-source-v1", pairs);
        }

        public static string Environment(
            int storageType,
            string storagePath,
            string sourceType,
            bool freeEsxi,
            bool diskLibPluginAvailable)
        {
            // The storage location enters only through its digest, and the flags are written as
            // fixed "true"/"false" literals.
            return BackupV3IdentityHasher.ComputeFingerprint(
                "backup-environment-v1", new[]
                {
                    Pair("storageType", storageType.ToString(CultureInfo.InvariantCulture)),
                    Pair("storageTargetDigest", StorageTargetDigest(storagePath)),
                    Pair("sourceType", NormalizeInsensitive(sourceType)),
                    Pair("freeEsxi", freeEsxi ? "true" : "false"),
                    Pair("diskLibPluginAvailable", diskLibPluginAvailable ? "true" : "false")
                });
        }

        /// <summary>
        /// Normalizes the path and hashes it under its own domain label, so "c:/Backups/" and
        /// "C:\BACKUPS" give the same digest.
        /// </summary>
        public static string StorageTargetDigest(string storagePath)
        {
            return BackupV3IdentityHasher.ComputeFingerprint(
                "backup-storage-target-v1", new[]
                {
                    Pair("normalizedPath", NormalizeStoragePath(storagePath))
                });
        }

        public static string Plan(
            VmBackupExecutionTraceSnapshot trace,
            int transportOption,
            IEnumerable<string> selectedDiskIds)
        {
            if (trace == null) throw new ArgumentNullException(nameof(trace));
            var pairs = new List<KeyValuePair<string, string>>
            {
                Pair("actualBackupMode", trace.ActualBackupMode.ToString(CultureInfo.InvariantCulture)),
                Pair("provider", NormalizeInsensitive(trace.Provider)),
                Pair("initialCbtState", NormalizeInsensitive(trace.InitialCbtState)),
                Pair("finalCbtState", NormalizeInsensitive(trace.FinalCbtState)),
                Pair("cbtDecisionReason", NormalizeInsensitive(trace.CbtDecisionReason)),
                Pair("snapshotConsistency", NormalizeInsensitive(trace.SnapshotConsistency)),
                Pair("transportOption", transportOption.ToString(CultureInfo.InvariantCulture)),
                Pair("maxRetryCount", trace.MaxRetryCount.ToString(CultureInfo.InvariantCulture)),
                Pair("diskConcurrency", trace.DiskConcurrency.ToString(CultureInfo.InvariantCulture)),
                Pair("verifyMode", NormalizeInsensitive(trace.VerifyMode))
            };
            // Ids are trimmed, lower-cased, blank ones dropped and duplicates removed before
            // ordinal sorting, e.g. {" DEF", "abc", "Abc", ""} becomes ["abc", "def"].
            string[] sortedIds = (selectedDiskIds ?? Enumerable.Empty<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(NormalizeInsensitive)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToArray();
            // With no usable id, the plan records the single entry disk.0 = "__all_disks__".
            if (sortedIds.Length == 0) sortedIds = new[] { "__all_disks__" };
            for (int index = 0; index < sortedIds.Length; index++)
            {
                pairs.Add(Pair("disk." + index.ToString(CultureInfo.InvariantCulture), sortedIds[index]));
            }
            return BackupV3IdentityHasher.ComputeFingerprint("backup-plan-v1", pairs);
        }

        /// <summary>
        /// Returns the VM's disks ordered by normalized UUID, restricted to the requested ids when
        /// any non-blank id is given; requested ids that match no disk are ignored, and a null disk
        /// list gives an empty result.
        /// </summary>
        private static IList<CvDisk> GetSelectedDisks(
            CVirtualMachine vm,
            IEnumerable<string> selectedDiskIds)
        {
            // Entries that are not CvDisk are skipped by OfType instead of causing a cast failure.
            IEnumerable<CvDisk> disks = vm.m_listDisks == null
                ? Enumerable.Empty<CvDisk>()
                : vm.m_listDisks.Cast<object>().OfType<CvDisk>();
            string[] requestedIds = (selectedDiskIds ?? Enumerable.Empty<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(NormalizeInsensitive)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToArray();
            if (requestedIds.Length == 0)
            {
                return disks
                    .OrderBy(disk => NormalizeInsensitive(disk.m_strUuid), StringComparer.Ordinal)
                    .ToList();
            }
            // Both sides use the NormalizeInsensitive form, so a requested " ABC " selects a disk
            // whose UUID is "abc".
            var requestedSet = new HashSet<string>(requestedIds, StringComparer.Ordinal);
            return disks
                .Where(disk => requestedSet.Contains(NormalizeInsensitive(disk.m_strUuid)))
                .OrderBy(disk => NormalizeInsensitive(disk.m_strUuid), StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Prefers the real size when it is positive and otherwise falls back to the allocated
        /// size, e.g. real 0 and alloc 10737418240 gives 10737418240.
        /// </summary>
        private static long DiskCapacity(CvDisk disk)
        {
            return disk.m_llSizeReal > 0 ? disk.m_llSizeReal : disk.m_llSizeAlloc;
        }

        private static string NormalizeStoragePath(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            string normalized = value.Trim()
                .Normalize(NormalizationForm.FormC)
                .Replace('/', '\\');
            // Trailing backslashes are removed one at a time, but a drive root is kept. For
            // example, "d:/data//" becomes "d:\data\\", then "D:\DATA", and "D:\\" stops at "D:\".
            while (normalized.Length > 1 && normalized.EndsWith("\\", StringComparison.Ordinal))
            {
                if (normalized.Length == 3 && normalized[1] == ':') break;
                normalized = normalized.Substring(0, normalized.Length - 1);
            }
            return normalized.ToUpperInvariant();
        }

        /// <summary>
        /// Null or whitespace becomes empty; any other value is trimmed, composed to Unicode form C
        /// and lower-cased with the invariant culture.
        /// </summary>
        private static string NormalizeInsensitive(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? string.Empty
                : value.Trim().Normalize(NormalizationForm.FormC).ToLowerInvariant();
        }

        /// <summary>
        /// A null value is stored as an empty string, so the pairs built here never carry a null
        /// value.
        /// </summary>
        private static KeyValuePair<string, string> Pair(string name, string value)
        {
            return new KeyValuePair<string, string>(name, value ?? string.Empty);
        }
    }
}
