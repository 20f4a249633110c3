/*
 * Builds the inputs for a VM restore: it loads a source snapshot from a mounted backup root, keeps
 * only the disks the backup catalog holds, and pairs that snapshot with user overrides and a
 * validated target. The loader runs a chain of steps (config provider, vmx selection, disk catalog
 * reader). Any failing step stops the chain with a Failed result that keeps the warnings gathered
 * so far. VmRestoreExecutionPlan bundles the pieces, and its resolved hardware plan can be used
 * only when the plan is Ready. RestoreV3CaseIdentifier checks the seed fields, fingerprints the
 * source, hashes a case id and registers both with the run identity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vim25Api;

namespace VMM65
{
    /// <summary>
    /// Instances come only from the two factories, so Warnings is never null and is always a
    /// read-only copy.
    /// </summary>
    internal sealed class VmRestoreSourceSnapshotLoadResult
    {
        private VmRestoreSourceSnapshotLoadResult()
        {
            Warnings = new List<VmRestoreHardwarePlanDiagnostic>();
        }

        internal bool Success { get; private set; }
        internal VmRestoreSourceSnapshot Snapshot { get; private set; }
        internal string ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }
        internal IList<VmRestoreHardwarePlanDiagnostic> Warnings { get; private set; }

        /// <summary>
        /// A null snapshot turns this into a failure with code "restore-source-config-missing", so
        /// callers must test Success rather than rely on which factory was called.
        /// </summary>
        internal static VmRestoreSourceSnapshotLoadResult Succeeded(VmRestoreSourceSnapshot snapshot,
            IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            return new VmRestoreSourceSnapshotLoadResult
            {
                Success = snapshot != null,
                Snapshot = snapshot,
                ErrorCode = snapshot == null ? "restore-source-config-missing" : string.Empty,
                ErrorMessage = snapshot == null ? "Restore source snapshot is required." : string.Empty,
                Warnings = ReadOnly(warnings)
            };
        }

        /// <summary>
        /// Null code or message become empty strings, so readers of ErrorCode and ErrorMessage
        /// never see null.
        /// </summary>
        internal static VmRestoreSourceSnapshotLoadResult Failed(string errorCode, string errorMessage,
            IList<VmRestoreHardwarePlanDiagnostic> warnings = null)
        {
            return new VmRestoreSourceSnapshotLoadResult
            {
                Success = false,
                Snapshot = null,
                ErrorCode = errorCode ?? string.Empty,
                ErrorMessage = errorMessage ?? string.Empty,
                Warnings = ReadOnly(warnings)
            };
        }

        /// <summary>
        /// ToList copies the sequence, so later changes to the caller's list do not show through,
        /// and a null input becomes an empty list.
        /// </summary>
        private static IList<VmRestoreHardwarePlanDiagnostic> ReadOnly(IEnumerable<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            return (warnings ?? Enumerable.Empty<VmRestoreHardwarePlanDiagnostic>()).ToList().AsReadOnly();
        }
    }

    internal sealed class VmRestoreSourceSnapshotLoader
    {
        /// <summary>
        /// Warning code of source-configuration disks that are not in the backup.
        /// </summary>
        internal const string V5011NotFoundInConfigCode = "restore-source-disk-not-backed-up";

        /// <summary>
        /// The order of steps matters. The root is checked first. The config provider runs next
        /// because its PreferredVmxFileName steers vmx selection. The catalog reader needs the
        /// enriched snapshot. Each failure returns at once.
        /// </summary>
        internal VmRestoreSourceSnapshotLoadResult Load(string mountedRestoreRoot, VirtualMachineConfigInfo config)
        {
            if (string.IsNullOrWhiteSpace(mountedRestoreRoot) || !Directory.Exists(mountedRestoreRoot))
            {
                return VmRestoreSourceSnapshotLoadResult.Failed("restore-source-root-missing", "Mounted restore source root does not exist.");
            }

            // The snapshot here comes from the supplied config, not from the mounted files; its
            // warnings go into every later result, failed or not.
            VmRestoreSourceSnapshotLoadResult enriched = new ConfigAciRestoreSourceProvider(config).Load();
            if (!enriched.Success)
            {
                return VmRestoreSourceSnapshotLoadResult.Failed(enriched.ErrorCode, enriched.ErrorMessage, enriched.Warnings);
            }

            BackupVmxSelectionResult vmx;
            // Enumeration and selection share one try, so file-system errors become a failure code
            // instead of an exception, with the message passed through Safe.
            try
            {
                vmx = BackupVmxSelector.Select(
                    Directory.EnumerateFiles(mountedRestoreRoot, "*.vmx", SearchOption.TopDirectoryOnly),
                    enriched.Snapshot.Files.PreferredVmxFileName);
            }
            catch (Exception ex)
            {
                return VmRestoreSourceSnapshotLoadResult.Failed("backup-vmx-enumeration-failed", Safe(ex.Message), enriched.Warnings);
            }
            if (!vmx.Success)
            {
                return VmRestoreSourceSnapshotLoadResult.Failed(vmx.ErrorCode, vmx.ErrorMessage, enriched.Warnings);
            }

            VmRestoreDiskSourceCatalogResult catalog = new VmRestoreDiskSourceCatalogReader()
                .Read(mountedRestoreRoot, enriched.Snapshot);
            if (!catalog.Success)
            {
                return VmRestoreSourceSnapshotLoadResult.Failed(catalog.ErrorCode, catalog.ErrorMessage, enriched.Warnings);
            }

            // The returned snapshot is rebuilt from this one, with disks, boot order and file
            // paths replaced and every other part passed through unchanged.
            VmRestoreSourceSnapshot source = enriched.Snapshot;
            List<VmRestoreHardwarePlanDiagnostic> warnings = new List<VmRestoreHardwarePlanDiagnostic>(enriched.Warnings);
            // A disk is kept only when the catalog's TryGetUnique succeeds for its LogicalId. A
            // null catalog drops every disk.
            var backedDisks = source.Disks
                .Where(disk => HasCatalogEntry(catalog.Catalog, disk.LogicalId))
                .ToList()
                .AsReadOnly();
            // For example, a config with 3 disks and a manifest covering 2 adds one warning saying
            // "3 disk(s) … contains 2", and the load still succeeds.
            if (backedDisks.Count != source.Disks.Count)
            {
                warnings.Add(new VmRestoreHardwarePlanDiagnostic(V5011NotFoundInConfigCode,
                    "Restore source configuration contains " + source.Disks.Count + " disk(s), but the Backup Manifest contains " +
                    backedDisks.Count + "; disks absent from the Manifest were ignored."));
            }
            // The boot order is filtered against the kept disks so it never points at a disk that
            // was dropped.
            VmRestoreSourceBoot boot = FilterBoot(source.Boot, backedDisks);
            // NVRAM is looked for beside the chosen vmx with the same base name ("vm.vmx" gives
            // "vm.nvram"). If that file is missing the path is empty, which is not a failure.
            string nvramPath = Path.ChangeExtension(vmx.Path, ".nvram");
            if (!File.Exists(nvramPath)) nvramPath = string.Empty;
            // The vmx, nvram and root paths are made absolute, while the preferred vmx name is
            // kept as it came from the config.
            return VmRestoreSourceSnapshotLoadResult.Succeeded(new VmRestoreSourceSnapshot(
                source.Identity,
                source.Compatibility,
                source.Compute,
                boot,
                new VmRestoreSourceFiles(
                    Path.GetFullPath(vmx.Path),
                    string.IsNullOrEmpty(nvramPath) ? string.Empty : Path.GetFullPath(nvramPath),
                    source.Files.PreferredVmxFileName,
                    Path.GetFullPath(mountedRestoreRoot)),
                source.Controllers,
                backedDisks,
                source.Networks,
                source.Cdroms,
                source.OptionalDevices,
                source.Datastores,
                catalog.Catalog), warnings);
        }

        private static bool HasCatalogEntry(VmRestoreDiskSourceCatalog catalog, string logicalId)
        {
            VmRestoreDiskSourceEntry ignored;
            return catalog != null && catalog.TryGetUnique(logicalId, out ignored);
        }

        /// <summary>
        /// A null boot stays null. Non-disk entries are always kept, and disk entries are kept only
        /// when their DeviceLogicalId matches a kept disk by ordinal comparison. All other boot
        /// settings are copied as they are.
        /// </summary>
        private static VmRestoreSourceBoot FilterBoot(VmRestoreSourceBoot source,
            IEnumerable<VmRestoreSourceDisk> backedDisks)
        {
            if (source == null) return null;
            var backedIds = new HashSet<string>((backedDisks ?? Enumerable.Empty<VmRestoreSourceDisk>()).Select(disk => disk.LogicalId), StringComparer.Ordinal);
            var entries = source.Order.Where(device => device.Kind != VmRestoreBootDeviceKind.Disk ||
                backedIds.Contains(device.DeviceLogicalId));
            return new VmRestoreSourceBoot(source.BootDelay, source.BootRetryEnabled, source.BootRetryDelay,
                source.EnterBiosSetup, source.NetworkBootProtocol, source.SecureBoot, entries);
        }

        /// <summary>
        /// Turns CR and LF into spaces and cuts the text at 1024 characters, so an exception
        /// message fits on one line in an error result.
        /// </summary>
        private static string Safe(string value)
        {
            string v = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            return v.Length <= 1024 ? v : v.Substring(0, 1024);
        }
    }

    /// <summary>
    /// A null value means the source VM's own setting is kept.
    /// </summary>
    internal sealed class VmRestoreConfigurationOverrides
    {
        private const long BytesPerMegabyte = 1048576;

        internal VmRestoreConfigurationOverrides(int? cpuCount, long? memoryMegabytes)
        {
            CpuCount = cpuCount;
            MemoryMegabytes = memoryMegabytes;
        }

        internal int? CpuCount { get; private set; }
        internal long? MemoryMegabytes { get; private set; }

        internal static VmRestoreConfigurationOverrides FromUserInput(int newCpus, long newMemoryBytes)
        {
            int? cpu = newCpus > 0 ? newCpus : (int?)null;
            // Bytes are rounded up to whole megabytes: 1048576 gives (1048575/1048576)+1 = 1, and
            // 1048577 gives 1+1 = 2. Zero or a negative value means no override, as it does for
            // CPUs.
            long? memory = newMemoryBytes > 0 ? (newMemoryBytes - 1) / BytesPerMegabyte + 1 : (long?)null;
            return new VmRestoreConfigurationOverrides(cpu, memory);
        }
    }

    /// <summary>
    /// The shorter constructors chain to the full one with nulls, so every instance passes the same
    /// validation, and invalid input throws ArgumentException.
    /// </summary>
    internal sealed class VmRestoreTargetSpec
    {
        internal VmRestoreTargetSpec(VmRestoreProviderKind providerKind,
            VmRestoreHardwareCompatibilityMode compatibilityMode, string inventoryName, CvDatastore datastore,
            string datastoreName, string datastorePath)
            : this(providerKind, compatibilityMode, inventoryName, datastore, datastoreName, datastorePath,
                null, null, null)
        {
        }

        internal VmRestoreTargetSpec(VmRestoreProviderKind providerKind,
            VmRestoreHardwareCompatibilityMode compatibilityMode, string inventoryName, CvDatastore datastore,
            string datastoreName, string datastorePath, string serverUuid, string hostUuid,
            string datastoreUuid)
            : this(providerKind, compatibilityMode, inventoryName, datastore, datastoreName, datastorePath,
                serverUuid, hostUuid, datastoreUuid, null)
        {
        }

        internal VmRestoreTargetSpec(VmRestoreProviderKind providerKind,
            VmRestoreHardwareCompatibilityMode compatibilityMode, string inventoryName, CvDatastore datastore,
            string datastoreName, string datastorePath, string serverUuid, string hostUuid,
            string datastoreUuid, VsphereDsPlacement vspherePlacement)
        {
            // A name is rejected if it is blank, contains "..", "/" or "\", or has any control
            // character, so it cannot climb out of or split the datastore path.
            if (!IsSafeName(inventoryName)) throw new ArgumentException("Restore VM name is invalid.", "inventoryName");
            if (!IsSafeName(datastoreName)) throw new ArgumentException("Target datastore name is invalid.", "datastoreName");
            if (!IsSafeDatastorePath(datastorePath)) throw new ArgumentException("Target datastore path is invalid.", "datastorePath");
            // A FreeSsh target with a vSphere placement throws, but any other provider may leave
            // the placement null.
            if (providerKind == VmRestoreProviderKind.FreeSsh && vspherePlacement != null)
            {
                throw new ArgumentException("Free SSH target must not carry vSphere placement.", "vspherePlacement");
            }
            ProviderKind = providerKind;
            CompatibilityMode = compatibilityMode;
            InventoryName = inventoryName;
            // The directory name is derived from the inventory name and may differ from it, for
            // example when it contains spaces.
            VmDirectoryName = NormalizeDirectoryName(inventoryName);
            Datastore = datastore; DatastoreName = datastoreName; DatastorePath = datastorePath;
            ServerUuid = serverUuid; HostUuid = hostUuid; DatastoreUuid = datastoreUuid;
            VspherePlacement = vspherePlacement;
            // Trailing slashes on the datastore path are dropped first, so "/vmfs/volumes/ds1/"
            // and "/vmfs/volumes/ds1" both give "/vmfs/volumes/ds1/<dir>"; a "ds://" URL gives the
            // same shell path.
            RemoteDirectoryPath = (datastorePath.StartsWith("ds://", StringComparison.Ordinal) ? datastorePath.Substring(5) : datastorePath).TrimEnd('/') + "/" + VmDirectoryName;
        }

        internal VmRestoreProviderKind ProviderKind { get; private set; }
        internal VmRestoreHardwareCompatibilityMode CompatibilityMode { get; private set; }
        internal string InventoryName { get; private set; }
        internal string VmDirectoryName { get; private set; }
        internal string RemoteDirectoryPath { get; private set; }
        internal CvDatastore Datastore { get; private set; }
        internal string DatastoreName { get; private set; }
        internal string DatastorePath { get; private set; }
        internal string ServerUuid { get; private set; }
        internal string HostUuid { get; private set; }
        internal string DatastoreUuid { get; private set; }
        internal VsphereDsPlacement VspherePlacement { get; private set; }

        /// <summary>
        /// Each character other than a letter, digit, '-', '_' or '.' becomes '_', and then leading
        /// and trailing dots and underscores are trimmed. "My VM!" becomes "My_VM_" and then
        /// "My_VM". If nothing is left, the result is "restored-vm".
        /// </summary>
        internal static string NormalizeDirectoryName(string value)
        {
            var builder = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
                builder.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_');
            string result = builder.ToString().Trim('.', '_');
            return string.IsNullOrEmpty(result) ? "restored-vm" : result;
        }

        private static bool IsSafeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Contains("..") ||
                value.IndexOf('/') >= 0 || value.IndexOf('\\') >= 0)
                return false;
            return value.All(character => !char.IsControl(character));
        }

        private static bool IsSafeDatastorePath(string value)
        {
            if (string.IsNullOrWhiteSpace(value) ||
                (!value.StartsWith("/vmfs/volumes/", StringComparison.Ordinal) &&
                 !value.StartsWith("ds:///vmfs/volumes/", StringComparison.Ordinal)) ||
                value.Contains("..") || value.IndexOf('\\') >= 0)
                return false;
            return value.All(character => !char.IsControl(character));
        }
    }

    /// <summary>
    /// Holds the state, source, overrides, target, hardware plan and capabilities for one restore,
    /// and does no checking of its own.
    /// </summary>
    internal sealed class VmRestoreExecutionPlan
    {
        internal VmRestoreExecutionPlan(VmRestoreExecutionPlanState state,
            VmRestoreSourceSnapshot source, VmRestoreConfigurationOverrides overrides,
            VmRestoreTargetSpec target, VmRestoreHardwarePlan hardwarePlan,
            TargetEsxiCapabilities targetCapabilities, VmRestoreNvramAction nvramAction,
            VMHelper.Restore.RestoreV3LogContext logContext)
        {
            State = state; Source = source; Overrides = overrides; Target = target;
            HardwarePlan = hardwarePlan; TargetCapabilities = targetCapabilities;
            NvramAction = nvramAction; LogContext = logContext;
        }

        internal VmRestoreExecutionPlanState State { get; private set; }
        internal VmRestoreSourceSnapshot Source { get; private set; }
        internal VmRestoreConfigurationOverrides Overrides { get; private set; }
        internal VmRestoreTargetSpec Target { get; private set; }
        internal VmRestoreHardwarePlan HardwarePlan { get; private set; }
        internal TargetEsxiCapabilities TargetCapabilities { get; private set; }
        internal VmRestoreNvramAction NvramAction { get; private set; }
        internal VMHelper.Restore.RestoreV3LogContext LogContext { get; private set; }

        /// <summary>
        /// Throws unless State is Ready and the hardware plan is the resolved subtype, so execution
        /// code cannot act on an unresolved plan.
        /// </summary>
        internal ResolvedVmRestoreHardwarePlan RequireResolvedHardwarePlan()
        {
            ResolvedVmRestoreHardwarePlan resolved = HardwarePlan as ResolvedVmRestoreHardwarePlan;
            if (State != VmRestoreExecutionPlanState.Ready || resolved == null)
            {
                throw new InvalidOperationException("Restore execution plan is not ready.");
            }
            return resolved;
        }
    }

    /// <summary>
    /// Failed always uses the code "case-identity-incomplete", and a failed result has null CaseId
    /// and SourceFingerprint.
    /// </summary>
    internal sealed class RestoreV3CaseIdentificationResult
    {
        private RestoreV3CaseIdentificationResult(bool success, string errorCode, string errorMessage, string caseId, string sourceFingerprint)
        {
            Success = success; ErrorCode = errorCode ?? string.Empty; ErrorMessage = errorMessage ?? string.Empty;
            CaseId = caseId; SourceFingerprint = sourceFingerprint;
        }

        internal bool Success { get; private set; }
        internal string ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }
        internal string CaseId { get; private set; }
        internal string SourceFingerprint { get; private set; }

        internal static RestoreV3CaseIdentificationResult Succeeded(string caseId, string sourceFingerprint)
        {
            return new RestoreV3CaseIdentificationResult(true, null, null, caseId, sourceFingerprint);
        }

        internal static RestoreV3CaseIdentificationResult Failed(string errorMessage)
        {
            return new RestoreV3CaseIdentificationResult(false, "case-identity-incomplete", errorMessage, null, null);
        }
    }

    internal static class RestoreV3CaseIdentifier
    {
        /// <summary>
        /// There are three failure paths. A missing seed field returns Failed. A null snapshot or
        /// run identity throws. Any error during fingerprinting, hashing or registration returns
        /// Failed naming only the exception type.
        /// </summary>
        internal static RestoreV3CaseIdentificationResult Identify(VMHelper.Restore.RestoreV3CaseSeed seed,
            string targetDatastoreUuid, VmRestoreSourceSnapshot sourceSnapshot, VMHelper.Restore.RestoreV3RunIdentity runIdentity)
        {
            string missing = MissingField(seed, targetDatastoreUuid);
            if (missing != null) return RestoreV3CaseIdentificationResult.Failed("Stable restore identity is missing: " + missing);
            if (sourceSnapshot == null) throw new ArgumentNullException("sourceSnapshot");
            if (runIdentity == null) throw new ArgumentNullException("runIdentity");
            try
            {
                // The fingerprint and case id are both passed to runIdentity.IdentifyCase before
                // success is returned. If registration throws, the caller gets Failed even though
                // the id was computed.
                string sourceFingerprint = RestoreFingerprint.Source(sourceSnapshot);
                string caseId = VMHelper.Restore.RestoreV3IdentityHasher.ComputeCaseId(
                    new VMHelper.Restore.RestoreV3CaseInput
                    {
                        SchemaVersion = 1,
                        RestoreKind = seed.RestoreKind,
                        SourceVmUuid = seed.SourceVmUuid,
                        RestorePointId = seed.RestorePointId,
                        TargetServerUuid = seed.TargetServerUuid,
                        TargetHostUuid = seed.TargetHostUuid,
                        TargetDatastoreUuid = targetDatastoreUuid,
                        TargetVmName = seed.TargetVmName,
                        RequestedCpu = seed.RequestedCpu,
                        RequestedMemory = seed.RequestedMemory,
                        SelectedDiskIds = seed.SelectedDiskIds
                    });
                runIdentity.IdentifyCase(caseId, sourceFingerprint);
                return RestoreV3CaseIdentificationResult.Succeeded(caseId, sourceFingerprint);
            }
            catch (Exception ex)
            {
                return RestoreV3CaseIdentificationResult.Failed("Stable restore identity could not be computed: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Fields are checked in a fixed order and only the first missing name is reported.
        /// RequestedCpu, RequestedMemory and SelectedDiskIds are not checked.
        /// </summary>
        private static string MissingField(VMHelper.Restore.RestoreV3CaseSeed seed, string targetDatastoreUuid)
        {
            if (seed == null) return "caseSeed";
            if (string.IsNullOrWhiteSpace(seed.RestoreKind)) return "restoreKind";
            if (string.IsNullOrWhiteSpace(seed.SourceVmUuid)) return "sourceVmUuid";
            if (string.IsNullOrWhiteSpace(seed.RestorePointId)) return "restorePointId";
            if (string.IsNullOrWhiteSpace(seed.TargetServerUuid)) return "targetServerUuid";
            if (string.IsNullOrWhiteSpace(seed.TargetHostUuid)) return "targetHostUuid";
            if (string.IsNullOrWhiteSpace(targetDatastoreUuid)) return "targetDatastoreUuid";
            if (string.IsNullOrWhiteSpace(seed.TargetVmName)) return "targetVmName";
            return null;
        }
    }
}
