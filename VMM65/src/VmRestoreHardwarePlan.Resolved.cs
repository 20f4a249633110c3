/*
 * Holds the outcome of resolving a hardware plan for restore: the adjusted plan, each device
 * change made to fit the target, and the warnings and errors raised along the way. An adjustment
 * can carry a disk placement, which the compatibility log writes out.
 */
using System.Collections.Generic;
using VMHelper;

namespace VMM65
{
	/// <summary>
	/// Records one device change; null text arguments become empty strings, while the placement
	/// fields stay null until WithDiskPlacement sets them.
	/// </summary>
	internal sealed class VmRestoreHardwareAdjustment : VmRestoreHardwarePlanDiagnostic
	{
		internal VmRestoreHardwareAdjustment(string code, string message, string logicalId, string original,
			string targetLimit, string resolved, string risk) : base(code, message)
		{
			LogicalId = logicalId ?? string.Empty;
			Original = original ?? string.Empty;
			TargetLimit = targetLimit ?? string.Empty;
			Resolved = resolved ?? string.Empty;
			Risk = risk ?? string.Empty;
		}
		internal string LogicalId { get; private set; }
		internal string Original { get; private set; }
		internal string TargetLimit { get; private set; }
		internal string Resolved { get; private set; }
		internal string Risk { get; private set; }
		internal string SourceControllerLogicalId { get; private set; }
		internal int? SourceUnitNumber { get; private set; }
		internal string TargetControllerLogicalId { get; private set; }
		internal int? TargetUnitNumber { get; private set; }

		/// <summary>
		/// Copies the disk's source and target controller and unit onto this adjustment and returns
		/// the same instance for chaining; a null disk leaves the placement unset.
		/// </summary>
		internal VmRestoreHardwareAdjustment WithDiskPlacement(VmRestoreDiskPlan disk)
		{
			if (disk != null)
			{
				SourceControllerLogicalId = disk.SourceControllerLogicalId ?? string.Empty;
				SourceUnitNumber = disk.SourceUnitNumber;
				TargetControllerLogicalId = disk.TargetControllerLogicalId ?? string.Empty;
				TargetUnitNumber = disk.TargetUnitNumber;
			}
			return this;
		}
	}

	/// <summary>
	/// Hardware plan resolved for restore, carrying the hardware version and
	/// secure boot setting.
	/// </summary>
	internal sealed class ResolvedVmRestoreHardwarePlan : VmRestoreHardwarePlan
	{
		internal string HardwareVersion { get; set; }
		internal bool SecureBootEnabled { get; set; }
	}
	internal sealed class ResolvedVmRestoreHardwarePlanResult
	{
		internal ResolvedVmRestoreHardwarePlanResult(ResolvedVmRestoreHardwarePlan plan,
			VmRestoreResolutionMode mode,
			IList<VmRestoreHardwareAdjustment> adjustments,
			IList<VmRestoreHardwarePlanDiagnostic> warnings,
			IList<VmRestoreHardwarePlanDiagnostic> errors,
			VmRestoreNvramAction nvramAction)
		{
			Plan = plan;
			ResolutionMode = mode;
			// Null lists become empty ones, so Success and Message can read Errors.Count without
			// null checks.
			Adjustments = adjustments ?? new List<VmRestoreHardwareAdjustment>();
			Warnings = warnings ?? new List<VmRestoreHardwarePlanDiagnostic>();
			Errors = errors ?? new List<VmRestoreHardwarePlanDiagnostic>();
			NvramAction = nvramAction;
		}
		/// <summary>
		/// True only when there is a plan, no errors and an NVRAM action other than Fail; warnings
		/// and adjustments do not affect it.
		/// </summary>
		internal bool Success
		{
			get { return Plan != null && Errors.Count == 0 && NvramAction != VmRestoreNvramAction.Fail; }
		}
		internal ResolvedVmRestoreHardwarePlan Plan { get; private set; }
		internal VmRestoreResolutionMode ResolutionMode { get; private set; }
		internal IList<VmRestoreHardwareAdjustment> Adjustments { get; private set; }
		internal IList<VmRestoreHardwarePlanDiagnostic> Warnings { get; private set; }
		internal IList<VmRestoreHardwarePlanDiagnostic> Errors { get; private set; }
		internal VmRestoreNvramAction NvramAction { get; private set; }
		/// <summary>
		/// Reports only the first error, as "code: message", or an empty string when there are no
		/// errors.
		/// </summary>
		internal string Message
		{
			get { return Errors.Count == 0 ? string.Empty : Errors[0].Code + ": " + Errors[0].Message; }
		}
	}
}
