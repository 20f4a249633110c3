/*
 * Turns an accepted hardware plan plus observed target disk bindings into the ordered list of disk
 * copy items for restoring data onto an existing VM. Build walks the planned disks and keeps those
 * the caller selected. It pairs each one with its unique target disk binding and target
 * controller, resolves where its backup data sits under the mounted restore root, and records one
 * item per disk. A missing, ambiguous or reused binding stops the whole build with a coded failure
 * instead of returning a partial plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vim25Api;

namespace VMM65
{
	/// <summary>
	/// Builds the existing-VM data-plane plan only from planned disk placement and
	/// controller bindings verified independently of backup hardware order.
	/// </summary>
	internal sealed class ExistVmDiskTransferBinder
	{
		internal VmRestoreDiskDataPlanResult Build(ExistVmDiskTransferRequest request)
		{
			if (request == null || request.Desired == null || request.Bindings == null || string.IsNullOrWhiteSpace(request.MountedRestoreRoot))
				return Failed("disk-transfer-input-missing", "disk transfer inputs are required");
			var desiredDisks = request.Desired.Disks ?? new List<VmRestoreDiskPlan>();
			// Selection is by source UUID, compared case-insensitively; blank UUIDs are dropped,
			// so an empty or all-blank selection means every planned disk is restored.
			var selectedSourceUuids = new HashSet<string>((request.SelectedDisks ?? new List<RESTORE_DISK>())
				.Select(x => x.strUUid).Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);
			var selectAll = selectedSourceUuids.Count == 0;
			var expectedSourceUuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var matchedDeviceKeys = new HashSet<int>();
			var matchedDescriptors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var items = new List<VmRestoreDiskDataPlanItem>();
			var uuids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			int index = 0;
			foreach (VmRestoreDiskPlan desired in desiredDisks)
			{
				// When filtering, a planned disk with a null or unselected source UUID is skipped
				// and takes no index.
				if (desired == null || (!selectAll && !selectedSourceUuids.Contains(desired.SourceUuid)))
					continue;
				if (!string.IsNullOrWhiteSpace(desired.SourceUuid))
					expectedSourceUuids.Add(desired.SourceUuid);
				ExistVmDeviceBinding binding;
				try { binding = request.Bindings.Find(desired.LogicalId); }
				catch (InvalidOperationException) { return Failed("target-disk-binding-ambiguous", "target disk binding is not unique: " + desired.LogicalId); }
				if (binding == null || binding.DeviceKind != ExistVmDeviceKind.Disk || string.IsNullOrWhiteSpace(binding.DescriptorPath))
					return Failed("target-disk-binding-missing", "target disk binding is missing: " + desired.LogicalId);
				// Each target disk may back only one logical disk, so a repeated device key or
				// descriptor path fails the build.
				if (!matchedDeviceKeys.Add(binding.DeviceKey) || !matchedDescriptors.Add(binding.DescriptorPath))
					return Failed("target-disk-binding-duplicate", "target disk is reused by more than one logical disk");
				var targetController = (request.Desired.Controllers ?? new List<VmRestoreControllerPlan>())
					.SingleOrDefault(x => string.Equals(x.LogicalId, desired.TargetControllerLogicalId, StringComparison.Ordinal));
				if (targetController == null)
					return Failed("target-disk-controller-missing", "disk controller is missing: " + desired.TargetControllerLogicalId);
				var source = new VmRestoreDiskDataSourceResolver(null).Resolve(request.MountedRestoreRoot, request.SourceCatalog,
					new VmRestoreDiskSourceIdentity { LogicalId = desired.LogicalId, SourceDeviceKey = desired.SourceDeviceKey, SourceUuid = desired.SourceUuid ?? string.Empty });
				if (!source.Success) return Failed(source.ErrorCode, source.ErrorMessage);
				// Index counts only the included disks, starting at 0. TotalSectors counts
				// 512-byte sectors, two per kilobyte, so 1048576 KB gives 2097152.
				items.Add(new VmRestoreDiskDataPlanItem { Index = index++, LogicalId = desired.LogicalId, SourceUuid = desired.SourceUuid ?? string.Empty,
					Filename = source.SourceDataPath, DestinationName = binding.DescriptorPath, Uuid = binding.Uuid ?? string.Empty,
					TotalSectors = desired.SizeKilobytes * 2L, AdapterType = AdapterType(targetController.TargetFamily) });
				uuids[binding.DescriptorPath] = binding.Uuid ?? string.Empty;
			}
			// Catches selected UUIDs that matched no planned disk: selecting {A, B} when the plan
			// holds only A leaves expected as {A}, and the build fails.
			if (!selectAll && !selectedSourceUuids.SetEquals(expectedSourceUuids))
				return Failed("selected-disk-not-in-plan", "one or more selected restore disks are not in the hardware plan");
			if (items.Count == 0)
				return Failed("restore-disks-missing", "no disks are available for data restore");
			return VmRestoreDiskDataPlanResult.Succeeded(new VmRestoreDiskDataPlan(items.AsReadOnly(), uuids));
		}

		/// <summary>
		/// Maps the controller family to a numeric adapter code: paravirtual SCSI gives 2, SATA and
		/// IDE give 1, and every other family gives 3.
		/// </summary>
		private static int AdapterType(VmRestoreControllerFamily family)
		{
			switch (family)
			{
			case VmRestoreControllerFamily.ScsiParaVirtual: return 2;
			case VmRestoreControllerFamily.Sata:
			case VmRestoreControllerFamily.Ide: return 1;
			default: return 3;
			}
		}

		private static VmRestoreDiskDataPlanResult Failed(string code, string message)
		{
			return VmRestoreDiskDataPlanResult.Failed(code, message);
		}
	}
}
