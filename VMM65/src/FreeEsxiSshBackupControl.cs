/*
 * Drives backup snapshots and changed block tracking on an ESXi host through an SSH client, using
 * numeric VM and snapshot ids parsed out of vSphere managed object reference values. Each public
 * operation first converts the VM reference to an id, then calls the SSH client, once or twice for
 * a quiesce retry. SSH failures come back as result objects with a numeric error code, a sanitized
 * detail string and the shared error info rather than as exceptions. Snapshot references are built
 * as the VM reference value plus "-snapshot-" plus the SSH snapshot id, and removal parses that
 * format back. When the VM has a vSphere service, its snapshot info is read only to log probe
 * health and to verify quiescing.
 */
using System;
using System.Globalization;
using VMHelper.Backup;
using VMHelper.Logging;
using Vim25Api;

namespace VMM65
{
    /// <summary>
    /// One instance serves both the backup-control and the CBT-control contracts; its only state is
    /// the SSH client and the error info that it passes into every failure result.
    /// </summary>
    internal sealed class FreeEsxiSshBackupControl : IEsxiBackupControl, IEsxiCbtControl
    {
        private readonly IEsxiBackupSshClient _client;
        private readonly CErrorInfo _errorInfo;

        internal FreeEsxiSshBackupControl(IEsxiBackupSshClient client, CErrorInfo errorInfo)
        {
            // The SSH client is required because every operation calls it; the error info is
            // stored as given and only forwarded into failure results.
            _client = client ?? throw new ArgumentNullException("client");
            _errorInfo = errorInfo;
        }

        public string ProviderName { get { return "FreeSSH"; } }

        public EsxiBackupControlResult ProbeCapabilities(CVirtualMachine vm)
        {
            int vmId;
            EsxiBackupControlResult invalid;
            if (!TryGetVmId(vm, "probe", out vmId, out invalid)) return invalid;

            EsxiBackupSshResult probe = _client.ProbeCapabilities(vmId);
            if (!probe.Success)
            {
                // Connection and authentication failures map to 4270, and a failure at any other
                // SSH stage maps to 4225.
                int errorCode = probe.Stage == "connection" || probe.Stage == "authentication"
                    ? 4270
                    : 4225;
                return Failure("probe", errorCode, probe);
            }

            // The snapshot-info read only writes a success or warning log line and catches its own
            // exceptions, so it cannot change the probe result.
            TryReadOnlyVerify(vm);
            return EsxiBackupControlResult.FromSuccess(ProviderName, "probe");
        }

        public EsxiBackupControlResult EnsureCbtEnabled(CVirtualMachine vm, bool force)
        {
            // CBT is switched on through SetEnabled, and any failure, including an unparsable VM
            // reference, is re-wrapped as fatal under the "cbt" stage.
            EsxiCbtOperationResult enabled = SetEnabled(vm, true);
            return enabled.Success
                ? EsxiBackupControlResult.FromSuccess(ProviderName, "cbt")
                : EsxiBackupControlResult.FromFailure(
                    ProviderName,
                    "cbt",
                    enabled.ErrorCode,
                    enabled.ErrorMessage,
                    _errorInfo,
                    EsxiCbtFailureKind.Fatal);
        }

        public EsxiCbtStateResult ReadState(CVirtualMachine vm)
        {
            int vmId;
            EsxiBackupControlResult invalid;
            if (!TryGetVmId(vm, "cbt", out vmId, out invalid))
                return EsxiCbtStateResult.Failed(ProviderName, invalid.ErrorCode, invalid.ErrorMessage, EsxiCbtFailureKind.Fatal);

            EsxiBackupSshCbtStateResult result = _client.ReadCbtState(vmId);
            // SSH read failures use 4217, the same code as a failed CBT toggle; a successful read
            // maps the SSH state through MapState.
            return result.Success
                ? EsxiCbtStateResult.Succeeded(ProviderName, MapState(result.State))
                : EsxiCbtStateResult.Failed(ProviderName, 4217, FormatSshError(result), EsxiCbtFailureKind.Fatal);
        }

        public EsxiCbtOperationResult SetEnabled(CVirtualMachine vm, bool enabled)
        {
            int vmId;
            EsxiBackupControlResult invalid;
            if (!TryGetVmId(vm, "cbt", out vmId, out invalid))
                return EsxiCbtOperationResult.Failed(ProviderName, EsxiCbtState.Unknown, invalid.ErrorCode, invalid.ErrorMessage, false, EsxiCbtFailureKind.Fatal);

            EsxiBackupSshResult result = _client.SetCbtEnabled(vmId, enabled);
            // On success the reported state is the one that was asked for, not a value re-read
            // from the host; on failure the state is Unknown, the code is 4217 and the failure
            // kind is fatal.
            return result.Success
                ? EsxiCbtOperationResult.Succeeded(ProviderName, enabled ? EsxiCbtState.Enabled : EsxiCbtState.Disabled)
                : EsxiCbtOperationResult.Failed(ProviderName, EsxiCbtState.Unknown, 4217, FormatSshError(result), false, EsxiCbtFailureKind.Fatal);
        }

