/*
 * Turns a restore source snapshot into a hardware plan covering controllers, disks, networks,
 * CD-ROMs, optional devices, boot options and compute settings, or into error diagnostics when the
 * snapshot cannot be restored as described. The public Build overloads settle CPU and memory
 * first, then BuildFromSnapshot builds controllers before disks and CD-ROMs, because those two
 * steps check their controller references against the accepted controller ids. The slot check runs
 * last, over the accepted disks and CD-ROMs. Every step adds to one shared error list instead of
 * stopping, so a single call reports every problem it finds, and any error leaves the plan null.
 * Each list is sorted by fixed keys and returned read-only.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VMM65
{
    /// <summary>
    /// Canonical hardware planner.
    /// </summary>
    internal sealed class VmRestoreHardwarePlanBuilder
    {
        /// <summary>
        /// An override wins only when it has a value. Otherwise the snapshot's compute figures are
        /// used, or zero when the snapshot or its compute section is missing. A present override of
        /// zero or less is not final either, because BuildFromSnapshot falls back to the source
        /// figure for any non-positive count. Example: override CpuCount 0 with a source CPU count
        /// of 4 gives 4.
        /// </summary>
        internal VmRestoreHardwarePlanResult Build(
            VmRestoreSourceSnapshot source,
            VmRestoreConfigurationOverrides configurationOverrides)
        {
            VmRestoreSourceCompute compute = source == null ? null : source.Compute;
            int cpuCount = compute == null ? 0 : compute.CpuCount;
            long memoryMegabytes = compute == null ? 0L : compute.MemoryMegabytes;
            return Build(
                source,
                configurationOverrides != null && configurationOverrides.CpuCount.HasValue
                    ? configurationOverrides.CpuCount.Value
                    : cpuCount,
                configurationOverrides != null && configurationOverrides.MemoryMegabytes.HasValue
                    ? configurationOverrides.MemoryMegabytes.Value
                    : memoryMegabytes);
        }

        /// <summary>
        /// A null source short-circuits to a result with one error and no plan, so
        /// BuildFromSnapshot can assume a snapshot exists.
        /// </summary>
        internal VmRestoreHardwarePlanResult Build(VmRestoreSourceSnapshot source, int cpuCount, long memoryMegabytes)
        {
            if (source == null)
            {
                return Result(
                    null,
                    new[] { new VmRestoreHardwarePlanDiagnostic(
                        "restore-source-config-missing",
                        "Restore source snapshot is required.") },
                    new VmRestoreHardwarePlanDiagnostic[0]);
            }

            return BuildFromSnapshot(source, cpuCount, memoryMegabytes);
        }

        private static VmRestoreHardwarePlanResult BuildFromSnapshot(
            VmRestoreSourceSnapshot source,
            int cpuCount,
            long memoryMegabytes)
        {
            List<VmRestoreHardwarePlanDiagnostic> errors = new List<VmRestoreHardwarePlanDiagnostic>();
            List<VmRestoreHardwarePlanDiagnostic> warnings = new List<VmRestoreHardwarePlanDiagnostic>();

            // Controllers must be built before disks and CD-ROMs, because those steps receive only
            // the accepted controllers. A device on a rejected controller is therefore reported as
            // referencing a missing controller, in addition to the controller's own error.
            IList<VmRestoreControllerPlan> controllers = BuildControllers(source.Controllers, errors);
            IList<VmRestoreDiskPlan> disks = BuildDisks(source.Disks, controllers, errors);
            IList<VmRestoreNetworkPlan> networks = BuildNetworks(source.Networks);
            IList<VmRestoreCdromPlan> cdroms = BuildCdroms(source.Cdroms, controllers, errors);
            // Runs on the plans rather than on the source lists, so only devices that passed their
            // own checks can collide here.
            ValidateSlots(disks, cdroms, errors);
            // The disk list can also be empty because every disk was rejected, and this error is
            // then added on top of the per-disk ones.
            if (disks.Count == 0)
            {
                Add(errors, "no-restorable-disks", "No restorable virtual disks were selected.");
            }

            // An error from any step discards all partial lists and returns no plan.
            if (errors.Count > 0)
                return Result(null, errors, warnings);

            // Missing sections are replaced with fixed defaults, so the plan can be filled without
            // null checks.
            VmRestoreSourceCompute sourceCompute = source.Compute ?? new VmRestoreSourceCompute(0, 1, 0L);
            VmRestoreSourceCompatibility compatibility = source.Compatibility ??
                new VmRestoreSourceCompatibility(string.Empty, VmRestoreFirmware.Bios, false, null);
            VmRestoreSourceIdentity identity = source.Identity ??
                new VmRestoreSourceIdentity(string.Empty, string.Empty, string.Empty, string.Empty);
            // CPU count and memory use the caller's value only when it is positive, and cores per
            // socket falls back to 1 when the source gives zero or less. Example: cpuCount 0,
            // source CPU count 2, source cores 0 gives CpuCount 2 and CoresPerSocket 1.
            VmRestoreHardwarePlan plan = new VmRestoreHardwarePlan
            {
                GuestId = identity.GuestId,
                SourceHardwareVersion = compatibility.HardwareVersion,
                Firmware = compatibility.Firmware,
                CpuCount = cpuCount > 0 ? cpuCount : sourceCompute.CpuCount,
                CoresPerSocket = sourceCompute.CoresPerSocket > 0 ? sourceCompute.CoresPerSocket : 1,
                MemoryMegabytes = memoryMegabytes > 0L ? memoryMegabytes : sourceCompute.MemoryMegabytes,
                Controllers = controllers,
                Disks = disks,
                Networks = networks,
                Cdroms = cdroms,
                OptionalDevices = BuildOptionalDevices(source.OptionalDevices),
                Boot = BuildBoot(source.Boot),
                RequiredUnsupportedFeatures =
                    compatibility.RequiredUnsupportedFeatures.ToList().AsReadOnly()
            };
            return Result(plan, errors, warnings);
        }

        /// <summary>
        /// A controller is rejected first if the entry is null, its id is blank, or its id was
        /// already seen, and then if its bus group and number are already taken. The id is recorded
        /// before the bus check, so a controller rejected for its bus still makes a later
        /// controller with the same id a duplicate. Target family and bus are set equal to the
        /// source ones, and nothing is remapped here.
        /// </summary>
        private static IList<VmRestoreControllerPlan> BuildControllers(
            IEnumerable<VmRestoreSourceController> source,
            IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            List<VmRestoreControllerPlan> result = new List<VmRestoreControllerPlan>();
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> buses = new HashSet<string>(StringComparer.Ordinal);
            foreach (VmRestoreSourceController source_controller in source ?? Enumerable.Empty<VmRestoreSourceController>())
            {
                if (source_controller == null || string.IsNullOrWhiteSpace(source_controller.LogicalId) || !ids.Add(source_controller.LogicalId))
                {
                    Add(errors, "restore-source-controller-duplicate",
                        "Restore source controller identity is missing or duplicated.");
                    continue;
                }

                // All four SCSI families share the "scsi" group. An LSI Logic controller and a
                // paravirtual controller both on bus 0 collide as "scsi:0", while a SATA
                // controller on bus 0 gives "sata:0" and does not collide with them.
                string busGroup = ControllerBusGroup(source_controller.Family) + ":" + source_controller.BusNumber;
                if (!buses.Add(busGroup))
                {
                    Add(errors, "duplicate-controller-bus", "Multiple restore source controllers use " + busGroup + ".");
                    continue;
                }

                result.Add(new VmRestoreControllerPlan
                {
                    LogicalId = source_controller.LogicalId,
                    SourceDeviceKey = source_controller.SourceDeviceKey,
                    SourceFamily = source_controller.Family,
                    SourceBusNumber = source_controller.BusNumber,
                    TargetFamily = source_controller.Family,
                    TargetBusNumber = source_controller.BusNumber
                });
            }

            // Sorts SCSI first, then NVMe, SATA and IDE, then by bus number, then by id with
            // ordinal comparison. Ids are unique by this point, so the order does not depend on
            // input order.
            return result
                .OrderBy(item => ControllerSortGroup(item.TargetFamily))
                .ThenBy(item => item.TargetBusNumber)
                .ThenBy(item => item.LogicalId, StringComparer.Ordinal)
                .ToList()
                .AsReadOnly();
        }

        /// <summary>
        /// Each disk is checked in a fixed order and stops at its first failure, so it adds at most
        /// one error. Null entries are skipped without an error. A disk's id is claimed before the
        /// path and UUID checks, so a disk rejected for those still makes a later disk with the
        /// same id a duplicate.
        /// </summary>
        private static IList<VmRestoreDiskPlan> BuildDisks(
            IEnumerable<VmRestoreSourceDisk> source,
            IEnumerable<VmRestoreControllerPlan> controllers,
            IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            // Only ids of accepted controllers are included, so a disk on a rejected controller
            // fails the controller check.
            HashSet<string> validControllers = new HashSet<string>(controllers.Select(item => item.LogicalId), StringComparer.Ordinal);
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            // Paths and UUIDs are compared ignoring case, so "A.vmdk" and "a.VMDK" count as the
            // same path.
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> diskUuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<VmRestoreDiskPlan> result = new List<VmRestoreDiskPlan>();
            foreach (VmRestoreSourceDisk disk in source ?? Enumerable.Empty<VmRestoreSourceDisk>())
            {
                if (disk == null)
                {
                    continue;
                }

                // Independent disks are rejected before any other check, so their other fields are
                // not validated.
                if (IsIndependent(disk.DiskMode))
                {
                    Add(errors, "independent-disk-unsupported",
                        "Independent restore source disk is not supported: " + disk.LogicalId);
                    continue;
                }

                if (!validControllers.Contains(disk.ControllerLogicalId))
                {
                    Add(errors, "source-controller-missing",
                        "Restore source disk references a missing controller: " + disk.LogicalId);
                    continue;
                }

                // Only negative unit numbers are rejected here. Whether the unit is already used
                // is left to ValidateSlots.
                if (disk.UnitNumber < 0)
                {
                    Add(errors, "disk-unit-invalid",
                        "Restore source disk has no valid unit number: " + disk.LogicalId);
                    continue;
                }

                if (string.IsNullOrWhiteSpace(disk.LogicalId) || !ids.Add(disk.LogicalId))
                {
                    Add(errors, "restore-source-disk-duplicate",
                        "Restore source disk identity is missing or duplicated.");
                    continue;
                }

                if (string.IsNullOrWhiteSpace(disk.SourcePath) || !paths.Add(disk.SourcePath))
                {
                    Add(errors, "duplicate-or-missing-disk-path",
                        "Restore source disk path is missing or duplicated: " + disk.LogicalId);
                    continue;
                }

                // A blank UUID is allowed and is never counted as a duplicate. Only non-blank
                // UUIDs must be unique.
                if (!string.IsNullOrWhiteSpace(disk.SourceUuid) && !diskUuids.Add(disk.SourceUuid))
                {
                    Add(errors, "duplicate-source-disk-uuid",
                        "Restore source disk UUID is duplicated.");
                    continue;
                }

                result.Add(new VmRestoreDiskPlan
                {
                    SourceDeviceKey = disk.SourceDeviceKey,
                    LogicalId = disk.LogicalId,
                    SourceUuid = disk.SourceUuid,
                    SourceControllerLogicalId = disk.ControllerLogicalId,
                    SourceUnitNumber = disk.UnitNumber,
                    TargetControllerLogicalId = disk.ControllerLogicalId,
                    TargetUnitNumber = disk.UnitNumber,
                    SourceBackingObjectId = disk.BackingObjectId,
                    SourcePath = disk.SourcePath,
                    SizeKilobytes = disk.SizeKilobytes,
                    DiskMode = disk.DiskMode,
                    ProvisioningFormat = disk.ProvisioningFormat
                });
            }

            // Sorts by the controller id as a string, not by controller order, then by unit, then
            // by source key.
            return result
                .OrderBy(item => item.TargetControllerLogicalId, StringComparer.Ordinal)
                .ThenBy(item => item.TargetUnitNumber)
                .ThenBy(item => item.SourceDeviceKey)
                .ToList()
                .AsReadOnly();
        }

        /// <summary>
        /// Networks are not validated and never add errors. Null entries are dropped, and a missing
        /// Connectable section reads as disconnected for both flags.
        /// </summary>
        private static IList<VmRestoreNetworkPlan> BuildNetworks(IEnumerable<VmRestoreSourceNetwork> source)
        {
            return (source ?? Enumerable.Empty<VmRestoreSourceNetwork>())
                    .Where(item => item != null)
                    .OrderBy(item => item.SourceDeviceKey)
                    .Select(item => new VmRestoreNetworkPlan
                    {
                        SourceDeviceKey = item.SourceDeviceKey,
                        LogicalId = item.LogicalId,
                        SourceMacAddress = item.MacAddress,
                        AdapterType = item.AdapterType,
                        BackingKind = item.BackingKind,
                        SourceNetworkName = item.NetworkName,
                        SourceSwitchUuid = item.SwitchUuid,
                        SourcePortgroupKey = item.PortgroupKey,
                        Connected = item.Connectable != null && item.Connectable.Connected,
                        StartConnected = item.Connectable != null && item.Connectable.StartConnected
                    })
                    .ToList()
                    .AsReadOnly();
        }

        /// <summary>
        /// CD-ROMs are checked only for an accepted controller, and null entries are skipped. Their
        /// ids and unit numbers are not validated here; unit clashes with disks or other CD-ROMs
        /// are caught by ValidateSlots.
        /// </summary>
        private static IList<VmRestoreCdromPlan> BuildCdroms(
            IEnumerable<VmRestoreSourceCdrom> source,
            IEnumerable<VmRestoreControllerPlan> controllers,
            IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            HashSet<string> validControllers = new HashSet<string>(
                controllers.Select(item => item.LogicalId),
                StringComparer.Ordinal);
            List<VmRestoreCdromPlan> result = new List<VmRestoreCdromPlan>();
            foreach (VmRestoreSourceCdrom cdrom in source ?? Enumerable.Empty<VmRestoreSourceCdrom>())
            {
                if (cdrom == null)
                {
                    continue;
                }
                if (!validControllers.Contains(cdrom.ControllerLogicalId))
                {
                    Add(errors, "cdrom-controller-missing",
                        "Restore source CD-ROM references a missing controller: " + cdrom.LogicalId);
                    continue;
                }

                result.Add(new VmRestoreCdromPlan
                {
                    SourceDeviceKey = cdrom.SourceDeviceKey,
                    LogicalId = cdrom.LogicalId,
                    SourceControllerLogicalId = cdrom.ControllerLogicalId,
                    SourceUnitNumber = cdrom.UnitNumber,
                    TargetControllerLogicalId = cdrom.ControllerLogicalId,
                    TargetUnitNumber = cdrom.UnitNumber,
                    BackingPath = cdrom.BackingPath,
                    Connected = cdrom.Connectable != null && cdrom.Connectable.Connected,
                    StartConnected = cdrom.Connectable != null && cdrom.Connectable.StartConnected
                });
            }
            // Sorts by logical id only, unlike disks, which sort by controller and unit.
            return result
                .OrderBy(item => item.LogicalId, StringComparer.Ordinal)
                .ToList()
                .AsReadOnly();
        }

        /// <summary>
        /// Null entries are dropped and the rest are sorted by source key. Each plan also keeps a
        /// reference to its source entry in Source, besides the key fields.
        /// </summary>
        private static IList<VmRestoreOptionalDevicePlan> BuildOptionalDevices(IEnumerable<VmRestoreSourceOptionalDevice> source)
        {
            return (source ?? Enumerable.Empty<VmRestoreSourceOptionalDevice>())
                    .Where(item => item != null)
                    .OrderBy(item => item.SourceDeviceKey)
                    .Select(item => new VmRestoreOptionalDevicePlan
                    {
                        SourceDeviceKey = item.SourceDeviceKey,
                        LogicalId = item.LogicalId,
                        Kind = item.Kind,
                        SourceControllerLogicalId = item.ControllerLogicalId,
                        Source = item
                    })
                    .ToList()
                    .AsReadOnly();
        }

        /// <summary>
        /// A missing boot section gives a plan with default values. The boot order is copied
        /// without sorting, so device positions are kept as in the source.
        /// </summary>
        private static VmRestoreBootOptionsPlan BuildBoot(VmRestoreSourceBoot source)
        {
            if (source == null)
            {
                return new VmRestoreBootOptionsPlan();
            }
            return new VmRestoreBootOptionsPlan
            {
                BootDelay = source.BootDelay,
                BootRetryEnabled = source.BootRetryEnabled,
                BootRetryDelay = source.BootRetryDelay,
                EnterBiosSetup = source.EnterBiosSetup,
                NetworkBootProtocol = source.NetworkBootProtocol,
                SecureBoot = source.SecureBoot,
                Order = source.Order.Select(item => new VmRestoreBootDevicePlan
                {
                    Kind = item.Kind,
                    DeviceLogicalId = item.DeviceLogicalId
                }).ToList().AsReadOnly()
            };
        }

        /// <summary>
        /// Builds "controllerId:unit" keys from disks and CD-ROMs together, so a disk and a CD-ROM
        /// on the same unit also clash. Only the first clashing key found is reported, however many
        /// there are. Example: a disk and a CD-ROM both on controller "controller:source:1000" unit
        /// 0 each give "controller:source:1000:0", which produces one error.
        /// </summary>
        private static void ValidateSlots(
            IEnumerable<VmRestoreDiskPlan> disks,
            IEnumerable<VmRestoreCdromPlan> cdroms,
            IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            var slots = disks.Select(item => item.SourceControllerLogicalId + ":" + item.SourceUnitNumber)
                .Concat(cdroms.Select(item => item.SourceControllerLogicalId + ":" + item.SourceUnitNumber))
                .GroupBy(item => item, StringComparer.Ordinal)
                .FirstOrDefault(group => group.Count() > 1);
            if (slots != null)
            {
                Add(errors, "duplicate-controller-unit", "Multiple restore source devices use " + slots.Key + ".");
            }
        }

        /// <summary>
        /// Matches the two independent modes ignoring case. Any other mode, including null, counts
        /// as not independent.
        /// </summary>
        private static bool IsIndependent(string diskMode)
        {
            return string.Equals(diskMode, "independent_persistent", StringComparison.OrdinalIgnoreCase)
                || string.Equals(diskMode, "independent_nonpersistent", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Enum values not listed all share "unknown", so two such controllers on the same bus
        /// number clash with each other.
        /// </summary>
        private static string ControllerBusGroup(VmRestoreControllerFamily family)
        {
            switch (family)
            {
                case VmRestoreControllerFamily.ScsiLsiLogic:
                case VmRestoreControllerFamily.ScsiLsiLogicSas:
                case VmRestoreControllerFamily.ScsiParaVirtual:
                case VmRestoreControllerFamily.ScsiBusLogic:
                    return "scsi";
                case VmRestoreControllerFamily.Nvme: return "nvme";
                case VmRestoreControllerFamily.Sata: return "sata";
                case VmRestoreControllerFamily.Ide: return "ide";
                default: return "unknown";
            }
        }

        /// <summary>
        /// Gives the sort rank used by BuildControllers. The four SCSI families share rank 0 and
        /// are then ordered by bus and id.
        /// </summary>
        private static int ControllerSortGroup(VmRestoreControllerFamily family)
        {
            switch (family)
            {
                case VmRestoreControllerFamily.ScsiLsiLogic:
                case VmRestoreControllerFamily.ScsiLsiLogicSas:
                case VmRestoreControllerFamily.ScsiParaVirtual:
                case VmRestoreControllerFamily.ScsiBusLogic:
                    return 0;
                case VmRestoreControllerFamily.Nvme: return 1;
                case VmRestoreControllerFamily.Sata: return 2;
                case VmRestoreControllerFamily.Ide: return 3;
                default: return 4;
            }
        }

        private static void Add(IList<VmRestoreHardwarePlanDiagnostic> diagnostics, string code, string message)
        {
            diagnostics.Add(new VmRestoreHardwarePlanDiagnostic(code, message));
        }

        /// <summary>
        /// Copies both lists into new read-only lists and treats null as empty, so the result gets
        /// copies rather than the builder's working lists.
        /// </summary>
        private static VmRestoreHardwarePlanResult Result(
            VmRestoreHardwarePlan plan,
            IEnumerable<VmRestoreHardwarePlanDiagnostic> errors,
            IEnumerable<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            return new VmRestoreHardwarePlanResult(
                plan,
                (errors ?? Enumerable.Empty<VmRestoreHardwarePlanDiagnostic>()).ToList().AsReadOnly(),
                (warnings ?? Enumerable.Empty<VmRestoreHardwarePlanDiagnostic>()).ToList().AsReadOnly());
        }
    }
}
