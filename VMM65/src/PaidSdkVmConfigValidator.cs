/*
 * Checks a compiled VM configuration spec against the resolved restore hardware plan and the
 * target host's capabilities, collecting problems as coded diagnostics rather than stopping at the
 * first one. Validate first runs structural checks on the device change list itself: negative
 * unique keys, controller references, slot collisions and boot order references. It then passes
 * the filtered device array to helpers for capability limits, plan topology, disk create
 * operations, disk paths and network backings. No state lives on the instance; each helper appends
 * to one shared error list, which becomes the result.
 */
namespace VMM65
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;

	internal sealed class PaidSdkVmConfigValidator
	{
		/// <summary>
		/// Returns a result built from the error list, so an empty list means no check fired. A
		/// null spec, plan or target yields a single input-missing diagnostic and skips every other
		/// check.
		/// </summary>
		internal PaidSdkVmConfigValidationResult Validate(Vim25Api.VirtualMachineConfigSpec spec,
			ResolvedVmRestoreHardwarePlan plan,
			TargetEsxiCapabilities target)
		{
			var errors = new List<VmRestoreHardwarePlanDiagnostic>();

			if (spec == null || plan == null || target == null)
			{
				errors.Add(new VmRestoreHardwarePlanDiagnostic("validation-input-missing",
					"Compiled config, plan, or target capabilities are missing."));
				return new PaidSdkVmConfigValidationResult(errors);
			}

			// Null entries and entries without a device are dropped here, so later checks never
			// see them; a null deviceChange array is treated as empty.
			var deviceChanges = (spec.deviceChange ?? new Vim25Api.VirtualDeviceConfigSpec[0])
				.Where(x => x != null && x.device != null).ToArray();
			var devices = deviceChanges.Select(x => x.device).ToArray();

			// Keys of devices being added must be negative placeholders; zero counts as
			// non-negative, so a device with key 0 is reported.
			foreach (var device in devices.Where(x => x.key >= 0))
				errors.Add(new VmRestoreHardwarePlanDiagnostic("device-key-not-negative",
					"New device key must be negative: " + device.key));

			// Each key value that appears more than once produces one diagnostic, however often it
			// repeats; e.g. three devices with key -100 give a single duplicate entry.
			foreach (
				var duplicate in
					devices.GroupBy(x => x.key).Where(x => x.Count() > 1))
				errors.Add(new VmRestoreHardwarePlanDiagnostic(
					"device-key-duplicate", "New device key is duplicated: " + duplicate.Key));

			// Only controllers in this spec count, so a child that points at a controller not in
			// this change list is reported as missing.
			var controllerKeys = new HashSet<int>(
				devices.OfType<Vim25Api.VirtualController>().Select(x => x.key));
			// Slot strings combine controller key and unit number, e.g. "-100:0"; Add returns
			// false on a second use of the same pair.
			var slots = new HashSet<string>(StringComparer.Ordinal);
			// Controllers themselves are skipped, as are children that leave controllerKey unset;
			// those get no reference or slot checks.
			foreach (var child in devices.Where(x => !(x is Vim25Api.VirtualController) && x.controllerKeySpecified))
			{
				if (!controllerKeys.Contains(child.controllerKey))
					errors.Add(new VmRestoreHardwarePlanDiagnostic("controller-key-missing",
						"Child device references a missing controller key: " + child.controllerKey));
				if (child.unitNumberSpecified && !slots.Add(child.controllerKey + ":" + child.unitNumber))
					errors.Add(new VmRestoreHardwarePlanDiagnostic("controller-unit-duplicate",
						"Multiple devices use one controller slot."));
				// Unit 7 is rejected only for disks on a controller in this spec that is a SCSI
				// controller; other device kinds are not checked against it.
				if (child is Vim25Api.VirtualDisk && child.unitNumberSpecified && child.unitNumber == 7 &&
					devices.OfType<Vim25Api.VirtualSCSIController>().Any(
						x => x.key == child.controllerKey))
					errors.Add(new VmRestoreHardwarePlanDiagnostic("scsi-unit-seven-reserved",
						"SCSI unit 7 is reserved for the controller."));
			}

			// Boot entries that are neither disk nor ethernet map to int.MinValue and are skipped,
			// so only disk and network entries are checked against keys present in the spec.
			var deviceKeys = new HashSet<int>(devices.Select(x => x.key));
			foreach (var boot in spec.bootOptions == null || spec.bootOptions.bootOrder == null
				? new Vim25Api.VirtualMachineBootOptionsBootableDevice[0] : spec.bootOptions.bootOrder)
			{
				var disk = boot as Vim25Api.VirtualMachineBootOptionsBootableDiskDevice;
				var network = boot as Vim25Api.VirtualMachineBootOptionsBootableEthernetDevice;
				var key = disk != null ? disk.deviceKey : network != null ? network.deviceKey : int.MinValue;
				if (key != int.MinValue && !deviceKeys.Contains(key))
					errors.Add(new VmRestoreHardwarePlanDiagnostic("boot-device-key-missing",
						"Boot order references a missing device key: " + key));
			}

			// These checks run after the structural ones and append to the same list, so one spec
			// can report problems from several areas at once.
			ValidateCapabilities(spec, plan, target, errors);
			ValidateTargetTopology(plan, devices, errors);
			ValidateDiskCreateOperations(deviceChanges, errors);
			ValidateDiskPathsAndCount(spec, plan, devices.OfType<Vim25Api.VirtualDisk>().ToArray(), errors);
			ValidateNetworks(devices.OfType<Vim25Api.VirtualEthernetCard>(), target.Networks, errors);
			// Any CD-ROM with ISO backing is reported; other backings pass.
			foreach (var cdrom in devices.OfType<Vim25Api.VirtualCdrom>())
				if (cdrom.backing is Vim25Api.VirtualCdromIsoBackingInfo)
					errors.Add(new VmRestoreHardwarePlanDiagnostic("cdrom-iso-forbidden",
						"Restore CD-ROM must not reference an ISO file."));
			return new PaidSdkVmConfigValidationResult(errors);
		}

		/// <summary>
		/// Matches compiled devices to the plan's controllers, disks and CD-ROMs by controller
		/// family, bus number and unit number rather than by device key.
		/// </summary>
		private static void ValidateTargetTopology(ResolvedVmRestoreHardwarePlan plan,
			IEnumerable<Vim25Api.VirtualDevice> devices, IList<VmRestoreHardwarePlanDiagnostic> errors)
		{
			var exactDevices = devices.ToArray();
			var controllers = exactDevices.OfType<Vim25Api.VirtualController>().ToArray();
			// Repeated controller keys keep the first controller. The duplicate-key check in Validate
			// reports that case.
			var controllerByKey = controllers.GroupBy(x => x.key).ToDictionary(x => x.Key, x => x.First());
			// Each planned controller needs at least one compiled controller of the same family on
			// the same bus; one compiled controller can satisfy several planned ones with
			// identical family and bus.
			foreach (var expected in plan.Controllers)
				if (!controllers.Any(actual => StorageControllerMatches(actual,
					expected.TargetFamily, expected.TargetBusNumber)))
					errors.Add(new VmRestoreHardwarePlanDiagnostic("target-controller-layout-mismatch",
						"Compiled controller does not match target topology: " + expected.LogicalId));

			// The compiler names disks in ordinal logical ID order and gives a repeated name a
			// numeric suffix, e.g. "disk1_1.vmdk"; the expected names are built the same way.
			var usedDiskNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var expectedFileNames = new Dictionary<VmRestoreDiskPlan, string>();
			foreach (var planned in plan.Disks.OrderBy(x => x.LogicalId, StringComparer.Ordinal))
			{
				// Forward slashes are converted so Path.GetFileName strips the directory part; a
				// null source path yields an empty name.
				var name = Path.GetFileName((planned.SourcePath ?? string.Empty).Replace('/', Path.DirectorySeparatorChar));
				string baseName = Path.GetFileNameWithoutExtension(name), extension = Path.GetExtension(name);
				// The first use of a name keeps it, and repeats try _1, _2 in turn, compared
				// case-insensitively; e.g. sources "a/disk1.vmdk" and "b/DISK1.vmdk" give
				// "disk1.vmdk" and "DISK1_1.vmdk".
				for (int suffix = 1; !usedDiskNames.Add(name); suffix++) name = baseName + "_" + suffix + extension;
				expectedFileNames[planned] = name;
			}
			// Disks are checked in plan order, but their names come from the sorted pass, so the
			// suffix a disk gets depends on logical ID order, not list order.
			foreach (var expected in plan.Disks)
			{
				var fileName = expectedFileNames[expected];
				var matchingDisks = exactDevices.OfType<Vim25Api.VirtualDisk>()
					.Where(disk => string.Equals(DiskFileName(disk), fileName, StringComparison.OrdinalIgnoreCase))
					.ToArray();
				// Zero compiled disks with the expected file name and several such disks both
				// count as no match.
				var disk = matchingDisks.Length == 1 ? matchingDisks[0] : null;
				// SingleOrDefault throws if two planned controllers share the logical ID.
				var expectedController = plan.Controllers.SingleOrDefault(
					controller => string.Equals(controller.LogicalId, expected.TargetControllerLogicalId, StringComparison.Ordinal));
				Vim25Api.VirtualController actualController;
				// Any failure yields the same slot-mismatch diagnostic: no unique disk, unknown
				// planned controller, the disk's controller key absent from the spec, a family or
				// bus mismatch, or a unit that is unset or different.
				if (disk == null || expectedController == null ||
					!controllerByKey.TryGetValue(disk.controllerKey, out actualController) ||
					!StorageControllerMatches(actualController, expectedController.TargetFamily,
						expectedController.TargetBusNumber) || !disk.unitNumberSpecified ||
					disk.unitNumber != expected.TargetUnitNumber)
					errors.Add(new VmRestoreHardwarePlanDiagnostic("target-disk-slot-mismatch",
						"Compiled disk does not match target topology: " + expected.LogicalId));
			}

			// Tracks CD-ROMs already claimed, so two planned CD-ROMs in identical slots cannot
			// both match the same compiled device.
			var matchedCdromKeys = new HashSet<int>();
			foreach (var expected in plan.Cdroms)
			{
				var expectedController = plan.Controllers.SingleOrDefault(
					controller => string.Equals(controller.LogicalId, expected.TargetControllerLogicalId, StringComparison.Ordinal));
				var cdrom = expectedController == null ? null : exactDevices.OfType<Vim25Api.VirtualCdrom>()
					.FirstOrDefault(device =>
						!matchedCdromKeys.Contains(device.key) &&
						device.controllerKeySpecified &&
						controllerByKey.TryGetValue(device.controllerKey, out var controller) &&
						StorageControllerMatches(controller, expectedController.TargetFamily,
							expectedController.TargetBusNumber) &&
						device.unitNumberSpecified && device.unitNumber == expected.TargetUnitNumber);
				if (cdrom == null)
					errors.Add(new VmRestoreHardwarePlanDiagnostic("target-cdrom-slot-mismatch",
						"Compiled CD-ROM does not match target topology: " + expected.LogicalId));
				else
					matchedCdromKeys.Add(cdrom.key);
			}
		}

		/// <summary>
		/// A controller matches only when its bus number is equal and its SDK type maps to the
		/// requested family; a null controller or an unmapped type never matches.
		/// </summary>
		private static bool StorageControllerMatches(Vim25Api.VirtualController controller,
			VmRestoreControllerFamily family, int busNumber)
		{
			return controller != null && controller.busNumber == busNumber &&
				VmRestoreControllerTypeMap.TryFromSdkDevice(controller, out var actualFamily) &&
				actualFamily == family;
		}

		/// <summary>
		/// Only flat version 2 backings yield a name; any other backing or a null disk gives an
		/// empty string.
		/// </summary>
		private static string DiskFileName(Vim25Api.VirtualDisk disk)
		{
			var backing = disk == null ? null : disk.backing as Vim25Api.VirtualDiskFlatVer2BackingInfo;
			return backing == null ? string.Empty : Path.GetFileName((backing.fileName ?? string.Empty)
				.Replace('/', Path.DirectorySeparatorChar));
		}

		/// <summary>
		/// Each disk change needs operation add and file operation create, with both Specified
		/// flags set; an unset flag fails even when the value would be right.
		/// </summary>
		private static void ValidateDiskCreateOperations(IEnumerable<Vim25Api.VirtualDeviceConfigSpec> deviceChanges,
			IList<VmRestoreHardwarePlanDiagnostic> errors)
		{
			foreach (var change in deviceChanges.Where(x => x.device is Vim25Api.VirtualDisk))
				if (!change.operationSpecified || change.operation !=
					Vim25Api.VirtualDeviceConfigSpecOperation.add ||
					!change.fileOperationSpecified || change.fileOperation !=
					Vim25Api.VirtualDeviceConfigSpecFileOperation.create)
					errors.Add(new VmRestoreHardwarePlanDiagnostic("disk-create-operation-missing",
						"Every restore disk must be added with fileOperation=create."));
		}

		/// <summary>
		/// The hardware version and guest lookups compare case-insensitively; when no guest
		/// capability exists for the version and guest ID, the CPU, memory, firmware, controller
		/// and adapter checks are all skipped.
		/// </summary>
		private static void ValidateCapabilities(Vim25Api.VirtualMachineConfigSpec spec,
			ResolvedVmRestoreHardwarePlan plan, TargetEsxiCapabilities target,
			IList<VmRestoreHardwarePlanDiagnostic> errors)
		{
			if (!target.HardwareVersions.Any(x => string.Equals(x, spec.version,
				StringComparison.OrdinalIgnoreCase)))
				errors.Add(new VmRestoreHardwarePlanDiagnostic("hardware-version-invalid",
					"Compiled hardware version is not supported by the target."));
			TargetGuestOsCapabilities guest;
			if (!target.TryGetGuestCapability(spec.version, spec.guestId, out guest))
			{
				errors.Add(new VmRestoreHardwarePlanDiagnostic("guest-version-invalid",
					"Compiled guest is not supported by the target hardware version."));
				return;
			}
			// A maximum of 0 or less means no upper bound, while a CPU count below 1 always fails;
			// e.g. 8 CPUs with maximum 0 passes.
			if (spec.numCPUs < 1 || (guest.MaximumCpuCount > 0 && spec.numCPUs > guest.MaximumCpuCount))
				errors.Add(new VmRestoreHardwarePlanDiagnostic("cpu-invalid",
					"Compiled CPU count is outside target limits."));
			// The minimum always applies, while a maximum of 0 or less disables the upper memory
			// limit.
			if (spec.memoryMB < guest.MinimumMemoryMegabytes ||
				(guest.MaximumMemoryMegabytes > 0 && spec.memoryMB > guest.MaximumMemoryMegabytes))
				errors.Add(new VmRestoreHardwarePlanDiagnostic("memory-invalid",
					"Compiled memory is outside target limits."));
			// Firmware comes from the plan, not the spec; any value other than Efi is checked as
			// "bios".
			var firmware = plan.Firmware == VmRestoreFirmware.Efi ? "efi" : "bios";
			if (!guest.SupportedFirmware.Any(x => string.Equals(x, firmware, StringComparison.OrdinalIgnoreCase)))
				errors.Add(new VmRestoreHardwarePlanDiagnostic("firmware-invalid",
					"Compiled firmware is unsupported."));
			// Rebuilds the same filtered device list that Validate uses, since only the spec is
			// passed in.
			var devices = (spec.deviceChange ?? new Vim25Api.VirtualDeviceConfigSpec[0])
				.Where(x => x != null && x.device != null)
				.Select(x => x.device).ToArray();
			ValidateRequiredControllers(devices, guest, errors);
			foreach (var card in devices.OfType<Vim25Api.VirtualEthernetCard>())
			{
				VmRestoreNetworkAdapterFamily family;
				if (!VmRestoreNetworkAdapterTypeMap.TryFromSdkDevice(card, out family) ||
					!VmRestoreNetworkAdapterTypeMap.Supports(guest.SupportedEthernetCards, family))
					errors.Add(new VmRestoreHardwarePlanDiagnostic("network-adapter-invalid",
						"Compiled network adapter is unsupported: " + card.GetType().Name));
			}
		}

		private static void ValidateDiskPathsAndCount(Vim25Api.VirtualMachineConfigSpec spec,
			ResolvedVmRestoreHardwarePlan plan, Vim25Api.VirtualDisk[] disks,
			IList<VmRestoreHardwarePlanDiagnostic> errors)
		{
			// Only counts are compared here, so one disk repeated with another missing still
			// passes this check and is left to the topology check.
			if (disks.Length != plan.Disks.Count)
				errors.Add(new VmRestoreHardwarePlanDiagnostic("resolved-disk-count-mismatch",
					"Every resolved disk must appear exactly once."));
			// The directory is the VM path up to and including its last slash, e.g. "[ds1]
			// vm/vm.vmx" gives "[ds1] vm/"; a path with no slash leaves it empty and every disk
			// fails.
			var vmPath = spec.files == null ? string.Empty : spec.files.vmPathName ?? string.Empty;
			var separator = vmPath.LastIndexOf('/');
			var directory = separator < 0 ? string.Empty : vmPath.Substring(0, separator + 1);
			foreach (var disk in disks)
			{
				var backing = disk.backing as Vim25Api.VirtualDiskFlatVer2BackingInfo;
				// The prefix match is case-insensitive, and any ".." in the file name fails.
				if (backing == null || string.IsNullOrEmpty(directory) ||
					!backing.fileName.StartsWith(directory, StringComparison.OrdinalIgnoreCase) ||
					backing.fileName.Contains(".."))
					errors.Add(new VmRestoreHardwarePlanDiagnostic("disk-path-outside-vm-directory",
						"Disk backing must remain inside the planned VM directory."));
			}
		}

		private static void ValidateNetworks(IEnumerable<Vim25Api.VirtualEthernetCard> cards,
			IEnumerable<TargetNetworkCapability> targets, IList<VmRestoreHardwarePlanDiagnostic> errors)
		{
			// A null target list is treated as empty, so every backed NIC is then reported.
			var networks = targets == null ? new List<TargetNetworkCapability>() : targets.ToList();
			foreach (var card in cards)
			{
				// A NIC without backing passes only when connectable is present and both connected
				// and startConnected are false.
				if (card.backing == null)
				{
					if (card.connectable == null || card.connectable.connected || card.connectable.startConnected)
						errors.Add(new VmRestoreHardwarePlanDiagnostic("unmapped-network-connected",
							"A NIC without backing must remain disconnected."));
					continue;
				}
				var standard = card.backing as Vim25Api.VirtualEthernetCardNetworkBackingInfo;
				var distributed = card.backing as Vim25Api.VirtualEthernetCardDistributedVirtualPortBackingInfo;
				// Standard backings match accessible "standard" networks by name; distributed
				// backings need an accessible "distributed" network with the same switch UUID and
				// portgroup key, all compared case-insensitively. Any other backing type, or a
				// distributed backing with no port, is unmatched.
				var matched = standard != null
					? networks.Any(x => x.Accessible && string.Equals(x.BackingKind, "standard",
						StringComparison.OrdinalIgnoreCase) && string.Equals(x.Name,
						standard.deviceName, StringComparison.OrdinalIgnoreCase))
					: distributed != null && distributed.port != null && networks.Any(x =>
						x.Accessible && string.Equals(x.BackingKind, "distributed",
							StringComparison.OrdinalIgnoreCase) &&
						string.Equals(x.SwitchUuid, distributed.port.switchUuid,
							StringComparison.OrdinalIgnoreCase) &&
						string.Equals(x.PortgroupKey, distributed.port.portgroupKey,
							StringComparison.OrdinalIgnoreCase));
				if (!matched)
					errors.Add(new VmRestoreHardwarePlanDiagnostic("network-backing-unmapped",
						"NIC backing does not match an accessible target network."));
			}
		}

		/// <summary>
		/// Controllers that VmRestoreOptionalDevice marks optional are skipped; every other
		/// controller must map to a family listed in the guest's supported disk controllers.
		/// </summary>
		private static void ValidateRequiredControllers(IEnumerable<Vim25Api.VirtualDevice> devices,
			TargetGuestOsCapabilities guest, IList<VmRestoreHardwarePlanDiagnostic> errors)
		{
			foreach (var controller in devices.OfType<Vim25Api.VirtualController>())
			{
				if (VmRestoreOptionalDevice.IsOptional(controller))
					continue;
				VmRestoreControllerFamily family;
				if (!VmRestoreControllerTypeMap.TryFromSdkDevice(controller, out family) ||
					!VmRestoreControllerTypeMap.Supports(guest.SupportedDiskControllers, family))
					errors.Add(new VmRestoreHardwarePlanDiagnostic("controller-family-invalid",
						"Compiled required storage controller is unsupported: " + controller.GetType().Name));
			}
		}
	}
}
