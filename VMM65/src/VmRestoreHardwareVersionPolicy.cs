/*
 * Decides which hardware version a restored VM gets and builds the compatibility log fields.
 * PreserveSource parses the source version and every target version with VmHardwareVersion.Parse.
 * It keeps the source when it is no higher than the target's highest version and otherwise returns
 * a rejected decision. The summary log fields read that decision, and the adjustment fields read a
 * VmRestoreHardwareAdjustment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VMM65
{
	internal sealed class VmRestoreHardwareVersionDecision
	{
		internal bool Success { get; set; }
		internal string SourceVersion { get; set; }
		internal string TargetMaximumVersion { get; set; }
		internal string ResolvedVersion { get; set; }
		internal string Decision { get; set; }
		internal string ErrorCode { get; set; }
		internal string ErrorMessage { get; set; }
	}

	/// <summary>
	/// Preserves the source hardware version when it does not exceed the target
	/// maximum; rejects higher and unrecognized versions.
	/// </summary>
	internal static class VmRestoreHardwareVersionPolicy
	{
		internal static VmRestoreHardwareVersionDecision PreserveSource(string sourceVersion, IEnumerable<string> targetVersions)
		{
			var source = VmHardwareVersion.Parse(sourceVersion);
			// Target entries that fail to parse, or parse to zero or less, are ignored; when none
			// are left the maximum is -1. For example, targets "vmx-17", "vmx-21" and "bad" give
			// 21.
			var targetMaximum = (targetVersions ?? new string[0]).Select(VmHardwareVersion.Parse)
				.Where(value => value > 0).DefaultIfEmpty(-1).Max();
			// The unrecognized-version failure keeps the caller's raw source text, while the later
			// downgrade failure reports the normalized "vmx-" form.
			if (source < 0 || targetMaximum < 0)
				return Failed("hardware-version-unrecognized", sourceVersion, targetMaximum,
					"Source or target hardware version is unrecognized.");
			var sourceText = "vmx-" + source;
			var targetText = "vmx-" + targetMaximum;
			// Source vmx-21 against a maximum of 19 is rejected. Source vmx-19 against 21 is kept
			// as "source-version-preserved", and vmx-21 against 21 as "same-level-preserved".
			if (source > targetMaximum)
				return Failed("hardware-version-downgrade-not-enabled", sourceText, targetMaximum,
					"Source " + sourceText + " exceeds target maximum " + targetText + "; downgrade restore is not enabled.");
			return new VmRestoreHardwareVersionDecision { Success = true,
				SourceVersion = sourceText, TargetMaximumVersion = targetText, ResolvedVersion = sourceText,
				Decision = source == targetMaximum ? "same-level-preserved" : "source-version-preserved",
				ErrorCode = string.Empty, ErrorMessage = string.Empty };
		}

		private static VmRestoreHardwareVersionDecision Failed(string code, string sourceVersion, int maximum, string message)
		{
			return new VmRestoreHardwareVersionDecision { Success = false,
				SourceVersion = sourceVersion ?? string.Empty,
				TargetMaximumVersion = maximum > 0 ? "vmx-" + maximum : string.Empty,
				ResolvedVersion = string.Empty, Decision = "rejected",
				ErrorCode = code, ErrorMessage = message };
		}
	}

	internal static class VmRestoreCompatibilityLogFields
	{
		/// <summary>
		/// Builds seven fields in a fixed order; a null decision writes empty strings for the three
		/// fields taken from it.
		/// </summary>
		internal static VMHelper.Restore.RestoreV3LogField[] Summary(string sourceGuestId, string vmxGuestOs,
			VmRestoreHardwareVersionDecision decision, string resolvedHardwareVersion, int adjustments)
		{
			return new[]{
				VMHelper.Restore.RestoreV3Log.Field("sourceGuestId", sourceGuestId),
				VMHelper.Restore.RestoreV3Log.Field("vmxGuestOs", vmxGuestOs),
				VMHelper.Restore.RestoreV3Log.Field("sourceHardwareVersion", decision == null ? string.Empty : decision.SourceVersion),
				VMHelper.Restore.RestoreV3Log.Field("targetMaximumHardwareVersion", decision == null ? string.Empty : decision.TargetMaximumVersion),
				VMHelper.Restore.RestoreV3Log.Field("resolvedHardwareVersion", resolvedHardwareVersion),
				VMHelper.Restore.RestoreV3Log.Field("compatibilityDecision", decision == null ? string.Empty : decision.Decision),
				VMHelper.Restore.RestoreV3Log.Field("adjustments", adjustments)};
		}
		internal static VMHelper.Restore.RestoreV3LogField[] Adjustment(VmRestoreHardwareAdjustment adjustment)
		{
			if (adjustment == null) return new VMHelper.Restore.RestoreV3LogField[0];
			var fields = new System.Collections.Generic.List<VMHelper.Restore.RestoreV3LogField>{
				VMHelper.Restore.RestoreV3Log.Field("level", "adjustment"),
				VMHelper.Restore.RestoreV3Log.Field("device", adjustment.LogicalId),
				VMHelper.Restore.RestoreV3Log.Field("original", adjustment.Original),
				VMHelper.Restore.RestoreV3Log.Field("targetLimit", adjustment.TargetLimit),
				VMHelper.Restore.RestoreV3Log.Field("resolved", adjustment.Resolved),
				VMHelper.Restore.RestoreV3Log.Field("risk", adjustment.Risk)};
			// Placement fields are added only when the source controller id is non-blank, which
			// requires WithDiskPlacement to have been called with a disk that has one.
			if (!string.IsNullOrWhiteSpace(adjustment.SourceControllerLogicalId))
			{
				fields.Add(VMHelper.Restore.RestoreV3Log.Field("sourceController", adjustment.SourceControllerLogicalId));
				fields.Add(VMHelper.Restore.RestoreV3Log.Field("sourceUnit", adjustment.SourceUnitNumber));
				fields.Add(VMHelper.Restore.RestoreV3Log.Field("targetController", adjustment.TargetControllerLogicalId));
				fields.Add(VMHelper.Restore.RestoreV3Log.Field("targetUnit", adjustment.TargetUnitNumber));
			}
			return fields.ToArray();
		}
	}

	internal static class VmHardwareVersion
	{
		internal static int Parse(string value)
		{
			// Trims the text, drops a case-insensitive "vmx-" prefix and parses the rest as an
			// integer: " VMX-15 " and "15" give 15, while "vmx15" and blank input give -1.
			if (string.IsNullOrWhiteSpace(value)) return -1;
			var text = value.Trim();
			if (text.StartsWith("vmx-", StringComparison.OrdinalIgnoreCase))
				text = text.Substring(4);
			int parsed;
			return int.TryParse(text, out parsed) ? parsed : -1;
		}
	}
}
