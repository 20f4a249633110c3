/*
 * Holds the request, plan and result types for reconciling a restore hardware plan against an
 * existing virtual machine, and the matcher that pairs each desired controller, disk, network
 * adapter or CD-ROM with at most one current device. Every match method runs an ordered chain of
 * identity checks through MergeCandidate. That helper carries the device picked so far by
 * reference and ends the chain with an Ambiguous or Conflict result. When the chain ends without a
 * failure, Complete reports Matched or Missing, both counted as success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vim25Api;

namespace VMM65
{
    /// <summary>
    /// One planned change to a current device. Kind, device kind and logical id are fixed at
    /// construction, with a null logical id stored as empty; the other details are settable
    /// afterwards.
    /// </summary>
    internal sealed class ExistVmDeviceAction
    {
        internal ExistVmDeviceAction(ExistVmDeviceActionKind kind, ExistVmDeviceKind deviceKind, string logicalId)
        { Kind = kind; DeviceKind = deviceKind; LogicalId = logicalId ?? string.Empty; }
        internal ExistVmDeviceActionKind Kind { get; private set; }
        internal ExistVmDeviceKind DeviceKind { get; private set; }
        internal string LogicalId { get; private set; }
        internal int? CurrentDeviceKey { get; set; }
        internal string ControllerLogicalId { get; set; }
        internal int? CurrentUnitNumber { get; set; }
        internal int? FinalUnitNumber { get; set; }
        internal VirtualDevice CurrentDevice { get; set; }
        internal bool DisconnectNetwork { get; set; }
        internal string TargetDescriptorPath { get; set; }
        internal bool DeleteBackingAfterDetach { get; set; }
        internal bool IsHistoricalDisk { get; set; }
    }

    internal sealed class ExistVmReconcileRequest
    {
        internal VmRestoreHardwarePlan Desired { get; set; }
        internal string EffectiveHardwareVersion { get; set; }
        internal VirtualMachineConfigInfo Current { get; set; }
        internal ISet<string> OtherVmDiskReferences { get; set; }
        internal ISet<string> AvailableNetworks { get; set; }
    }

    internal sealed class ExistVmReconcilePlan
    {
        internal ExistVmReconcilePlan() { Actions = new List<ExistVmDeviceAction>(); Diagnostics = new List<VmRestoreHardwarePlanDiagnostic>(); }
        internal VmRestoreHardwarePlan Desired { get; set; }
        internal string EffectiveHardwareVersion { get; set; }
        internal string ExpectedBiosUuid { get; set; }
        internal string ExpectedInstanceUuid { get; set; }
        /// <summary>
        /// The plan starts with empty action and diagnostic lists that callers append to; the list
        /// references themselves cannot be replaced from outside.
        /// </summary>
        internal IList<ExistVmDeviceAction> Actions { get; private set; }
        internal IList<VmRestoreHardwarePlanDiagnostic> Diagnostics { get; private set; }
    }

    internal sealed class ExistVmReconcileResult
    {
        /// <summary>
        /// Null error or warning lists are replaced with empty ones so callers can read Count
        /// without null checks.
        /// </summary>
        private ExistVmReconcileResult(ExistVmReconcilePlan plan, IList<VmRestoreHardwarePlanDiagnostic> errors, IList<VmRestoreHardwarePlanDiagnostic> warnings)
        { Plan = plan; Errors = errors ?? new List<VmRestoreHardwarePlanDiagnostic>(); Warnings = warnings ?? new List<VmRestoreHardwarePlanDiagnostic>(); }
        /// <summary>
        /// A result succeeds only with a plan and no errors; Failed always stores a null plan, so
        /// it never succeeds even with an empty error list.
        /// </summary>
        internal bool Success { get { return Plan != null && Errors.Count == 0; } }
        internal ExistVmReconcilePlan Plan { get; private set; }
        internal IList<VmRestoreHardwarePlanDiagnostic> Errors { get; private set; }
        internal IList<VmRestoreHardwarePlanDiagnostic> Warnings { get; private set; }
        internal static ExistVmReconcileResult Succeeded(ExistVmReconcilePlan plan, IList<VmRestoreHardwarePlanDiagnostic> warnings)
        { return new ExistVmReconcileResult(plan, new List<VmRestoreHardwarePlanDiagnostic>(), warnings); }
        internal static ExistVmReconcileResult Failed(IList<VmRestoreHardwarePlanDiagnostic> errors, IList<VmRestoreHardwarePlanDiagnostic> warnings)
        { return new ExistVmReconcileResult(null, errors, warnings); }
    }

    internal sealed class ExistVmDeviceMatch
    {
        internal ExistVmDeviceMatchState State { get; set; }
        internal VirtualDevice Device { get; set; }
        internal string ErrorCode { get; set; }
        internal string ErrorMessage { get; set; }
        /// <summary>
        /// Missing counts as success because it means no identity found a device, not that matching
        /// broke; only Ambiguous and Conflict fail.
        /// </summary>
        internal bool Success { get { return State == ExistVmDeviceMatchState.Matched || State == ExistVmDeviceMatchState.Missing; } }
    }

    internal sealed class ExistVmDeviceMatcher
    {
        internal ExistVmDeviceMatch MatchController(VmRestoreControllerPlan desired, IEnumerable<VirtualController> current)
        {
            // A null device sequence is treated as empty, which ends in Missing.
            List<VirtualController> controllers = (current ?? new VirtualController[0]).ToList();
            VirtualDevice selected = null;
            // Controllers match on mapped family plus bus number in a single step, so two
            // controllers of one family on the same bus give Ambiguous.
            ExistVmDeviceMatch ambiguous = MergeCandidate(ref selected, controllers.Where(x => ControllerMatches(desired, x)).Cast<VirtualDevice>(), "controller family and bus");
            return ambiguous ?? Complete(selected);
        }

        internal ExistVmDeviceMatch MatchDisk(VmRestoreDiskPlan desired, IEnumerable<VirtualDisk> current, IDictionary<string, int> controllerKeys)
        {
            List<VirtualDisk> disks = (current ?? new VirtualDisk[0]).ToList();
            VirtualDevice selected = null;
            ExistVmDeviceMatch failure;
            // Stable identities are tried strongest first: backing object id, then UUID, then
            // descriptor path, each step only when the desired disk has that value. If object id
            // selects disk key 2000 and UUID selects 2001, the UUID step returns Conflict.
            failure = MergeCandidate(ref selected, disks.Where(x => Equal(BackingObjectId(x), desired.SourceBackingObjectId)).Cast<VirtualDevice>(), "disk backing object id", !string.IsNullOrWhiteSpace(desired.SourceBackingObjectId));
            if (failure != null) return failure;
            failure = MergeCandidate(ref selected, disks.Where(x => Equal(DiskUuid(x), desired.SourceUuid)).Cast<VirtualDevice>(), "disk UUID", !string.IsNullOrWhiteSpace(desired.SourceUuid));
            if (failure != null) return failure;
            failure = MergeCandidate(ref selected, disks.Where(x => EqualPath(DiskDescriptorPath(x), desired.SourcePath)).Cast<VirtualDevice>(), "disk descriptor path", !string.IsNullOrWhiteSpace(desired.SourcePath));
            if (failure != null) return failure;
            // The slot and key fallbacks below are used only when the desired disk has none of the
            // three source identities; with any of them set and no hit, the result is Missing.
            bool hasSourceIdentity = !string.IsNullOrWhiteSpace(desired.SourceBackingObjectId) || !string.IsNullOrWhiteSpace(desired.SourceUuid)
                || !string.IsNullOrWhiteSpace(desired.SourcePath);
            int controllerKey;
            // The target controller's logical id is translated to a current controller key; a hit
            // or a failure at that slot ends matching without trying the source key.
            if (selected == null && !hasSourceIdentity
                && controllerKeys != null && controllerKeys.TryGetValue(desired.TargetControllerLogicalId, out controllerKey))
            {
                failure = MergeCandidate(ref selected, disks.Where(x => x.controllerKeySpecified && x.controllerKey == controllerKey && x.unitNumberSpecified && x.unitNumber == desired.TargetUnitNumber).Cast<VirtualDevice>(), "disk controller slot");
                if (failure != null || selected != null) return failure ?? Complete(selected);
            }
            // Last resort: the disk carrying the same device key as in the source, enabled only
            // when no source identity exists.
            failure = MergeCandidate(ref selected, disks.Where(x => x.key == desired.SourceDeviceKey).Cast<VirtualDevice>(), "disk source key", !hasSourceIdentity);
            if (failure != null) return failure;
            return failure ?? Complete(selected);
        }

        internal ExistVmDeviceMatch MatchNetwork(VmRestoreNetworkPlan desired, IEnumerable<VirtualEthernetCard> current, bool matchSourceMac = true)
        {
            List<VirtualEthernetCard> nics = (current ?? new VirtualEthernetCard[0]).ToList();
            VirtualDevice selected = null;
            // When MAC matching is on and the plan has a MAC, the MAC result is final; a miss
            // returns Missing with no fallback to backing or key.
            bool hasSourceMac = matchSourceMac && !string.IsNullOrWhiteSpace(desired.SourceMacAddress);
            ExistVmDeviceMatch failure = MergeCandidate(ref selected, nics.Where(x => EqualMacAddress(x.macAddress, desired.SourceMacAddress)).Cast<VirtualDevice>(), "network MAC address", hasSourceMac);
            if (failure != null) return failure;
            if (hasSourceMac) return Complete(selected);
            bool hasTargetBacking = HasTargetNetworkBacking(desired);
            if (hasTargetBacking)
            {
                // With a target network name, switch UUID or portgroup key, adapters must agree on
                // type, connection flags and backing together; a hit or failure ends the search.
                failure = MergeCandidate(ref selected, nics.Where(x => NetworkSemanticsMatch(desired, x)).Cast<VirtualDevice>(), "network adapter and backing");
                if (failure != null || selected != null) return failure ?? Complete(selected);
            }
            failure = MergeCandidate(ref selected, nics.Where(x => x.key == desired.SourceDeviceKey).Cast<VirtualDevice>(), "network source key");
            // Adapter type alone is tried only when the caller turned MAC matching off. With
            // matchSourceMac true, no MAC in the plan, no target backing and no key hit, the
            // result is Missing.
            if (failure != null || selected != null || matchSourceMac) return failure ?? Complete(selected);
            failure = MergeCandidate(ref selected, nics.Where(x => NetworkAdapterTypeMatches(desired, x)).Cast<VirtualDevice>(), "network adapter type");
            return failure ?? Complete(selected);
        }

        internal ExistVmDeviceMatch MatchCdrom(VmRestoreCdromPlan desired, IEnumerable<VirtualCdrom> current, IDictionary<string, int> controllerKeys)
        {
            List<VirtualCdrom> cdroms = (current ?? new VirtualCdrom[0]).ToList();
            VirtualDevice selected = null;
            int controllerKey;
            // When the target controller maps to a current key, only that exact controller slot is
            // considered and the source key is never tried.
            if (controllerKeys != null && controllerKeys.TryGetValue(desired.TargetControllerLogicalId, out controllerKey))
            {
                ExistVmDeviceMatch failure = MergeCandidate(ref selected, cdroms.Where(x => x.controllerKeySpecified && x.controllerKey == controllerKey && x.unitNumberSpecified && x.unitNumber == desired.TargetUnitNumber).Cast<VirtualDevice>(), "CD-ROM controller slot");
                return failure ?? Complete(selected);
            }
            ExistVmDeviceMatch unsupported;
            unsupported = MergeCandidate(ref selected, cdroms.Where(x => x.key == desired.SourceDeviceKey).Cast<VirtualDevice>(), "CD-ROM compatibility source key");
            return unsupported ?? Complete(selected);
        }

        /// <summary>
        /// A disabled step returns null and leaves selected untouched. More than one candidate is
        /// Ambiguous, even if one of them equals the current selection. A single candidate whose
        /// key differs from an earlier step's pick is Conflict; otherwise it becomes or stays the
        /// selection.
        /// </summary>
        private static ExistVmDeviceMatch MergeCandidate(ref VirtualDevice selected, IEnumerable<VirtualDevice> candidates, string identity, bool enabled = true)
        {
            if (!enabled) return null;
            IList<VirtualDevice> matches = candidates.ToList();
            if (matches.Count > 1)
                return Failure(ExistVmDeviceMatchState.Ambiguous, "identity-ambiguous", identity + " matched multiple current devices");
            if (matches.Count == 0) return null;
            if (selected != null && selected.key != matches[0].key)
                return Failure(ExistVmDeviceMatchState.Conflict, "identity-conflict", identity + " conflicts with another stable identity");
            selected = matches[0];
            return null;
        }

        private static ExistVmDeviceMatch Complete(VirtualDevice selected)
        {
            return new ExistVmDeviceMatch { State = selected == null ? ExistVmDeviceMatchState.Missing : ExistVmDeviceMatchState.Matched, Device = selected, ErrorCode = string.Empty, ErrorMessage = string.Empty };
        }
        private static ExistVmDeviceMatch Failure(ExistVmDeviceMatchState state, string code, string message)
        {
            return new ExistVmDeviceMatch { State = state, ErrorCode = code, ErrorMessage = message };
        }
        private static bool ControllerMatches(VmRestoreControllerPlan desired, VirtualController current)
        {
            VmRestoreControllerFamily family;
            return VmRestoreControllerTypeMap.TryFromSdkDevice(current, out family)
                && family == desired.TargetFamily && current.busNumber == desired.TargetBusNumber;
        }
        /// <summary>
        /// Only flat version 2 backings are read here and in the two helpers below. Raw mappings
        /// and other backings give empty strings and so never match, because Equal and EqualPath
        /// reject blank values.
        /// </summary>
        internal static string DiskUuid(VirtualDisk disk)
        {
            VirtualDiskFlatVer2BackingInfo backing = disk == null ? null : disk.backing as VirtualDiskFlatVer2BackingInfo;
            return backing == null ? string.Empty : backing.uuid ?? string.Empty;
        }
        internal static string BackingObjectId(VirtualDisk disk)
        {
            VirtualDiskFlatVer2BackingInfo backing = disk == null ? null : disk.backing as VirtualDiskFlatVer2BackingInfo;
            return backing == null ? string.Empty : backing.backingObjectId ?? string.Empty;
        }
        internal static string DiskDescriptorPath(VirtualDisk disk)
        {
            VirtualDiskFlatVer2BackingInfo backing = disk == null ? null : disk.backing as VirtualDiskFlatVer2BackingInfo;
            return backing == null ? string.Empty : backing.fileName ?? string.Empty;
        }
        /// <summary>
        /// Trims, turns backslashes into slashes and upper-cases, so "[ds1] vm\a.vmdk" and "[DS1]
        /// vm/a.vmdk" compare equal.
        /// </summary>
        internal static string NormalizeDatastorePath(string path) { return (path ?? string.Empty).Trim().Replace('\\', '/').ToUpperInvariant(); }
        private static bool EqualPath(string left, string right)
        {
            return !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right)
                && string.Equals(NormalizeDatastorePath(left), NormalizeDatastorePath(right), StringComparison.Ordinal);
        }
        private static bool EqualMacAddress(string left, string right)
        {
            string a = NormalizeMacAddress(left);
            string b = NormalizeMacAddress(right);
            return a.Length > 0 && b.Length > 0 && string.Equals(a, b, StringComparison.Ordinal);
        }
        /// <summary>
        /// Keeps only hexadecimal digits, upper-cased, so separators and case are ignored: "aa-bb"
        /// and "AA:BB" both become "AABB". A value with no hex digits becomes empty and matches
        /// nothing.
        /// </summary>
        private static string NormalizeMacAddress(string value)
        { return new string((value ?? string.Empty).Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray()); }
        private static bool HasTargetNetworkBacking(VmRestoreNetworkPlan desired)
        {
            // True when a target network name or switch UUID is set, or when a portgroup key is
            // set.
            return desired != null && (!(string.IsNullOrWhiteSpace(desired.TargetNetworkName) && string.IsNullOrWhiteSpace(desired.TargetSwitchUuid))
                || !string.IsNullOrWhiteSpace(desired.TargetPortgroupKey));
        }
        private static bool NetworkSemanticsMatch(VmRestoreNetworkPlan desired, VirtualEthernetCard current)
        {
            VmRestoreNetworkAdapterFamily family;
            if (!VmRestoreNetworkAdapterTypeMap.TryFromSdkDevice(current, out family) || family != desired.AdapterType) return false;
            VirtualDeviceConnectInfo connectable = current.connectable;
            // Missing connect info counts as disconnected and not starting connected, so it
            // matches only a plan with both flags false.
            if ((connectable != null && connectable.connected) != desired.Connected
                || (connectable != null && connectable.startConnected) != desired.StartConnected) return false;
            VirtualEthernetCardNetworkBackingInfo network = current.backing as VirtualEthernetCardNetworkBackingInfo;
            // A standard network backing is compared by device name. A distributed port backing
            // needs both switch UUID and portgroup key to match; any other backing fails.
            if (network != null) return Equal(network.deviceName, desired.TargetNetworkName);
            VirtualEthernetCardDistributedVirtualPortBackingInfo distributed = current.backing as VirtualEthernetCardDistributedVirtualPortBackingInfo;
            DistributedVirtualSwitchPortConnection port = distributed == null ? null : distributed.port;
            return port != null && Equal(port.switchUuid, desired.TargetSwitchUuid) && Equal(port.portgroupKey, desired.TargetPortgroupKey);
        }
        private static bool NetworkAdapterTypeMatches(VmRestoreNetworkPlan desired, VirtualEthernetCard current)
        {
            VmRestoreNetworkAdapterFamily family;
            return VmRestoreNetworkAdapterTypeMap.TryFromSdkDevice(current, out family) && family == desired.AdapterType;
        }
        /// <summary>
        /// Blank or null on either side is never equal, so two devices lacking an identity cannot
        /// match each other; otherwise the comparison trims and ignores case.
        /// </summary>
        internal static bool Equal(string left, string right) { return !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase); }
    }
}
