/*
 * Derives deterministic identifiers for a backup case. IdentifyCase first fingerprints the
 * normalized disk selection and the compression, storage and filter options. It then checks the
 * fields a case id needs; if any are missing it returns "incomplete" with the fingerprints but no
 * id. Otherwise it hashes schema version, backup kind, source ids, mode, dependency point and both
 * fingerprints into CaseId. Every hash goes through ComputeCanonicalHash, which length-prefixes
 * each key and value before SHA-256 and returns uppercase hex.
 */
namespace VMHelper.Backup
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    public static class BackupV3IdentityHasher
    {
        private const string BackupKind = "VmBackupV3";
        /// <summary>
        /// Stands for the whole disk set when the selection is null or holds only blank ids, so
        /// those two inputs fingerprint the same.
        /// </summary>
        private const string AllDisks = "__ALL_DISKS__";

        public static string NewRunId()
        {
            // Format "N" gives 32 hex digits with no dashes, here uppercased.
            return Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        public static BackupV3CaseIdentity IdentifyCase(BackupV3CaseInput input)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }

            // Disks are deduplicated and sorted before keys disk.0, disk.1… are assigned, so input
            // order and repeats do not change the fingerprint. ComputeFingerprint then sorts keys
            // ordinally ("disk.10" before "disk.2"), which is still deterministic.
            var normalizedDisks = NormalizeDiskSet(input.SelectedDiskIds);
            var diskFingerprint = ComputeFingerprint(
                "backup-selected-disks-v1",
                normalizedDisks.Select((value, index) => Pair("disk." + index.ToString(CultureInfo.InvariantCulture), value)));
            // Both fingerprints are computed before validation, so an incomplete result still
            // carries them.
            var optionsFingerprint = ComputeFingerprint(
                "backup-options-v1",
                new[]
                {
                    Pair("compressLevel", input.CompressLevel.ToString(CultureInfo.InvariantCulture)),
                    Pair("storageOption", input.StorageOption.ToString(CultureInfo.InvariantCulture)),
                    Pair("filter", NormalizeFilter(input.Filter))
                });

            var missing = new List<string>();
            if (input.SchemaVersion <= 0)
            {
                missing.Add("caseSchemaVersion");
            }

            AddMissing(missing, "sourceVmUuid", input.SourceVmUuid);
            AddMissing(missing, "sourceServerUuid", input.SourceServerUuid);
            AddMissing(missing, "sourceHostUuid", input.SourceHostUuid);
            // Only incremental backups need a positive dependency point; a full backup passes
            // without one.
            if (!input.IsFullBackup && (!input.DependencyPointId.HasValue || input.DependencyPointId.Value <= 0))
            {
                missing.Add("dependencyPointId");
            }

            // Must run before the case hash, because NormalizeInsensitive throws on a blank source
            // id.
            if (missing.Count > 0)
            {
                return new BackupV3CaseIdentity
                {
                    CaseId = string.Empty,
                    IdentityStatus = "incomplete",
                    MissingFields = missing.AsReadOnly(),
                    SelectedDiskFingerprint = diskFingerprint,
                    BackupOptionsFingerprint = optionsFingerprint
                };
            }

            // For a full backup the dependency point is hashed as an empty string, so a
            // DependencyPointId supplied with it does not affect CaseId.
            var dependencyPointId = input.IsFullBackup ? string.Empty : input.DependencyPointId.Value.ToString(CultureInfo.InvariantCulture);
            // Fields are hashed in this written order, unsorted, so reordering them changes every
            // case id.
            var caseId = ComputeCanonicalHash(new[]
            {
                Pair("caseSchemaVersion", input.SchemaVersion.ToString(CultureInfo.InvariantCulture)),
                Pair("backupKind", BackupKind),
                Pair("sourceVmUuid", NormalizeInsensitive(input.SourceVmUuid)),
                Pair("sourceServerUuid", NormalizeInsensitive(input.SourceServerUuid)),
                Pair("sourceHostUuid", NormalizeInsensitive(input.SourceHostUuid)),
                Pair("requestedBackupMode", input.RequestedBackupMode.ToString(CultureInfo.InvariantCulture)),
                Pair("dependencyPointId", dependencyPointId),
                Pair("selectedDiskFingerprint", diskFingerprint),
                Pair("backupOptionsFingerprint", optionsFingerprint)
            });

            return new BackupV3CaseIdentity
            {
                CaseId = caseId,
                IdentityStatus = "complete",
                MissingFields = new List<string>().AsReadOnly(),
                SelectedDiskFingerprint = diskFingerprint,
                BackupOptionsFingerprint = optionsFingerprint
            };
        }

        /// <summary>
        /// Puts the schema pair first, then sorts the fields by key and then value ordinally, so
        /// the caller's order does not matter. A blank schema or key throws ArgumentException, and
        /// a null value is hashed as "&lt;null&gt;".
        /// </summary>
        public static string ComputeFingerprint(string schema, IEnumerable<KeyValuePair<string, string>> fields)
        {
            if (fields == null)
            {
                throw new ArgumentNullException("fields");
            }

            var canonical = new List<KeyValuePair<string, string>> { Pair("schema", Required(schema, "schema")) };
            canonical.AddRange(
                fields
                    .Select(field => Pair(Required(field.Key, "fieldName"), NormalizeUnicode(field.Value)))
                    .OrderBy(field => field.Key, StringComparer.Ordinal)
                    .ThenBy(field => field.Value, StringComparer.Ordinal));
            return ComputeCanonicalHash(canonical);
        }

        /// <summary>
        /// Blank ids are dropped before NormalizeInsensitive, which would otherwise throw. The rest
        /// are lowercased, deduplicated and sorted ordinally.
        /// </summary>
        internal static IList<string> NormalizeDiskSet(IEnumerable<string> values)
        {
            if (values == null)
            {
                return new[] { AllDisks };
            }

            var normalized = values
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(NormalizeInsensitive)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToArray();
            return normalized.Length == 0 ? new[] { AllDisks } : normalized;
        }

        /// <summary>
        /// Line endings become "\n", the text is trimmed and NFC-normalized, and case is kept. A
        /// blank filter becomes empty.
        /// </summary>
        private static string NormalizeFilter(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? string.Empty
                : value.Replace("\r\n", "\n").Replace("\r", "\n").Trim().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Throws for blank input, so callers must screen blanks first.
        /// </summary>
        internal static string NormalizeInsensitive(string value)
        {
            return Required(value, "identityValue").Trim().Normalize(NormalizationForm.FormC).ToLowerInvariant();
        }

        private static string NormalizeUnicode(string value)
        {
            return value == null ? "<null>" : value.Normalize(NormalizationForm.FormC);
        }

        private static void AddMissing(ICollection<string> missing, string fieldName, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                missing.Add(fieldName);
            }
        }

        /// <summary>
        /// Writes each key and value as length, colon, text, with no separator, so ("a","bc") gives
        /// "1:a2:bc". The length here is the UTF-16 character count, not a byte count.
        /// </summary>
        internal static string ComputeCanonicalHash(IEnumerable<KeyValuePair<string, string>> fields)
        {
            var builder = new StringBuilder();
            foreach (var field in fields)
            {
                AppendLengthPrefixed(builder, field.Key);
                AppendLengthPrefixed(builder, field.Value);
            }

            var bytes = Encoding.UTF8.GetBytes(builder.ToString());
            using (var sha256 = SHA256.Create())
            {
                return ToHex(sha256.ComputeHash(bytes));
            }
        }

        private static void AppendLengthPrefixed(StringBuilder builder, string value)
        {
            var normalized = value ?? "<null>";
            builder.Append(normalized.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(normalized);
        }

        private static string Required(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("Stable backup identity is required.", parameterName);
            }

            return value;
        }

        internal static KeyValuePair<string, string> Pair(string name, string value)
        {
            return new KeyValuePair<string, string>(name, value);
        }

        /// <summary>
        /// Two uppercase digits per byte, so a SHA-256 digest gives 64 characters.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (var value in bytes)
            {
                builder.Append(value.ToString("X2", CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }
    }
}
