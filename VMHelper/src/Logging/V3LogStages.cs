/*
 * Holds the fixed catalogs of stage and step names for V3 backup and restore logs. It exposes
 * membership tests that the structured-log factories take as predicates. Stage checks compare
 * against the named constants directly. Step checks look names up in hash sets built from each
 * catalog's All array, so the constants and All must stay in step. Every comparison is exact and
 * case-sensitive: "Task-Initialize" is not a stage and "VM-Start" is not a step.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VMHelper.Logging
{
    /// <summary>Stage catalog for V3 backup and restore runs.</summary>
    public static class V3LogStages
    {
        /// <summary>
        /// Null or any other unlisted string yields false. "task-initialize", "vm-finalize" and
        /// "task-finalize" are also restore stages, so IsRestore accepts them too.
        /// </summary>
        public static bool IsBackup(string stage)
        {
            return stage == Backup.TaskInitialize
                || stage == Backup.HostDiscovery
                || stage == Backup.VmExecution
                || stage == Backup.VmFinalize
                || stage == Backup.TaskFinalize;
        }

        /// <summary>
        /// Shares three values with the backup stages. "target-discovery" is the only value that
        /// IsBackup does not also accept.
        /// </summary>
        public static bool IsRestore(string stage)
        {
            return stage == Restore.TaskInitialize
                || stage == Restore.TargetDiscovery
                || stage == Restore.RestoreExecution
                || stage == Restore.VmFinalize
                || stage == Restore.TaskFinalize;
        }

        /// <summary>V3 backup stage stream.</summary>
        public static class Backup
        {
            /// <summary>
            /// Changing any of these values changes both what IsBackup accepts and the bracketed
            /// text that appears in logs.
            /// </summary>
            public const string TaskInitialize = "task-initialize";
            public const string HostDiscovery = "host-discovery";
            public const string VmExecution = "vm-execution";
            public const string VmFinalize = "vm-finalize";
            public const string TaskFinalize = "task-finalize";
        }

        /// <summary>V3 restore stage stream.</summary>
        public static class Restore
        {
            /// <summary>
            /// Identical strings to the matching backup constants, so a log line with one of these
            /// stages does not by itself show which domain produced it.
            /// </summary>
            public const string TaskInitialize = "task-initialize";
            public const string TargetDiscovery = "target-discovery";
            public const string RestoreExecution = "restore-execution";
            public const string VmFinalize = "vm-finalize";
            public const string TaskFinalize = "task-finalize";
        }
    }

    /// <summary>
    /// Exact execution-step catalog. Lifecycle messages serialise `started`; typed
    /// completed entries serialise result and code on one stable record.
    /// </summary>
    public static class V3LogSteps
    {
        /// <summary>
        /// Null gives false; any other string is tested by ordinal lookup in BackupSet, which is
        /// filled from Backup.All rather than from the constants.
        /// </summary>
        public static bool IsBackup(string step)
        {
            return step != null && BackupSet.Contains(step);
        }

        /// <summary>
        /// Works like IsBackup but against RestoreSet. Names such as "vm-start", "disk-transfer"
        /// and "task-terminal" appear in both catalogs and pass both checks.
        /// </summary>
        public static bool IsRestore(string step)
        {
            return step != null && RestoreSet.Contains(step);
        }

        /// <summary>
        /// Accepts a name from either catalog. CompletedKnownStep depends on this to log a step
        /// without committing to a domain.
        /// </summary>
        public static bool IsKnown(string step)
        {
            return IsBackup(step) || IsRestore(step);
        }

        /// <summary>
        /// These static initializers run in textual order, before MaximumStepWidth below, and read
        /// the nested All arrays. Ordinal comparison keeps lookups case-sensitive.
        /// </summary>
        private static readonly HashSet<string> BackupSet = new HashSet<string>(Backup.All, StringComparer.Ordinal);
        private static readonly HashSet<string> RestoreSet = new HashSet<string>(Restore.All, StringComparer.Ordinal);

        /// <summary>
        /// Length of the longest name across both catalogs. "hardware-version-decision" and
        /// "residual-resource-cleanup" are each 25 characters, which makes the value 25 unless a
        /// longer name is added.
        /// </summary>
        public static int MaximumStepWidth { get; } = Backup.All.Concat(Restore.All).Max(value => value.Length);

        /// <summary>V3 backup execution-step catalog.</summary>
        public static class Backup
        {
            /// <summary>
            /// Each constant's string must also appear in All below, or IsBackup and the backup
            /// factories reject it even though the constant compiles.
            /// </summary>
            public const string RunCreated = "run-created";
            public const string MachineIdentity = "machine-identity";
            public const string RequestCheck = "request-check";
            public const string PreflightCancel = "preflight-cancel";
            public const string TcpProbe = "tcp-probe";
            public const string SourceConnect = "source-connect";
            /// <summary>
            /// Same text as the backup stage "host-discovery", so the string is accepted both as a
            /// stage and as a step.
            /// </summary>
            public const string HostDiscovery = "host-discovery";
            public const string HostEnumerate = "host-enumerate";
            public const string HostSelect = "host-select";
            public const string VmStart = "vm-start";
            public const string VmLookup = "vm-lookup";
            public const string CapabilityProbe = "capability-probe";
            public const string ThumbprintResolve = "thumbprint-resolve";
            public const string CaseIdentified = "case-identified";
            public const string BackupPathResolve = "backup-path-resolve";
            public const string BackupRequestBuild = "backup-request-build";
            public const string BackupModeResolve = "backup-mode-resolve";
            public const string CbtPrepare = "cbt-prepare";
            public const string VmConfigDownload = "vm-config-download";
            public const string SnapshotCreate = "snapshot-create";
            public const string SnapshotConfigRead = "snapshot-config-read";
            public const string NvramBackup = "nvram-backup";
            public const string DiskPlanBuild = "disk-plan-build";
            public const string StorageConnect = "storage-connect";
            public const string DiskPrepare = "disk-prepare";
            public const string WorkerDispatch = "worker-dispatch";
            public const string DiskTransfer = "disk-transfer";
            public const string WorkerComplete = "worker-complete";
            public const string TaskWait = "task-wait";
            public const string ManifestDraft = "manifest-draft";
            public const string ManifestCommit = "manifest-commit";
            public const string RemotePathDisconnect = "remote-path-disconnect";
            public const string SourceDisconnect = "source-disconnect";
            public const string SnapshotCleanup = "snapshot-cleanup";
            public const string ResourceCleanup = "resource-cleanup";
            public const string VmCallback = "vm-callback";
            public const string VmTerminal = "vm-terminal";
            public const string TaskResult = "task-result";
            public const string TaskCallback = "task-callback";
            public const string TaskTerminal = "task-terminal";

            /// <summary>
            /// Repeats the constant values as literals rather than referencing the constants. The
            /// order in this array does not affect lookup, because it only seeds a hash set and
            /// feeds the width maximum.
            /// </summary>
            internal static readonly string[] All = { "run-created",
                "machine-identity", "request-check", "preflight-cancel", "tcp-probe",
                "source-connect", "host-discovery", "host-enumerate", "host-select",
                "vm-start", "vm-lookup",
                "capability-probe", "thumbprint-resolve",
                "case-identified", "backup-path-resolve", "backup-request-build", "backup-mode-resolve", "cbt-prepare",
                "vm-config-download", "snapshot-create", "snapshot-config-read", "nvram-backup", "disk-plan-build",
                "storage-connect", "disk-prepare", "worker-dispatch", "disk-transfer", "worker-complete", "task-wait",
                "manifest-draft", "manifest-commit",
                "remote-path-disconnect", "source-disconnect", "snapshot-cleanup", "resource-cleanup",
                "vm-callback", "vm-terminal", "task-result", "task-callback", "task-terminal"
            };
        }

        /// <summary>V3 restore execution-step catalog.</summary>
        public static class Restore
        {
            /// <summary>
            /// Every value here needs a matching literal in Restore.All for IsRestore to accept it.
            /// </summary>
            public const string RunCreated = "run-created";
            public const string MachineIdentity = "machine-identity";
            public const string RequestCheck = "request-check";
            /// <summary>
            /// Shares its text with the restore stage "target-discovery", so one string is valid in
            /// either position.
            /// </summary>
            public const string TargetDiscovery = "target-discovery";
            public const string TargetConnect = "target-connect";
            public const string HostDiscovery = "host-discovery";
            public const string ThumbprintResolve = "thumbprint-resolve";
            public const string RouteSelect = "route-select";
            public const string ProviderSelect = "provider-select";
            public const string VmStart = "vm-start";
            public const string RestorePointMount = "restore-point-mount";
            public const string SourceConfigRead = "source-config-read";
            public const string SourceSnapshotLoad = "source-snapshot-load";
            public const string CaseIdentified = "case-identified";
            public const string CurrentVmConfigRead = "current-vm-config-read";
            public const string VmPowerOff = "vm-power-off";
            public const string SnapshotCleanup = "snapshot-cleanup";

            /// <summary>
            /// Keep this constant and TargetSpecBuild paired with their literals in All.
            /// "hardware-version-decision" is one of the two longest names and sets
            /// MaximumStepWidth.
            /// </summary>
            public const string HardwareVersionDecision = "hardware-version-decision";
            public const string TargetSpecBuild = "target-spec-build";

            public const string ExecutionPlanBuild = "execution-plan-build";
            public const string CapabilitiesRead = "capabilities-read";
            public const string ExecutionPlanResolve = "execution-plan-resolve";
            public const string ConfigurationCompile = "configuration-compile";
            public const string DatastoreDiscovery = "datastore-discovery";
            public const string DatastoreSelect = "datastore-select";
            public const string TargetPlacementResolve = "target-placement-resolve";
            public const string RestoreTargetPreflight = "restore-target-preflight";
            /// <summary>
            /// Also 25 characters long. A longer name added anywhere in either catalog raises
            /// MaximumStepWidth.
            /// </summary>
            public const string ResidualResourceCleanup = "residual-resource-cleanup";
            public const string PartialVmDiscovery = "partial-vm-discovery";
            public const string VmDirectoryCreate = "vm-directory-create";
            public const string VmCreateOrRegister = "vm-create-or-register";
            public const string NvramDecision = "nvram-decision";
            public const string NvramRestore = "nvram-restore";
            public const string DiskPrepare = "disk-prepare";
            public const string DatastoreCapacityCheck = "datastore-capacity-check";
            public const string DiskBinding = "disk-binding";
            public const string DiskTransfer = "disk-transfer";
            public const string DeviceReconcile = "device-reconcile";
            public const string ConfigurationValidate = "configuration-validate";
            public const string CbtDisable = "cbt-disable";
            public const string ProvisioningCommit = "provisioning-commit";
            public const string ProvisioningRollback = "provisioning-rollback";
            public const string RestoreCommit = "restore-commit";
            public const string RestorePointUnmount = "restore-point-unmount";
            public const string WorkerDispatch = "worker-dispatch";
            public const string WorkerComplete = "worker-complete";
            public const string TaskWait = "task-wait";

            public const string TargetDisconnect = "target-disconnect";
            public const string ResourceCleanup = "resource-cleanup";
            public const string VmTerminal = "vm-terminal";
            /// <summary>
            /// The value is "vm-callback", the same string as the backup VmCallback constant, so
            /// logs show "vm-callback" regardless of this constant's name.
            /// </summary>
            public const string ItemCallback = "vm-callback";
            public const string TaskCallback = "task-callback";
            public const string TaskTerminal = "task-terminal";
            /// <summary>
            /// Listed last in All. Removing it from All while keeping the constant makes restore
            /// factories reject it.
            /// </summary>
            public const string RestoreOperation = "restore-operation";

            /// <summary>
            /// Lists "datastore-capacity-check" before "disk-prepare", the reverse of the constant
            /// declarations. That is harmless, since only membership and length are read from this
            /// array.
            /// </summary>
            internal static readonly string[] All = { "run-created",
                "machine-identity", "request-check", "target-discovery", "target-connect",
                "host-discovery", "thumbprint-resolve",
                "route-select", "provider-select", "vm-start",
                "restore-point-mount", "source-config-read", "source-snapshot-load", "case-identified",
                "current-vm-config-read", "vm-power-off", "snapshot-cleanup",
                "hardware-version-decision", "target-spec-build",
                "execution-plan-build", "capabilities-read", "execution-plan-resolve", "configuration-compile", "datastore-discovery",
                "datastore-select", "target-placement-resolve", "restore-target-preflight", "residual-resource-cleanup",
                "partial-vm-discovery", "vm-directory-create", "vm-create-or-register", "nvram-decision",
                "nvram-restore", "datastore-capacity-check", "disk-prepare", "disk-binding",
                "disk-transfer", "device-reconcile", "configuration-validate", "cbt-disable",
                "provisioning-commit", "provisioning-rollback", "restore-commit", "restore-point-unmount",
                "worker-dispatch", "worker-complete", "task-wait",
                "target-disconnect", "resource-cleanup", "vm-terminal",
                "vm-callback", "task-callback", "task-terminal", "restore-operation"
            };
        }
    }
}