        public EsxiBackupSnapshotResult CreateBackupSnapshot(
            CVirtualMachine vm,
            string snapshotName,
            SnapshotConsistencyResolution consistency)
        {
            if (consistency == null) throw new ArgumentNullException(nameof(consistency));

            int vmId;
            EsxiBackupControlResult invalid;
            if (!TryGetVmId(vm, "snapshot-create", out vmId, out invalid))
                return EsxiBackupSnapshotResult.FromFailure(ProviderName, invalid.ErrorCode, invalid.ErrorMessage, _errorInfo);

            // The first attempt uses the resolved quiesce choice. The local copies start from the
            // resolution's own fallback facts, so a fallback it already recorded is kept unless
            // the SSH retry below replaces it.
            EsxiBackupSshSnapshotResult result = _client.CreateSnapshot(vmId, snapshotName, consistency.InitialAttemptQuiesce);
            bool actualQuiesce = consistency.InitialAttemptQuiesce;
            bool fallbackUsed = consistency.FallbackUsed;
            string fallbackReason = consistency.FallbackReason;
            // A failed first attempt is retried once without quiescing only if it was quiesced and
            // the classifier blames quiescing. Any other failure, or a failed retry, ends in error
            // 4222.
            if (!result.Success && consistency.InitialAttemptQuiesce && EsxiSshSnapshotFaultClassifier.IsQuiesceFailure(result))
            {
                fallbackUsed = true;
                fallbackReason = "SshQuiesceFailure";
                actualQuiesce = false;
                result = _client.CreateSnapshot(vmId, snapshotName, false);
            }

            if (!result.Success)
                return EsxiBackupSnapshotResult.FromFailure(ProviderName, 4222, FormatSshError(result), _errorInfo);

            // For example, VM reference "vm-17" with SSH snapshot id 3 gives "vm-17-snapshot-3",
            // which TryGetSnapshotId later reads back as 3.
            var mor = new ManagedObjectReference
            {
                type = "VirtualMachineSnapshot",
                Value = vm.GetVmMorValue() + "-snapshot-" + result.SnapshotId.ToString(CultureInfo.InvariantCulture)
            };
            bool quiesced;
            bool verified = TryReadSnapshotQuiesced(vm, mor, out quiesced);
            // Application consistency is claimed only when the snapshot was found in the vSphere
            // tree and flagged quiesced; an unverifiable snapshot counts as crash-consistent even
            // when the quiesced SSH call succeeded.
            SnapshotConsistency actual = verified && quiesced
                ? SnapshotConsistency.ApplicationConsistent
                : SnapshotConsistency.CrashConsistent;
            // Falling short of an application-consistent request is recorded as a fallback only if
            // none is recorded yet, so an earlier reason is not overwritten; the reason names
            // whether the tree said not quiesced or could not be read.
            if (consistency.RequestedConsistency == SnapshotConsistency.ApplicationConsistent &&
                actual == SnapshotConsistency.CrashConsistent &&
                !fallbackUsed)
            {
                fallbackUsed = true;
                fallbackReason = verified ? "SnapshotReportedNotQuiesced" : "SnapshotConsistencyUnverified";
            }

            return EsxiBackupSnapshotResult.FromSuccess(
                ProviderName,
                mor,
                consistency.RequestedConsistency,
                consistency.RequestedQuiesce,
                actualQuiesce,
                actual,
                verified,
                fallbackUsed,
                fallbackReason);
        }

        public EsxiBackupControlResult RemoveBackupSnapshot(
            CVirtualMachine vm,
            ManagedObjectReference snapshotMor)
        {
            int vmId;
            EsxiBackupControlResult invalid;
            if (!TryGetVmId(vm, "snapshot-remove", out vmId, out invalid)) return invalid;
            int snapshotId;
            // A reference without a numeric suffix fails with the same code, 4244, as a failed SSH
            // removal, and no SSH call is made.
            if (!TryGetSnapshotId(snapshotMor, out snapshotId))
                return EsxiBackupControlResult.FromFailure(
                    ProviderName, "snapshot-remove", 4244,
                    "The snapshot MOR does not contain a numeric snapshot id.",
                    _errorInfo, EsxiCbtFailureKind.Fatal);

            EsxiBackupSshResult result = _client.RemoveSnapshot(vmId, snapshotId);
            return result.Success
                ? EsxiBackupControlResult.FromSuccess(ProviderName, "snapshot-remove")
                : Failure("snapshot-remove", 4244, result);
        }

        private EsxiBackupControlResult Failure(string stage, int errorCode, EsxiBackupSshResult sshResult)
        {
            return EsxiBackupControlResult.FromFailure(
                ProviderName,
                stage,
                errorCode,
                FormatSshError(sshResult),
                _errorInfo,
                EsxiCbtFailureKind.Fatal);
        }

