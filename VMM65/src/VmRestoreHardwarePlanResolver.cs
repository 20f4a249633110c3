/*
 * Turns a desired restore hardware plan into one the target host can boot, or into a list of
 * errors saying why it cannot. Resolve picks a hardware version and looks up the guest
 * capabilities for it. It then deep-copies the desired plan and runs the firmware, compute,
 * controller and disk, network and CD-ROM steps in that order on the copy. Each step appends to
 * the shared adjustment, warning and error lists it is given and sets a shared changed flag. Only
 * the first three steps can stop resolution; the network and CD-ROM steps only adjust the copy. An
 * NVRAM analysis of the source settings against the adjusted copy runs last.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VMM65
{
    sealed class VmRestoreHardwarePlanResolver
    {
        /// <summary>
        /// Every failure returns a result with no plan, BootSafe mode and the NVRAM action Fail,
        /// and keeps whatever adjustments and warnings were gathered up to that point. Disk
        /// placement runs before ResolveCdroms, so disks avoid units held by CD-ROMs that the
        /// CD-ROM step may remove later.
        /// </summary>
        internal ResolvedVmRestoreHardwarePlanResult Resolve(
            VmRestoreHardwarePlan desired,
            TargetEsxiCapabilities target,
            VmRestoreHardwareCompatibilityMode mode)
        {
            var adjustments = new List<VmRestoreHardwareAdjustment>();
            var warnings = new List<VmRestoreHardwarePlanDiagnostic>();
            var errors = new List<VmRestoreHardwarePlanDiagnostic>();
            if (desired == null || target == null)
                return Failed("resolve-input-missing", "Hardware plan or target capabilities are missing.", errors, adjustments, warnings);
            // Every listed feature becomes its own error before returning, so the caller sees all
            // of them at once rather than only the first; a null list counts as none.
            foreach (var feature in desired.RequiredUnsupportedFeatures ?? new List<string>())
                errors.Add(new VmRestoreHardwarePlanDiagnostic("required-feature-unsupported", "Required non-portable feature cannot be restored: " + feature));
            // This returns directly instead of calling Failed, so no extra generic error is added
            // on top of the per-feature errors.
            if (errors.Count != 0) return new ResolvedVmRestoreHardwarePlanResult(null, VmRestoreResolutionMode.BootSafe, adjustments, warnings, errors, VmRestoreNvramAction.Fail);
            string version;
            if (mode == VmRestoreHardwareCompatibilityMode.PreserveSourceVersion)
            {
                var preserve = VmRestoreHardwareVersionPolicy.PreserveSource(desired.SourceHardwareVersion, target.HardwareVersions);
                if (!preserve.Success) { return Failed(preserve.ErrorCode, preserve.ErrorMessage, errors, adjustments, warnings); }
                version = preserve.ResolvedVersion;
            }
            else
            {
                // In any mode other than PreserveSourceVersion, the highest target version not
                // above the source is chosen.
                version = SelectHardwareVersion(desired.SourceHardwareVersion, target.HardwareVersions);
            }
            // A null or empty version from either branch ends up here, including when the target
            // list was null.
            if (string.IsNullOrEmpty(version))
                return Failed("hardware-version-unsupported", "No target hardware version is compatible with the source VM.", errors, adjustments, warnings);
            TargetGuestOsCapabilities guest;
            // The guest capability is looked up for the chosen version, so a downgrade can fail
            // here even when the source version itself would have supported the guest.
            if (!target.TryGetGuestCapability(version, desired.GuestId, out guest))
                return Failed("guest-version-unsupported", "The guest is not supported by the selected target hardware version.", errors, adjustments, warnings);
            var plan = Clone(desired, version);
            // The changed flag starts from the version comparison, so a lower chosen version alone
            // already rules out FullFidelity.
            bool changed = VmHardwareVersion.Parse(version) != VmHardwareVersion.Parse(desired.SourceHardwareVersion);
            if (changed) AddAdjustment(adjustments, "hardware-version-reduced", string.Empty, desired.SourceHardwareVersion, version, version, "device compatibility must be revalidated");
            // The firmware, compute and controller steps share one failure shape and stop at the
            // first failing step, which leaves later steps unrun.
            if (!ResolveFirmware(plan, guest, warnings, errors, adjustments, ref changed)) return new ResolvedVmRestoreHardwarePlanResult(null, VmRestoreResolutionMode.BootSafe, adjustments, warnings, errors, VmRestoreNvramAction.Fail);
            if (!ResolveCompute(plan, guest, target.Host, errors, adjustments, ref changed)) return new ResolvedVmRestoreHardwarePlanResult(null, VmRestoreResolutionMode.BootSafe, adjustments, warnings, errors, VmRestoreNvramAction.Fail);
            if (!ResolveControllersAndDisks(plan, guest, target, errors, adjustments, ref changed)) return new ResolvedVmRestoreHardwarePlanResult(null, VmRestoreResolutionMode.BootSafe, adjustments, warnings, errors, VmRestoreNvramAction.Fail);
            ResolveNetworks(plan, guest, target, warnings, adjustments, ref changed);
            ResolveCdroms(plan, guest, adjustments, ref changed);
            // The source info is built from desired rather than plan, so the analyzer compares the
            // original firmware, version and secure boot setting against the adjusted copy, where
            // secure boot may have been turned off.
            var nvram = new VmRestoreNvramCompatibilityAnalyzer().Analyze(
                new VmRestoreNvramSourceInfo { Firmware = desired.Firmware, HardwareVersion = desired.SourceHardwareVersion, SecureBootEnabled = desired.Boot != null && desired.Boot.SecureBoot },
                plan,
                target);
            if (nvram.Action == VmRestoreNvramAction.Fail)
            {
                errors.Add(new VmRestoreHardwarePlanDiagnostic(nvram.Code, nvram.Message));
                return new ResolvedVmRestoreHardwarePlanResult(null, VmRestoreResolutionMode.BootSafe, adjustments, warnings, errors, nvram.Action);
            }
            // Regenerate becomes a warning, and the plan is still returned; any other non-Fail
            // action passes through with no diagnostic.
            if (nvram.Action == VmRestoreNvramAction.Regenerate)
                warnings.Add(new VmRestoreHardwarePlanDiagnostic(nvram.Code, nvram.Message));
            // Any recorded change makes the mode BootSafe. FullFidelity is returned only when nothing
            // was adjusted.
            return new ResolvedVmRestoreHardwarePlanResult(plan, changed ? VmRestoreResolutionMode.BootSafe : VmRestoreResolutionMode.FullFidelity, adjustments, warnings, errors, nvram.Action);
        }

        /// <summary>
        /// Returns null when the parsed source version is negative or the target list is null, and
        /// Resolve reports that as hardware-version-unsupported.
        /// </summary>
        static string SelectHardwareVersion(string sourceVersion, IEnumerable<string> targetVersions)
        {
            int source = VmHardwareVersion.Parse(sourceVersion);
            if (source < 0 || targetVersions == null) return null;
            // Target versions that parse to zero or less are ignored. For example, source 19 with
            // targets 13, 17 and 21 keeps 13 and 17 and returns 17.
            return targetVersions.Where(x => VmHardwareVersion.Parse(x) > 0 && VmHardwareVersion.Parse(x) <= source).OrderByDescending(VmHardwareVersion.Parse).FirstOrDefault();
        }
        static bool ResolveFirmware(ResolvedVmRestoreHardwarePlan plan, TargetGuestOsCapabilities guest, IList<VmRestoreHardwarePlanDiagnostic> warnings, IList<VmRestoreHardwarePlanDiagnostic> errors, IList<VmRestoreHardwareAdjustment> adjustments, ref bool changed)
        {
            // Any firmware other than Efi is checked as bios, and the support check uses the
            // normalized, case-insensitive Contains.
            string required = plan.Firmware == VmRestoreFirmware.Efi ? "efi" : "bios";
            if (!Contains(guest.SupportedFirmware, required)) { errors.Add(new VmRestoreHardwarePlanDiagnostic(plan.Firmware == VmRestoreFirmware.Efi ? "efi-unsupported" : "bios-unsupported", "Target does not support the source firmware.")); return false; }
            // Unsupported secure boot does not fail the restore: it is turned off on the copy,
            // recorded as an adjustment and also surfaced as a warning.
            if (plan.SecureBootEnabled && !guest.SupportsSecureBoot)
            {
                plan.SecureBootEnabled = false; changed = true; AddAdjustment(adjustments, "secure-boot-disabled", string.Empty, "true", "false", "false", "guest boot policy changes");
                warnings.Add(new VmRestoreHardwarePlanDiagnostic("secure-boot-disabled", "Secure boot is unsupported and has been disabled."));
            }
            return true;
        }
        static bool ResolveCompute(ResolvedVmRestoreHardwarePlan plan, TargetGuestOsCapabilities guest, TargetHostCapability host, IList<VmRestoreHardwarePlanDiagnostic> errors, IList<VmRestoreHardwareAdjustment> adjustments, ref bool changed)
        {
            // A zero or negative limit means no limit. A guest maximum of 128 with no host info
            // gives 128, and with neither limit set the cap is int.MaxValue.
            int cpuLimit = PositiveMinimum(guest.MaximumCpuCount, host == null ? 0 : host.PhysicalLogicalCpuCount, int.MaxValue);
            // A CPU count below 1 is raised to 1 without an adjustment and without setting
            // changed.
            if (plan.CpuCount < 1) plan.CpuCount = 1;
            if (plan.CpuCount > cpuLimit) { AddAdjustment(adjustments, "cpu-clamped", string.Empty, plan.CpuCount.ToString(), cpuLimit.ToString(), cpuLimit.ToString(), "guest performance reduction"); plan.CpuCount = cpuLimit; changed = true; }
            // Cores per socket is clamped to 1..CpuCount and then lowered until it divides the CPU
            // count evenly; for example, 6 CPUs with 4 cores per socket end at 3. The loop always
            // stops by 1, and this reshaping is not recorded as an adjustment.
            plan.CoresPerSocket = Math.Max(1, Math.Min(plan.CoresPerSocket, plan.CpuCount));
            while (plan.CpuCount % plan.CoresPerSocket != 0) plan.CoresPerSocket--;
            // The minimum memory is at least 1 MB, even when the guest reports zero.
            long minMemory = Math.Max(1, guest.MinimumMemoryMegabytes);
            long maxMemory = PositiveMinimum(guest.MaximumMemoryMegabytes, host == null ? 0 : host.PhysicalMemoryMegabytes, long.MaxValue);
            // For example, a guest minimum of 2048 MB on a host with 1024 MB gives an empty range
            // and fails the restore.
            if (minMemory > maxMemory) { errors.Add(new VmRestoreHardwarePlanDiagnostic("memory-capability-invalid", "Target memory capability range is invalid.")); return false; }
            // Memory is clamped into the range. With range 512-4096 a plan of 8192 becomes 4096,
            // and the adjustment records "512-4096" as the target limit.
            long memory = Math.Max(minMemory, Math.Min(plan.MemoryMegabytes, maxMemory));
            if (memory != plan.MemoryMegabytes) { AddAdjustment(adjustments, "memory-clamped", string.Empty, plan.MemoryMegabytes.ToString(), minMemory + "-" + maxMemory, memory.ToString(), "guest memory changes"); plan.MemoryMegabytes = memory; changed = true; }
            return true;
        }
        /// <summary>
        /// A non-positive argument counts as absent: the other positive value wins, and the default
        /// is used only when both are absent.
        /// </summary>
        static int PositiveMinimum(int first, int second, int defaultValue)
        {
            if (first <= 0) return second > 0 ? second : defaultValue;
            if (second <= 0) return first;
            return Math.Min(first, second);
        }
        /// <summary>
        /// This is the long overload of the same rule, used for memory sizes.
        /// </summary>
        static long PositiveMinimum(long first, long second, long defaultValue)
        {
            if (first <= 0) return second > 0 ? second : defaultValue;
            if (second <= 0) return first;
            return Math.Min(first, second);
        }
        /// <summary>
        /// Together these give a boot-safe SCSI capacity of 4 × 15 = 60 disks, since each
        /// controller gives 15 usable units (0-15 without 7).
        /// </summary>
        const int MaximumScsiControllers = 4;
        const int DisksPerScsiController = 15;
        static bool ResolveControllersAndDisks(ResolvedVmRestoreHardwarePlan plan, TargetGuestOsCapabilities guest, TargetEsxiCapabilities target, IList<VmRestoreHardwarePlanDiagnostic> errors, IList<VmRestoreHardwareAdjustment> adjustments, ref bool changed)
        {
            // A positive guest disk maximum lowers the capacity further; for example, a guest
            // maximum of 40 gives 40, while 0 leaves 60.
            int capacity = guest.MaximumDiskCount > 0 ? Math.Min(guest.MaximumDiskCount, MaximumScsiControllers * DisksPerScsiController) : MaximumScsiControllers * DisksPerScsiController;
            if (plan.Disks.Count > capacity) { errors.Add(new VmRestoreHardwarePlanDiagnostic("required-disk-unplaceable", "Required disk count exceeds the target boot-safe capacity.")); return false; }
            foreach (var disk in plan.Disks)
            {
                // The first disk with an unsupported provisioning format stops resolution, and
                // later disks are not checked.
                if (!IsDiskFormatSupported(disk.ProvisioningFormat, target)) { errors.Add(new VmRestoreHardwarePlanDiagnostic("disk-format-unsupported", "Target datastore does not support required disk format: " + disk.ProvisioningFormat)); return false; }
            }
            // Only controllers that hold at least one disk are checked and placed below.
            // Controllers that hold only CD-ROMs are left to ResolveCdroms.
            var required = new HashSet<string>(plan.Disks.Select(x => x.TargetControllerLogicalId), StringComparer.Ordinal);
            // Non-SCSI controllers that hold disks get no replacement, so any unsupported one
            // fails the restore.
            foreach (var controller in plan.Controllers.Where(x => !IsScsi(x.TargetFamily) && required.Contains(x.LogicalId)))
            {
                if (!VmRestoreControllerTypeMap.Supports(guest.SupportedDiskControllers, controller.TargetFamily))
                { errors.Add(new VmRestoreHardwarePlanDiagnostic("controller-unsupported", "Target does not support required controller " + controller.LogicalId)); return false; }
            }
            // The order of this list decides both bus numbering and the order in which disks fill
            // the controllers.
            var scsi = plan.Controllers.Where(x => IsScsi(x.TargetFamily) && required.Contains(x.LogicalId)).ToList();
            foreach (var controller in scsi)
            {
                // The canonical name is captured before TargetFamily may be replaced, so the
                // adjustment records the original family.
                string source = VmRestoreControllerTypeMap.ToCanonicalCapabilityName(controller.TargetFamily);
                if (!VmRestoreControllerTypeMap.Supports(guest.SupportedDiskControllers, controller.TargetFamily))
                {
                    // A replacement is taken only from the guest's recommended controller, and
                    // only when it parses as a supported SCSI family; no other supported family is
                    // tried.
                    if (!TryTrustedController(guest.RecommendedScsiController, guest.SupportedDiskControllers, out var replacement))
                    { errors.Add(new VmRestoreHardwarePlanDiagnostic("controller-no-trusted-replacement", "No trusted target replacement exists for controller " + controller.LogicalId)); return false; }
                    AddAdjustment(adjustments, "controller-replaced", controller.LogicalId, source, guest.RecommendedScsiController, VmRestoreControllerTypeMap.ToCanonicalCapabilityName(replacement), "guest driver compatibility must be verified");
                    controller.TargetFamily = replacement; changed = true;
                }
            }
            // Only disks on the disk-holding SCSI controllers are placed; disks on other
            // controllers keep their placement.
            var disks = plan.Disks.Where(x => scsi.Any(c => c.LogicalId == x.TargetControllerLogicalId)).ToList();
            // This is the controller count needed: existing SCSI controllers plus enough new ones,
            // at 15 disks each, for the disks that do not fit in units left free by CD-ROMs. For
            // example, 31 SCSI disks on one controller with no CD-ROMs need 1 + (16 + 14) / 15 = 3 controllers.
            int freeOnExisting = scsi.Sum(c => DisksPerScsiController - plan.Cdroms.Where(d => d.TargetControllerLogicalId == c.LogicalId && d.TargetUnitNumber >= 0 && d.TargetUnitNumber <= 15 && d.TargetUnitNumber != 7).Select(d => d.TargetUnitNumber).Distinct().Count());
            int needed = scsi.Count + (Math.Max(0, disks.Count - freeOnExisting) + DisksPerScsiController - 1) / DisksPerScsiController;
            if (needed > MaximumScsiControllers) { errors.Add(new VmRestoreHardwarePlanDiagnostic("required-disk-unplaceable", "Required disks cannot be placed on at most four SCSI controllers.")); return false; }
            // New controllers copy the family of the first SCSI controller, so a replaced family
            // carries over; LSI Logic is used when there is none.
            var family = scsi.Count == 0 ? VmRestoreControllerFamily.ScsiLsiLogic : scsi[0].TargetFamily;
            while (scsi.Count < needed)
            {
                // The id and the starting bus come from the current list size, and the bus is
                // rewritten by the renumbering below.
                var added = new VmRestoreControllerPlan { LogicalId = VmRestoreLogicalId.GeneratedTargetController(scsi.Count), TargetFamily = family, TargetBusNumber = scsi.Count };
                plan.Controllers.Add(added); scsi.Add(added); changed = true;
            }
            // Bus numbers are renumbered upward from 0 in list order, skipping buses held by other
            // SCSI controllers, and any renumbering counts as a change. Disks are later placed by this same list order.
            var reservedBuses = new HashSet<int>(plan.Controllers.Where(x => IsScsi(x.TargetFamily) && !scsi.Contains(x)).Select(x => x.TargetBusNumber));
            // For example, if one other SCSI controller holds bus 0, two disk-holding controllers
            // get buses 1 and 2.
            int bus = 0;
            for (int i = 0; i < scsi.Count; i++) { while (reservedBuses.Contains(bus)) bus++; if (scsi[i].TargetBusNumber != bus) changed = true; scsi[i].TargetBusNumber = bus; bus++; }
            // Disks fill each controller in order, using its free units. A disk keeps its place only when
            // it already matches that order. Otherwise it is moved and the move is recorded with
            // its new placement.
            int controllerIndex = 0, unit = 0;
            for (int i = 0; i < disks.Count; i++)
            {
                // Unit 7 is skipped on every SCSI controller, as are units held by CD-ROMs, so 15
                // disks use units 0-6 and 8-15 when no CD-ROM is present. For example, list index 22
                // then goes to controller 1 with raw unit 7, which becomes unit 8.
                while (unit > 15 || unit == 7 || plan.Cdroms.Any(c => c.TargetControllerLogicalId == scsi[controllerIndex].LogicalId && c.TargetUnitNumber == unit))
                {
                    // Moving past unit 15 switches to the next controller and restarts at unit 0,
                    // which the loop then checks again against unit 7 and CD-ROM units.
                    if (unit > 15) { controllerIndex++; unit = 0; } else unit++;
                }
                // A disk already at its computed controller and unit is left alone and adds no
                // adjustment.
                if (disks[i].TargetControllerLogicalId != scsi[controllerIndex].LogicalId || disks[i].TargetUnitNumber != unit)
                {
                    changed = true;
                    disks[i].TargetControllerLogicalId = scsi[controllerIndex].LogicalId;
                    disks[i].TargetUnitNumber = unit;
                    // The code string fills both code positions, as in AddAdjustment, and the
                    // adjustment carries the disk's new placement.
                    adjustments.Add(new VmRestoreHardwareAdjustment("disk-placement-changed", "disk-placement-changed", disks[i].LogicalId, "source placement", "target SCSI capacity", "target placement", "disk identity is preserved").WithDiskPlacement(disks[i]));
                }
                // Moving to the next unit here lets the while loop above skip unit 7 and CD-ROM
                // units for the next disk.
                unit++;
            }
            return true;
        }

        /// <summary>
        /// One fallback backing is chosen for the whole target, and every NIC is either moved onto
        /// it and disconnected or removed. Either path sets changed, so a plan with any NIC is
        /// never FullFidelity.
        /// </summary>
        static void ResolveNetworks(ResolvedVmRestoreHardwarePlan plan, TargetGuestOsCapabilities guest, TargetEsxiCapabilities target, IList<VmRestoreHardwarePlanDiagnostic> warnings, IList<VmRestoreHardwareAdjustment> adjustments, ref bool changed)
        {
            var fallback = FindFallbackNetwork(target.Networks);
            // The loop runs over a copy because NICs can be removed from plan.Networks inside it.
            foreach (var network in plan.Networks.ToList())
            {
                if (!VmRestoreNetworkAdapterTypeMap.Supports(guest.SupportedEthernetCards, network.AdapterType))
                {
                    // E1000e is preferred when the guest supports it; otherwise the first
                    // supported adapter from the map is used. If neither exists, the adapter type
                    // stays as it was and no adjustment is recorded.
                    VmRestoreNetworkAdapterFamily replacement = VmRestoreNetworkAdapterFamily.E1000e;
                    bool found = VmRestoreNetworkAdapterTypeMap.Supports(guest.SupportedEthernetCards, replacement) || VmRestoreNetworkAdapterTypeMap.TryFirstSupported(guest.SupportedEthernetCards, out replacement);
                    if (found)
                    {
                        AddAdjustment(adjustments, "network-adapter-replaced", network.LogicalId, VmRestoreNetworkAdapterTypeMap.ToCanonicalName(network.AdapterType), string.Join(",", guest.SupportedEthernetCards), VmRestoreNetworkAdapterTypeMap.ToCanonicalName(replacement), "guest network driver may change");
                        network.AdapterType = replacement; changed = true;
                    }
                }
                // A NIC without any usable target backing is dropped rather than failing the
                // restore.
                if (fallback == null)
                {
                    plan.Networks.Remove(network); changed = true;
                    warnings.Add(new VmRestoreHardwarePlanDiagnostic("network-removed", "NIC was removed because the target has no accessible network backing: " + network.LogicalId));
                    AddAdjustment(adjustments, "network-removed", network.LogicalId, network.SourceNetworkName, "accessible target network", "removed", "network connectivity must be configured manually");
                }
                else
                {
                    // Null fields on the fallback become empty strings, so the target backing
                    // fields of the NIC are never null here.
                    network.BackingKind = fallback.BackingKind ?? string.Empty;
                    network.TargetNetworkStableId = fallback.StableId ?? string.Empty;
                    network.TargetNetworkName = fallback.Name ?? string.Empty;
                    network.TargetSwitchUuid = fallback.SwitchUuid ?? string.Empty;
                    network.TargetPortgroupKey = fallback.PortgroupKey ?? string.Empty;
                    // The NIC is left disconnected and not connected at power-on, even when the
                    // source NIC was connected.
                    network.Connected = false; network.StartConnected = false; changed = true;
                    warnings.Add(new VmRestoreHardwarePlanDiagnostic("network-disconnected", "NIC was assigned an accessible target backing and left disconnected: " + network.LogicalId));
                    AddAdjustment(adjustments, "network-backing-fallback", network.LogicalId, network.SourceNetworkName, fallback.StableId, fallback.Name, "network remains disconnected until configured manually");
                }
            }
        }
        static void ResolveCdroms(ResolvedVmRestoreHardwarePlan plan, TargetGuestOsCapabilities guest, IList<VmRestoreHardwareAdjustment> adjustments, ref bool changed)
        {
            // This lookup includes controllers added during disk placement. Controller logical ids
            // must be unique here, since ToDictionary throws on a duplicate key.
            var controllers = plan.Controllers.ToDictionary(x => x.LogicalId, StringComparer.Ordinal);
            var removedControllerIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var cdrom in plan.Cdroms.ToList())
            {
                VmRestoreControllerPlan controller;
                // A CD-ROM is removed when its controller id is unknown or the guest does not
                // support that controller's family.
                bool supported = controllers.TryGetValue(cdrom.TargetControllerLogicalId, out controller) && VmRestoreControllerTypeMap.Supports(guest.SupportedDiskControllers, controller.TargetFamily);
                if (!supported)
                {
                    plan.Cdroms.Remove(cdrom);
                    removedControllerIds.Add(cdrom.TargetControllerLogicalId);
                    changed = true;
                    // When the lookup failed, controller is null, and the adjustment records
                    // "missing-controller" as the original.
                    AddAdjustment(adjustments, "cdrom-removed", cdrom.LogicalId, controller == null ? "missing-controller" : VmRestoreControllerTypeMap.ToCanonicalCapabilityName(controller.TargetFamily), "target guest controller capabilities", "removed", "CD-ROM controller is unavailable on the target");
                }
            }
            // Every CD-ROM boot entry is removed, even for CD-ROMs that were kept above.
            foreach (var boot in plan.Boot.Order.Where(x => x.Kind == VmRestoreBootDeviceKind.Cdrom).ToList())
            {
                plan.Boot.Order.Remove(boot);
                changed = true;
                AddAdjustment(adjustments, "cdrom-boot-order-removed", boot.DeviceLogicalId, "source boot order", "boot-safe hardware", "removed", "an empty disconnected CD-ROM is not a boot requirement");
            }
            // Usage is computed after the removals, so it reflects only the disks and CD-ROMs that
            // remain.
            var usedControllerIds = new HashSet<string>(plan.Disks.Select(x => x.TargetControllerLogicalId).Concat(plan.Cdroms.Select(x => x.TargetControllerLogicalId)), StringComparer.Ordinal);
            // Only controllers that lost a CD-ROM and hold nothing else are removed; controllers
            // that were empty from the start stay.
            foreach (var controller in plan.Controllers.Where(x => removedControllerIds.Contains(x.LogicalId) && !usedControllerIds.Contains(x.LogicalId)).ToList())
            {
                plan.Controllers.Remove(controller);
                changed = true;
                AddAdjustment(adjustments, "unused-controller-removed", controller.LogicalId, VmRestoreControllerTypeMap.ToCanonicalCapabilityName(controller.TargetFamily), "boot-safe hardware", "removed", "controller was used only by removed CD-ROM devices");
            }
        }
        static TargetNetworkCapability FindFallbackNetwork(IEnumerable<TargetNetworkCapability> targets)
        {
            if (targets == null) return null;
            // Standard backings come before distributed ones, and ties go to the ordinal-lowest
            // StableId. For example, distributed "a" and standard "z" give "z".
            return targets.Where(IsValidNetworkBacking)
                .OrderBy(x => string.Equals(x.BackingKind, "standard", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(x => x.StableId ?? string.Empty, StringComparer.Ordinal)
                .FirstOrDefault();
        }
        static bool IsValidNetworkBacking(TargetNetworkCapability target)
        {
            // A backing is usable only if it is accessible and has a non-blank StableId.
            // Distributed backings also need a switch UUID and a portgroup key, standard ones need
            // a name, and any other kind is rejected.
            if (target == null || !target.Accessible || string.IsNullOrWhiteSpace(target.StableId)) return false;
            if (string.Equals(target.BackingKind, "distributed", StringComparison.OrdinalIgnoreCase)) return !string.IsNullOrWhiteSpace(target.SwitchUuid) && !string.IsNullOrWhiteSpace(target.PortgroupKey);
            return string.Equals(target.BackingKind, "standard", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(target.Name);
        }
        static bool TryTrustedController(string recommended, IEnumerable<string> supported, out VmRestoreControllerFamily family)
        {
            // The out value must be assigned on every path, and TryParse overwrites it. A false
            // result means there is no usable replacement, whatever value family holds.
            family = VmRestoreControllerFamily.ScsiLsiLogic;
            if (!VmRestoreControllerTypeMap.TryParse(recommended, out family)) return false;
            return IsScsi(family) && VmRestoreControllerTypeMap.Supports(supported, family);
        }
        static bool IsScsi(VmRestoreControllerFamily family)
        {
            // These four families count as SCSI, and only they are placed, renumbered and filled
            // by the disk placement logic.
            return family == VmRestoreControllerFamily.ScsiLsiLogic || family == VmRestoreControllerFamily.ScsiLsiLogicSas || family == VmRestoreControllerFamily.ScsiParaVirtual || family == VmRestoreControllerFamily.ScsiBusLogic;
        }
        static bool IsDiskFormatSupported(string format, TargetEsxiCapabilities target)
        {
            if (target == null) return false;
            // When validation is deferred to provisioning, the target-wide format list is checked;
            // otherwise at least one accessible datastore must list the format.
            if (target.EnvironmentValidationMode == TargetEnvironmentValidationMode.DeferredToProvisioning) return Contains(target.SupportedProvisioningFormats, format);
            return target.Datastores != null && target.Datastores.Any(datastore => datastore.Accessible && Contains(datastore.ProvisioningFormats, format));
        }
        static bool Contains(IEnumerable<string> values, string value)
        {
            // A null list never matches. Matching ignores case and underscores or hyphens, so
            // "thick_eager-zeroed" matches "ThickEagerZeroed".
            return values != null && values.Any(x => string.Equals(Normalize(x), Normalize(value), StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// A null value normalizes to the empty string; only outer whitespace is trimmed.
        /// </summary>
        static string Normalize(string value) { return (value ?? string.Empty).Replace("_", string.Empty).Replace("-", string.Empty).Trim(); }

        static ResolvedVmRestoreHardwarePlan Clone(VmRestoreHardwarePlan source, string version)
        {
            // Every list and device is copied into new objects, so the resolve steps change only
            // the copy and the desired plan stays as the source for the NVRAM analysis.
            var clone = new ResolvedVmRestoreHardwarePlan
            {
                GuestId = source.GuestId,
                SourceHardwareVersion = source.SourceHardwareVersion,
                HardwareVersion = version,
                Firmware = source.Firmware,
                SecureBootEnabled = source.Boot != null && source.Boot.SecureBoot,
                CpuCount = source.CpuCount,
                CoresPerSocket = source.CoresPerSocket,
                MemoryMegabytes = source.MemoryMegabytes,
                RequiredUnsupportedFeatures = new List<string>(source.RequiredUnsupportedFeatures ?? new List<string>())
            };
            clone.Controllers = source.Controllers.Select(x => new VmRestoreControllerPlan { SourceDeviceKey = x.SourceDeviceKey, LogicalId = x.LogicalId, SourceFamily = x.SourceFamily, SourceBusNumber = x.SourceBusNumber, TargetFamily = x.TargetFamily, TargetBusNumber = x.TargetBusNumber }).ToList();
            clone.Disks = source.Disks.Select(x => new VmRestoreDiskPlan { SourceDeviceKey = x.SourceDeviceKey, LogicalId = x.LogicalId, SourceControllerLogicalId = x.SourceControllerLogicalId, SourceUnitNumber = x.SourceUnitNumber, TargetControllerLogicalId = x.TargetControllerLogicalId, TargetUnitNumber = x.TargetUnitNumber, SourceUuid = x.SourceUuid, SourceBackingObjectId = x.SourceBackingObjectId, SourcePath = x.SourcePath, SizeKilobytes = x.SizeKilobytes, DiskMode = x.DiskMode, ProvisioningFormat = x.ProvisioningFormat }).ToList();
            clone.Networks = source.Networks.Select(x => new VmRestoreNetworkPlan { SourceDeviceKey = x.SourceDeviceKey, LogicalId = x.LogicalId, SourceMacAddress = x.SourceMacAddress, AdapterType = x.AdapterType, BackingKind = x.BackingKind, SourceNetworkName = x.SourceNetworkName, SourceSwitchUuid = x.SourceSwitchUuid, SourcePortgroupKey = x.SourcePortgroupKey, TargetNetworkStableId = x.TargetNetworkStableId, TargetNetworkName = x.TargetNetworkName, TargetSwitchUuid = x.TargetSwitchUuid, TargetPortgroupKey = x.TargetPortgroupKey, Connected = x.Connected, StartConnected = x.StartConnected }).ToList();
            clone.Cdroms = source.Cdroms.Select(x => new VmRestoreCdromPlan { SourceDeviceKey = x.SourceDeviceKey, LogicalId = x.LogicalId, SourceControllerLogicalId = x.SourceControllerLogicalId, SourceUnitNumber = x.SourceUnitNumber, TargetControllerLogicalId = x.TargetControllerLogicalId, TargetUnitNumber = x.TargetUnitNumber, BackingPath = x.BackingPath, Connected = x.Connected, StartConnected = x.StartConnected }).ToList();
            // A null optional-device list becomes an empty list, and device entries are copied
            // field by field.
            clone.OptionalDevices = (source.OptionalDevices ?? new List<VmRestoreOptionalDevicePlan>()).Select(x => new VmRestoreOptionalDevicePlan { SourceDeviceKey = x.SourceDeviceKey, LogicalId = x.LogicalId, Kind = x.Kind, SourceControllerLogicalId = x.SourceControllerLogicalId, Source = x.Source }).ToList();
            clone.Boot = CloneBoot(source.Boot);
            return clone;
        }
        static VmRestoreBootOptionsPlan CloneBoot(VmRestoreBootOptionsPlan source)
        {
            // A missing boot section becomes default boot options, so ResolveCdroms can read Order
            // without a null check.
            if (source == null) return new VmRestoreBootOptionsPlan();
            return new VmRestoreBootOptionsPlan
            {
                BootDelay = source.BootDelay, BootRetryEnabled = source.BootRetryEnabled, BootRetryDelay = source.BootRetryDelay,
                EnterBiosSetup = source.EnterBiosSetup, NetworkBootProtocol = source.NetworkBootProtocol ?? string.Empty, SecureBoot = source.SecureBoot,
                Order = (source.Order ?? new List<VmRestoreBootDevicePlan>()).Select(x => new VmRestoreBootDevicePlan { Kind = x.Kind, DeviceLogicalId = x.DeviceLogicalId }).ToList()
            };
        }
        static void AddAdjustment(IList<VmRestoreHardwareAdjustment> adjustments, string code, string logicalId, string original, string targetLimit, string resolved, string risk)
        {
            // The code string fills both the first and second arguments of the adjustment.
            adjustments.Add(new VmRestoreHardwareAdjustment(code, code, logicalId, original, targetLimit, resolved, risk));
        }
        static ResolvedVmRestoreHardwarePlanResult Failed(string code, string message, IList<VmRestoreHardwarePlanDiagnostic> errors, IList<VmRestoreHardwareAdjustment> adjustments, IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            // The error is appended to the shared list, so any earlier errors stay in the result.
            errors.Add(new VmRestoreHardwarePlanDiagnostic(code, message));
            return new ResolvedVmRestoreHardwarePlanResult(null, VmRestoreResolutionMode.BootSafe, adjustments, warnings, errors, VmRestoreNvramAction.Fail);
        }
    }
}
