using System.Collections.Generic;
using System.Linq;
using Vim25Api;

namespace VMM65
{
	/// <summary>
	/// Restore-owned data-plane input assembled from an accepted hardware plan and
	/// observed target disk bindings.
	/// </summary>
	internal sealed class ExistVmDiskTransferRequest
	{
		internal VmRestoreHardwarePlan Desired { get; set; }
		internal ExistVmDeviceBindingSet Bindings { get; set; }
		/// <summary>
		/// Matched against RESTORE_DISK.strUUid ignoring case; a null or empty list restores every
		/// disk in the hardware plan.
		/// </summary>
		internal IList<RESTORE_DISK> SelectedDisks { get; set; }
		internal string MountedRestoreRoot { get; set; }
		internal VmRestoreDiskSourceCatalog SourceCatalog { get; set; }
	}
}
