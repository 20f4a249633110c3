/*
 * Holds the validated, fixed identity of one backup run and hands out per-VM identity objects and
 * copies of the run values. The constructor rejects a non-positive schema version and any blank
 * identifier before storing anything. After that, the run fields never change. A lock-guarded flag
 * lets exactly one caller claim the task's terminal step. The snapshot and identity classes expose
 * internal setters, so only code in this assembly can fill them, while BackupV3CaseInput keeps
 * public setters for callers to populate.
 */
using System;

namespace VMHelper.Backup
{
    public sealed class BackupV3CaseInput
    {
        public int SchemaVersion { get; set; }
        public string BackupKind { get; set; }
        public string SourceVmUuid { get; set; }
        public string SourceServerUuid { get; set; }
        public string SourceHostUuid { get; set; }
        public int RequestedBackupMode { get; set; }
        public bool IsFullBackup { get; set; }
        public long? DependencyPointId { get; set; }
        public System.Collections.Generic.IEnumerable<string> SelectedDiskIds { get; set; }
        public int CompressLevel { get; set; }
        public int StorageOption { get; set; }
        public string Filter { get; set; }
    }

    public sealed class BackupV3CaseIdentity
    {
        public string CaseId { get; internal set; }
        public string IdentityStatus { get; internal set; }
        public System.Collections.Generic.IList<string> MissingFields { get; internal set; }
        public string SelectedDiskFingerprint { get; internal set; }
        public string BackupOptionsFingerprint { get; internal set; }
    }

    public sealed class BackupV3RunSnapshot
    {
        public int SchemaVersion { get; internal set; }
        public string RunId { get; internal set; }
        public string BuildId { get; internal set; }
        public string ComponentSetId { get; internal set; }
    }

    public sealed class BackupV3VmIdentitySnapshot
    {
        public string VmUuid { get; internal set; }
        public string CaseId { get; internal set; }
        public string IdentityStatus { get; internal set; }
        public System.Collections.Generic.IList<string> MissingFields { get; internal set; }
        public string SourceFingerprint { get; internal set; }
        public string EnvironmentFingerprint { get; internal set; }
        public string PlanFingerprint { get; internal set; }
    }

    public sealed class BackupV3RunIdentity
    {
        /// <summary>
        /// Private lock object that serialises access to _terminalWritten, so the check and the set
        /// happen as one step.
        /// </summary>
        private readonly object _syncRoot = new object();
        private readonly int _schemaVersion;
        private readonly string _runId;
        private readonly string _buildId;
        private readonly string _componentSetId;
        /// <summary>
        /// Stays false until the first successful TryMarkTaskTerminal, and is never reset.
        /// </summary>
        private bool _terminalWritten;

        public BackupV3RunIdentity(int schemaVersion, string runId, string buildId,
                                  string componentSetId)
        {
            // Zero or a negative value throws before any field is assigned, so a constructed
            // instance always has a positive schema version.
            if (schemaVersion <= 0) throw new ArgumentOutOfRangeException("schemaVersion");
            _schemaVersion = schemaVersion;
            _runId = Required(runId, "runId");
            _buildId = Required(buildId, "buildId");
            _componentSetId = Required(componentSetId, "componentSetId");
        }

        /// <summary>
        /// Only the UUID is validated here. Each call creates a new object, and the run keeps no
        /// record of the VMs it has started.
        /// </summary>
        public BackupV3VmIdentity StartVm(string vmUuid)
        {
            return new BackupV3VmIdentity(Required(vmUuid, "vmUuid"));
        }

        /// <summary>
        /// Copies the four readonly fields into a new object on each call, so repeated snapshots of
        /// one run always carry the same values.
        /// </summary>
        public BackupV3RunSnapshot Snapshot()
        {
            return new BackupV3RunSnapshot
            {
                SchemaVersion = _schemaVersion,
                RunId = _runId,
                BuildId = _buildId,
                ComponentSetId = _componentSetId
            };
        }

        /// <summary>
        /// Returns true only to the first caller, across all threads, and false to every later
        /// caller. Without the lock, two threads could both read false and both claim the terminal
        /// step.
        /// </summary>
        public bool TryMarkTaskTerminal()
        {
            lock (_syncRoot)
            {
                if (_terminalWritten) return false;
                _terminalWritten = true;
                return true;
            }
        }

        /// <summary>
        /// Rejects null, empty and whitespace-only values. Any other value is returned unchanged
        /// and is not trimmed, so " a " is stored with its spaces.
        /// </summary>
        private static string Required(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("Backup V3 identity value is required.", parameterName);
            return value;
        }
    }
}
