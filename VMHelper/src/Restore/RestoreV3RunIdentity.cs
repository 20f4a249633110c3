namespace VMHelper.Restore
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using VMHelper.Backup;

    /// <summary>
    /// The stable facts of one restore request, as the task hands them to the operator.
    /// </summary>
    public sealed class RestoreV3CaseSeed
    {
        /// <summary>
        /// Holds the request fields that stay fixed for a case. It has no schema version and no
        /// target datastore, so ComputeCaseId cannot take it directly. That method takes a
        /// RestoreV3CaseInput, which adds both.
        /// </summary>
        public string RestoreKind { get; set; }
        public string SourceVmUuid { get; set; }
        public string RestorePointId { get; set; }
        public string TargetServerUuid { get; set; }
        public string TargetHostUuid { get; set; }
        public string TargetVmName { get; set; }
        public int RequestedCpu { get; set; }
        public long RequestedMemory { get; set; }
        public IEnumerable<string> SelectedDiskIds { get; set; }
    }

    /// <summary>
    /// Every field here becomes one hashed pair in ComputeCaseId. Changing any of them, CPU and
    /// memory included, yields a different case id.
    /// </summary>
    public sealed class RestoreV3CaseInput
    {
        /// <summary>
        /// Must be greater than zero. ComputeCaseId throws ArgumentOutOfRangeException for 0 or
        /// below.
        /// </summary>
        public int SchemaVersion { get; set; }
        public string RestoreKind { get; set; }
        public string SourceVmUuid { get; set; }
        public string RestorePointId { get; set; }
        public string TargetServerUuid { get; set; }
        public string TargetHostUuid { get; set; }
        public string TargetDatastoreUuid { get; set; }
        public string TargetVmName { get; set; }
        public int RequestedCpu { get; set; }
        /// <summary>
        /// Hashed as its invariant-culture decimal text with no unit conversion. For example,
        /// 8589934592 is hashed as "8589934592".
        /// </summary>
        public long RequestedMemory { get; set; }
        /// <summary>
        /// Passed through BackupV3IdentityHasher.NormalizeDiskSet before hashing. Only the
        /// resulting disk fingerprint enters the case hash.
        /// </summary>
        public IEnumerable<string> SelectedDiskIds { get; set; }
    }

    /// <summary>
    /// The setters are internal, so code outside this assembly can read a snapshot but not fill
    /// one. Snapshot supplies unset values as empty strings, never null.
    /// </summary>
    public sealed class RestoreV3IdentitySnapshot
    {
        public int SchemaVersion { get; internal set; }
        public string RunId { get; internal set; }
        public string BuildId { get; internal set; }
        public string ComponentSetId { get; internal set; }
        public string CaseId { get; internal set; }
        public string SourceFingerprint { get; internal set; }
        public string EnvironmentFingerprint { get; internal set; }
        public string PlanFingerprint { get; internal set; }
    }

    /// <summary>
    /// Holds the identity of one restore run: the fixed run values checked when constructed, and
    /// the case and fingerprints, each set once and repeatable only with an identical value.
    /// </summary>
    public sealed class RestoreV3RunIdentity
    {
        /// <summary>
        /// Guards the four set-once fields. The readonly run fields need no lock because the
        /// constructor fixes them.
        /// </summary>
        private readonly object _syncRoot = new object();
        private readonly int _schemaVersion;
        private readonly string _runId;
        private readonly string _buildId;
        private readonly string _componentSetId;
        private string _caseId;
        private string _sourceFingerprint;
        private string _environmentFingerprint;
        private string _planFingerprint;

        public RestoreV3RunIdentity(int schemaVersion, string runId, string buildId,
                                   string componentSetId)
        {
            // Zero and negative versions are rejected before any string argument is checked.
            if (schemaVersion <= 0) throw new ArgumentOutOfRangeException("schemaVersion");
            _schemaVersion = schemaVersion;
            // Values are stored untrimmed. Required only rejects null, empty and whitespace-only
            // text, so " a" and "a" are different ids.
            _runId = Required(runId, "runId");
            _buildId = Required(buildId, "buildId");
            _componentSetId = Required(componentSetId, "componentSetId");
        }

        public void IdentifyCase(string caseId, string sourceFingerprint)
        {
            lock (_syncRoot)
            {
                // caseId is written before sourceFingerprint is checked. If the fingerprint is
                // blank or conflicts, the call throws but caseId stays set, so a retry must pass
                // the same caseId.
                SetOnce(ref _caseId, caseId, "caseId");
                SetOnce(ref _sourceFingerprint, sourceFingerprint, "sourceFingerprint");
            }
        }

        public void SetEnvironmentFingerprint(string value)
        {
            lock (_syncRoot)
            {
                // The field name reported on failure is "value", not the name of the fingerprint.
                SetOnce(ref _environmentFingerprint, value, "value");
            }
        }

        public void SetPlanFingerprint(string value)
        {
            lock (_syncRoot)
            {
                SetOnce(ref _planFingerprint, value, "value");
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock; values not yet set read as empty.
        /// </summary>
        public RestoreV3IdentitySnapshot Snapshot()
        {
            lock (_syncRoot)
            {
                return new RestoreV3IdentitySnapshot
                {
                    SchemaVersion = _schemaVersion,
                    RunId = _runId,
                    BuildId = _buildId,
                    ComponentSetId = _componentSetId,
                    CaseId = _caseId ?? string.Empty,
                    SourceFingerprint = _sourceFingerprint ?? string.Empty,
                    EnvironmentFingerprint = _environmentFingerprint ?? string.Empty,
                    PlanFingerprint = _planFingerprint ?? string.Empty
                };
            }
        }

        /// <summary>
        /// A null target means not yet set. Repeating an ordinally equal value does nothing, so
        /// retries are idempotent. A different value throws InvalidOperationException and leaves
        /// the stored value as it was, even when it differs only in case or surrounding spaces.
        /// </summary>
        private static void SetOnce(ref string target, string value, string fieldName)
        {
            var normalized = Required(value, fieldName);
            if (target == null)
            {
                target = normalized;
                return;
            }

            if (!string.Equals(target, normalized, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Restore V3 identity field cannot change: " + fieldName);
            }
        }

        private static string Required(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("Restore V3 identity value is required.", parameterName);
            return value;
        }
    }

    /// <summary>
    /// Restore identities, hashed by the same canonical rules as the backup identities.
    /// </summary>
    public static class RestoreV3IdentityHasher
    {
        /// <summary>
        /// Restore run ids come from the backup hasher, so both kinds of run share one id format.
        /// </summary>
        public static string NewRunId()
        {
            return BackupV3IdentityHasher.NewRunId();
        }

        public static string ComputeFingerprint(string schema, IEnumerable<KeyValuePair<string, string>> fields)
        {
            return BackupV3IdentityHasher.ComputeFingerprint(schema, fields);
        }

        /// <summary>
        /// The pairs keep their listed order. UUIDs and disk ids are compared without regard to
        /// case; a blank required value throws.
        /// </summary>
        public static string ComputeCaseId(RestoreV3CaseInput input)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }

            if (input.SchemaVersion <= 0)
            {
                throw new ArgumentOutOfRangeException("input", "caseSchemaVersion");
            }

            // The disk set is hashed on its own under "restore-selected-disks-v1", with keys
            // "disk.0", "disk.1" and so on in the order NormalizeDiskSet returns. Only that
            // fingerprint is added to the case pairs. Invariant culture keeps the index digits the
            // same on every locale.
            var diskFingerprint = ComputeFingerprint(
                "restore-selected-disks-v1",
                BackupV3IdentityHasher.NormalizeDiskSet(input.SelectedDiskIds)
                    .Select((value, index) => BackupV3IdentityHasher.Pair("disk." + index.ToString(CultureInfo.InvariantCulture), value)));
            // Numbers use invariant-culture text, so a CPU count of 4 always hashes as "4"
            // whatever the thread culture is.
            return BackupV3IdentityHasher.ComputeCanonicalHash(new[]
            {
                BackupV3IdentityHasher.Pair("caseSchemaVersion", input.SchemaVersion.ToString(CultureInfo.InvariantCulture)),
                BackupV3IdentityHasher.Pair("restoreKind", BackupV3IdentityHasher.NormalizeInsensitive(input.RestoreKind)),
                BackupV3IdentityHasher.Pair("sourceVmUuid", BackupV3IdentityHasher.NormalizeInsensitive(input.SourceVmUuid)),
                BackupV3IdentityHasher.Pair("restorePointId", BackupV3IdentityHasher.NormalizeInsensitive(input.RestorePointId)),
                BackupV3IdentityHasher.Pair("targetServerUuid", BackupV3IdentityHasher.NormalizeInsensitive(input.TargetServerUuid)),
                BackupV3IdentityHasher.Pair("targetHostUuid", BackupV3IdentityHasher.NormalizeInsensitive(input.TargetHostUuid)),
                BackupV3IdentityHasher.Pair("targetDatastoreUuid", BackupV3IdentityHasher.NormalizeInsensitive(input.TargetDatastoreUuid)),
                BackupV3IdentityHasher.Pair("targetVmName", BackupV3IdentityHasher.NormalizeInsensitive(input.TargetVmName)),
                BackupV3IdentityHasher.Pair("requestedCpu", input.RequestedCpu.ToString(CultureInfo.InvariantCulture)),
                BackupV3IdentityHasher.Pair("requestedMemory", input.RequestedMemory.ToString(CultureInfo.InvariantCulture)),
                BackupV3IdentityHasher.Pair("selectedDiskFingerprint", diskFingerprint)
            });
        }
    }
}