        private static string FormatSshError(EsxiBackupSshResult result)
        {
            // Produces one comma-separated line of key=value pairs, with stage, error type and
            // detail each passed through the sanitizer.
            return "provider=FreeSSH"
                + ", ssh-stage=" + EsxiBackupControlSanitizer.Sanitize(result.Stage)
                + ", error-type=" + EsxiBackupControlSanitizer.Sanitize(result.ErrorType)
                + ", detail=" + EsxiBackupControlSanitizer.Sanitize(result.ErrorMessage);
        }

        private static EsxiCbtState MapState(EsxiBackupSshCbtState state)
        {
            switch (state)
            {
                case EsxiBackupSshCbtState.Enabled: return EsxiCbtState.Enabled;
                case EsxiBackupSshCbtState.Disabled: return EsxiCbtState.Disabled;
                case EsxiBackupSshCbtState.Inconsistent: return EsxiCbtState.Inconsistent;
                // Any SSH state other than the three known ones maps to Unknown.
                default: return EsxiCbtState.Unknown;
            }
        }

        private bool TryGetVmId(CVirtualMachine vm, string stage, out int vmId, out EsxiBackupControlResult failure)
        {
            vmId = -1;
            failure = null;
            // The "vm-" prefix is added when absent, so both "vm-17" and "17" yield 17. A null VM
            // becomes "vm-" with an empty number, which fails parsing and yields error 4228.
            string mor = vm == null ? string.Empty : vm.GetVmMorValue();
            if (!mor.StartsWith("vm-", StringComparison.OrdinalIgnoreCase)) mor = "vm-" + mor;
            if (!mor.StartsWith("vm-", StringComparison.OrdinalIgnoreCase) ||
                !int.TryParse(mor.Substring("vm-".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out vmId))
            {
                failure = EsxiBackupControlResult.FromFailure(
                    ProviderName, stage, 4228,
                    "The VM MOR does not contain a numeric ESXi VM id.",
                    _errorInfo, EsxiCbtFailureKind.Fatal);
                return false;
            }
            return true;
        }

        private static bool TryGetSnapshotId(ManagedObjectReference snapshotMor, out int snapshotId)
        {
            snapshotId = -1;
            string value = snapshotMor == null ? string.Empty : snapshotMor.Value;
            // The last marker is used, so "vm-17-snapshot-3" yields 3; a null reference or a value
            // without the marker returns false and leaves snapshotId at -1.
            int marker = value.LastIndexOf("-snapshot-", StringComparison.OrdinalIgnoreCase);
            return marker >= 0 && int.TryParse(
                value.Substring(marker + "-snapshot-".Length),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out snapshotId);
        }

        private static void TryReadOnlyVerify(CVirtualMachine vm)
        {
            // Without a vSphere service the check is skipped with no log line; on failure the
            // exception's HResult is logged as the code of a warning entry.
            if (vm == null || vm.GetService() == null) return;
            const string step = "capability-probe";
            try
            {
                vm.getSnapshotInfo();
                CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(step, "success", 0, null, "CVirtualMachine.getSnapshotInfo", null, null, "provider=FreeSSH").ToString());
            }
            catch (Exception ex)
            {
                CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed(step, "warning", ex.HResult, null, "CVirtualMachine.getSnapshotInfo", null, null, "provider=FreeSSH, detail=" + EsxiBackupControlSanitizer.Sanitize(ex.GetType().Name + ": " + ex.Message)).ToString());
            }
        }

        private static bool TryReadSnapshotQuiesced(
            CVirtualMachine vm,
            ManagedObjectReference snapshotMor,
            out bool quiesced)
        {
            quiesced = false;
            // A false return means the quiesce state is unverified, caused by no service, no
            // matching node in the snapshot tree, or an exception; an exception is logged as a
            // warning under the snapshot-create step.
            if (vm == null || vm.GetService() == null) return false;
            try
            {
                VirtualMachineSnapshotInfo info = vm.getSnapshotInfo();
                VirtualMachineSnapshotTree tree;
                if (!VsphereSnapshotTreeFinder.TryFind(info == null ? null : info.rootSnapshotList, snapshotMor, out tree))
                    return false;
                quiesced = tree.quiesced;
                return true;
            }
            catch (Exception ex)
            {
                CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Backup.Completed("snapshot-create", "warning", ex.HResult, null, "CVirtualMachine.getSnapshotInfo", null, null, "provider=FreeSSH, detail=" + EsxiBackupControlSanitizer.Sanitize(ex.GetType().Name + ": " + ex.Message)).ToString());
                return false;
            }
        }
    }

    internal static class EsxiSshSnapshotFaultClassifier
    {
        internal static bool IsQuiesceFailure(EsxiBackupSshSnapshotResult result)
        {
            // Matches only a failed result from the exact "snapshot-create" stage whose error type
            // is CommandFailed in any letter case and whose message contains "quiesc", which
            // covers quiesce, quiesced and quiescing.
            return result != null &&
                   !result.Success &&
                   string.Equals(result.Stage, "snapshot-create", StringComparison.Ordinal) &&
                   string.Equals(result.ErrorType, "CommandFailed", StringComparison.OrdinalIgnoreCase) &&
                   !string.IsNullOrWhiteSpace(result.ErrorMessage) &&
                   result.ErrorMessage.IndexOf("quiesc", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
