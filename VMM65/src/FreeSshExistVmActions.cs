/*
 * Runs restore steps against an existing ESXi virtual machine, mostly over SSH. PowerOff uses the
 * host's web login instead. Each step returns a result object carrying a numeric error code and a
 * sanitized message, and catches exceptions into that result. PrepareTargetVm drives the main
 * sequence: pick a VMX base, write a detached VMX, reload and check, create missing disk files,
 * write the final VMX, reload and validate. The owned and created disk logical IDs it returns feed
 * BuildTaskBindings and DeleteTaskResources. Each SSH step opens its own transport from the
 * ServiceUtil's host address and credentials, and disposes it when the step ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using CSharpRPC;
using Vim25Api;
using VMHelper;
using VMHelper.Restore;

namespace VMM65
{
    /// <summary>
    /// Works against one host through the shared ServiceUtil. It keeps no per-VM state between
    /// calls, so callers pass the VM, plan or session into each step.
    /// </summary>
    internal sealed class FreeSshExistVmActions : IFreeSshExistVmActions
    {
        /// <summary>
        /// Error code used for rejected prepare inputs and for every result built by ApplyFailed
        /// and Failed.
        /// </summary>
        private const int ConfigError = 4218;
        private readonly ServiceUtil _serviceUtil;
        private readonly CErrorInfo _errorInfo;

        /// <summary>
        /// A null errorInfo is replaced by a new CErrorInfo, so ResetCbt always has an instance to
        /// hand to the CBT control factory.
        /// </summary>
        internal FreeSshExistVmActions(ServiceUtil serviceUtil, CvExsi esxi, int taskId, CErrorInfo errorInfo)
        {
            _serviceUtil = serviceUtil ?? throw new ArgumentNullException("serviceUtil");
            if (esxi == null) throw new ArgumentNullException("esxi");
            _errorInfo = errorInfo ?? new CErrorInfo();
        }

        /// <summary>
        /// Logs in through the web interface and asks it to close the VM by its managed object
        /// value and name. An Item1 of 0 from CloseVM is success. Login failures return code 4270,
        /// and close failures or exceptions return 4219.
        /// </summary>
        public VmRestoreOperationResult PowerOff(CVirtualMachine vm)
        {
            if (vm == null) return Failed("target VM is required");
            var login = Login();
            // Returning here, before the try block, keeps the finally from calling Close on a
            // session that was never opened.
            if (!login.Item1 || login.Item3 == null) return VmRestoreOperationResult.Failed(4270, Safe(login.Item2));
            try
            {
                var result = login.Item3.CloseVM(vm.GetVmMorValue(), vm.m_strName);
                return result.Item1 == 0 ? VmRestoreOperationResult.Succeeded() : VmRestoreOperationResult.Failed(4219, Safe(result.Item2));
            }
            catch (Exception ex)
            {
                return VmRestoreOperationResult.Failed(4219, Safe(ex.GetType().Name + ": " + ex.Message));
            }
            finally { login.Item3.Close(); }
        }

        /// <summary>
        /// Returns the logical IDs of the disks the task owns and of those whose files it created.
        /// The owned set is filled only on full success. On failure the partial sets are returned,
        /// together with a flag that says whether the created disks may be deleted.
        /// </summary>
        public FreeSshExistVmPrepareResult PrepareTargetVm(FreeSshExistVmPrepareRequest request)
        {
            var vm = request == null ? null : request.TargetVm;
            var configuration = request == null ? null : request.Configuration;
            var reconcilePlan = request == null ? null : request.ReconcilePlan;
            var versionDecision = request == null ? null : request.VersionDecision;
            // A null request yields CancellationToken.None, but it then fails the input check
            // below anyway.
            var cancel = request == null ? CancellationToken.None : request.CancellationToken;
            if (vm == null || configuration == null || !configuration.Success || reconcilePlan == null ||
                versionDecision == null || !versionDecision.Success)
            {
                return FreeSshExistVmPrepareResult.Failed(ConfigError, "FreeSSH configuration inputs are required.", null, null, false);
            }

            // The VMX path comes from the inventory configuration. A datastore-style path such as
            // "[ds1] vm/vm.vmx" becomes "/vmfs/volumes/ds1/vm/vm.vmx".
            var config = ReadConfig(vm);
            var remotePath = RemoteVmxPath(config);
            if (string.IsNullOrWhiteSpace(remotePath))
            {
                return FreeSshExistVmPrepareResult.Failed(ConfigError, "target VMX path is unavailable", null, null, false);
            }
            // These four values track progress for ApplyFailed. firstRemoteMutation adds a
            // manual-inspection warning once the VMX on the host has been rewritten.
            // taskResourcesSafe is true only while the detached VMX is in place and references no
            // task-created disk.
            var owned = new HashSet<string>(StringComparer.Ordinal);
            var createdBackings = new HashSet<string>(StringComparer.Ordinal);
            var firstRemoteMutation = false;
            var taskResourcesSafe = false;
            try
            {
                using (var transport = CreateTransport())
                {
                    var gateway = new RestoreSshCommandGateway(
                        transport, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(5), null);
                    var connect = gateway.Connect(cancel);
                    if (!connect.Success) return ApplyFailed(connect.Message, owned, createdBackings, firstRemoteMutation, taskResourcesSafe);

                    string currentVmx = null;
                    // The current host VMX is read only when the version decision needs it.
                    // Otherwise null is passed to the selector.
                    if (FreeSshVmxBaseSelector.RequiresCurrentVmx(versionDecision))
                    {
                        var current = gateway.ReadVmxBySSH(remotePath, cancel);
                        if (!current.Success) return ApplyFailed(current.Message, owned, createdBackings, firstRemoteMutation, taskResourcesSafe);
                        currentVmx = DecodeVmx(current.Content);
                    }
                    var selection = FreeSshVmxBaseSelector.Select(versionDecision, configuration.SourceVmxContents, currentVmx);
                    if (!selection.Success)
                        return ApplyFailed(selection.ErrorCode + ": " + selection.ErrorMessage, owned, createdBackings, firstRemoteMutation, taskResourcesSafe);

                    var assembly = new FreeSshExistVmVmxBuilder().Build(
                        selection.Contents, configuration, reconcilePlan, config);
                    if (!assembly.Success)
                        return ApplyFailed(assembly.ErrorCode + ": " + assembly.ErrorMessage,
                            owned, createdBackings, firstRemoteMutation, taskResourcesSafe);

                    // The managed object value must be an integer VM ID for the reload commands. A
                    // non-numeric value fails here, before anything on the host changes.
                    int vmId;
                    if (!int.TryParse(vm.GetVmMorValue(), out vmId))
                    {
                        return ApplyFailed("target VMID is invalid", owned, createdBackings, firstRemoteMutation, taskResourcesSafe);
                    }
                    // The list is materialized here, before any remote write. Each disk's path is
                    // the plan action's TargetDescriptorPath when that is non-blank, otherwise the
                    // desired disk's SourcePath. Unrecognized provisioning formats fall back to
                    // "thin".
                    var pendingDisks = reconcilePlan.Desired.Disks.Select(disk =>
                    {
                        var action = reconcilePlan.Actions.FirstOrDefault(x =>
                            x.DeviceKind == ExistVmDeviceKind.Disk &&
                            StringComparer.Ordinal.Equals(x.LogicalId, disk.LogicalId));
                        var descriptor = action != null && !string.IsNullOrWhiteSpace(action.TargetDescriptorPath)
                            ? action.TargetDescriptorPath
                            : disk.SourcePath;
                        return new FreeSshExistVmDisk
                        {
                            LogicalId = disk.LogicalId,
                            SizeKilobytes = disk.SizeKilobytes,
                            DiskType = DiskFormat(disk.ProvisioningFormat),
                            RemotePath = ToRemotePath(descriptor)
                        };
                    }).ToList();

                    // The detached VMX is written first so that disk files can be created while no
                    // loaded configuration references them.
                    var detach = gateway.ReplaceVmxAtomicallyBySSH(
                        EncodeVmx(assembly.DetachedVmxContents), remotePath, cancel);
                    if (!detach.Success)
                        return ApplyFailed(detach.Message, owned, createdBackings, firstRemoteMutation, taskResourcesSafe);
                    firstRemoteMutation = true;
                    taskResourcesSafe = true;

                    var reloadDetached = gateway.ReloadVMBySSH(vmId, cancel);
                    if (!reloadDetached.Success)
                        return ApplyFailed(reloadDetached.Message, owned, createdBackings, firstRemoteMutation, taskResourcesSafe);
                    var detached = gateway.ReadVmxBySSH(remotePath, cancel);
                    if (!detached.Success)
                        return ApplyFailed(detached.Message, owned, createdBackings, firstRemoteMutation, taskResourcesSafe);
                    // If the reloaded VMX still lists any virtual disk, the step stops before
                    // creating disks.
                    if (ExistVmRestoreVmxEditor.ContainsVirtualDisk(DecodeVmx(detached.Content)))
                        return ApplyFailed("Historical VMX disks remain after detach.",
                            owned, createdBackings, firstRemoteMutation, taskResourcesSafe);

                    foreach (var disk in pendingDisks)
                    {
                        // A successful test means the disk already exists, and it is left alone
                        // and not recorded as created. Exit status 1 is taken as "not found" and
                        // leads to creation. Any other failure aborts.
                        var existence = gateway.TestVirtualDiskExistsBySSH(disk.RemotePath, cancel);
                        if (existence.Success) continue;
                        if (existence.ExitStatus != 1)
                            return ApplyFailed(existence.Message, owned, createdBackings, firstRemoteMutation, taskResourcesSafe);
                        var create = gateway.CreateDiskBySSH(
                            disk.SizeKilobytes, disk.DiskType, disk.RemotePath, cancel);
                        if (!create.Success)
                            return ApplyFailed(create.Message, owned, createdBackings, firstRemoteMutation, taskResourcesSafe);
                        // Only disks created in this run are recorded, so DeleteTaskResources
                        // never touches pre-existing disk files.
                        createdBackings.Add(disk.LogicalId);
                    }
                    var finalReplace = gateway.ReplaceVmxAtomicallyBySSH(
                        EncodeVmx(assembly.FinalVmxContents), remotePath, cancel);
                    if (!finalReplace.Success)
                        return ApplyFailed(finalReplace.Message, owned, createdBackings, firstRemoteMutation, taskResourcesSafe);
                    // From here on the final VMX references the new disks, so a later failure
                    // reports them as unsafe to delete.
                    taskResourcesSafe = false;
                    var reloadFinal = gateway.ReloadVMBySSH(vmId, cancel);
                    if (!reloadFinal.Success)
                        return ApplyFailed(reloadFinal.Message, owned, createdBackings, firstRemoteMutation, taskResourcesSafe);
                    var final = gateway.ReadVmxBySSH(remotePath, cancel);
                    if (!final.Success)
                        return ApplyFailed(final.Message, owned, createdBackings, firstRemoteMutation, taskResourcesSafe);
                    // Validates the reloaded VMX lines against the configured guest OS and the
                    // hardware version chosen by the builder.
                    var validation = RestoreVmxPreflight.Validate(
                        VmxLines(DecodeVmx(final.Content)), configuration.VmxGuestOs, assembly.HardwareVersion);
                    if (!validation.Success)
                        return ApplyFailed(validation.ErrorCode + ": " + validation.ErrorMessage,
                            owned, createdBackings, firstRemoteMutation, taskResourcesSafe);
                    owned = new HashSet<string>(pendingDisks.Select(x => x.LogicalId), StringComparer.Ordinal);
                    return FreeSshExistVmPrepareResult.Succeeded(owned, createdBackings);
                }
            }
            catch (Exception ex)
            {
                // Exceptions keep whatever mutation and safety flags were reached, so the caller
                // gets the same cleanup guidance as for an explicit failure.
                return ApplyFailed(ex.GetType().Name + ": " + ex.Message, owned, createdBackings, firstRemoteMutation, taskResourcesSafe);
            }
        }

        public VirtualMachineConfigInfo ReadConfig(CVirtualMachine vm)
        {
            return ExistVmRestoreInventoryReader.ReadCurrentConfig(vm);
        }

        /// <summary>
        /// Binds each desired disk to the single current VirtualDisk whose normalized descriptor
        /// path equals the disk's target path. That path is chosen the same way as in
        /// PrepareTargetVm.
        /// </summary>
        public ExistVmDeviceBindingSet BuildTaskBindings(
            ExistVmReconcilePlan reconcilePlan, VirtualMachineConfigInfo current,
            ISet<string> taskOwnedLogicalIds, ISet<string> createdBackingLogicalIds)
        {
            var result = new ExistVmDeviceBindingSet();
            // A missing configuration or device list yields no devices, so no disk bindings are
            // produced.
            var devices = current == null || current.hardware == null || current.hardware.device == null
                ? new VirtualDevice[0] : current.hardware.device;
            var matcher = new ExistVmDeviceMatcher();
            var controllerKeys = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var controller in reconcilePlan.Desired.Controllers)
            {
                var match = matcher.MatchController(controller, devices.OfType<VirtualController>());
                if (match.State == ExistVmDeviceMatchState.Matched) controllerKeys[controller.LogicalId] = match.Device.key;
            }
            foreach (var desired in reconcilePlan.Desired.Disks)
            {
                var action = reconcilePlan.Actions.FirstOrDefault(x =>
                    x.DeviceKind == ExistVmDeviceKind.Disk &&
                    StringComparer.Ordinal.Equals(x.LogicalId, desired.LogicalId));
                var targetPath = action != null && !string.IsNullOrWhiteSpace(action.TargetDescriptorPath)
                    ? action.TargetDescriptorPath : desired.SourcePath;
                var disks = devices.OfType<VirtualDisk>()
                    .Where(x => StringComparer.Ordinal.Equals(
                        ExistVmDeviceMatcher.NormalizeDatastorePath(ExistVmDeviceMatcher.DiskDescriptorPath(x)),
                        ExistVmDeviceMatcher.NormalizeDatastorePath(targetPath)))
                    .ToList();
                // Zero or several matching devices leave that disk unbound rather than guessing
                // between candidates.
                if (disks.Count != 1) continue;
                var disk = disks[0];
                result.Items.Add(new ExistVmDeviceBinding
                {
                    LogicalId = desired.LogicalId, DeviceKind = ExistVmDeviceKind.Disk, DeviceKey = disk.key,
                    ControllerKey = disk.controllerKey,
                    UnitNumber = disk.unitNumberSpecified ? disk.unitNumber : desired.TargetUnitNumber,
                    BackingObjectId = ExistVmDeviceMatcher.BackingObjectId(disk),
                    Uuid = ExistVmDeviceMatcher.DiskUuid(disk),
                    DescriptorPath = ExistVmDeviceMatcher.DiskDescriptorPath(disk),
                    TaskOwned = taskOwnedLogicalIds != null && taskOwnedLogicalIds.Contains(desired.LogicalId),
                    BackingCreatedByTask = createdBackingLogicalIds != null && createdBackingLogicalIds.Contains(desired.LogicalId)
                });
            }
            return result;
        }

        /// <summary>
        /// Removes all snapshots over SSH and succeeds only if the client's own verification
        /// reports success. The VM ID must parse as an integer and the VMX path must be non-blank.
        /// </summary>
        public VmRestoreOperationResult CleanupSnapshots(CVirtualMachine vm)
        {
            var config = ReadConfig(vm);
            int vmId;
            if (vm == null || !int.TryParse(vm.GetVmMorValue(), out vmId) || string.IsNullOrWhiteSpace(RemoteVmxPath(config)))
                return Failed("target VM identity is unavailable");
            try
            {
                using (var transport = CreateTransport())
                {
                    var client = new EsxiExistVmRestoreSshClient(transport, RemoteVmxPath(config));
                    var verify = client.RemoveAllSnapshotsAndVerify(vmId);
                    return verify.Success ? VmRestoreOperationResult.Succeeded() : Failed(verify.Message);
                }
            }
            catch (Exception ex) { return Failed(ex.Message); }
        }

        /// <summary>
        /// Hands the reconcile plan, the current configuration and the bindings to
        /// FreeSshExtraDiskCleanup, which runs over one SSH transport. Its error code and message
        /// are folded into a single message under ConfigError.
        /// </summary>
        public VmRestoreOperationResult FinalizeDevices(CVirtualMachine vm, ExistVmReconcilePlan reconcilePlan, ExistVmDeviceBindingSet bindings)
        {
            var config = ReadConfig(vm);
            int vmId;
            if (config == null || vm == null || !int.TryParse(vm.GetVmMorValue(), out vmId))
                return Failed("final target VM configuration is unavailable");

            try
            {
                using (var transport = CreateTransport())
                {
                    var client = new EsxiExistVmRestoreSshClient(transport, RemoteVmxPath(config));
                    var cleanup = new FreeSshExtraDiskCleanup(client);
                    var result = cleanup.ExecuteReconcilePlan(vmId, reconcilePlan, config, bindings);
                    return result.Success ? VmRestoreOperationResult.Succeeded()
                        : Failed(result.ErrorCode + ": " + result.ErrorMessage);
                }
            }
            catch (Exception ex) { return Failed(ex.Message); }
        }

        /// <summary>
        /// Disables CBT and then reads its state back, so success needs both calls to succeed and
        /// the state to be Disabled. The error reported is the disable error first, then the read
        /// error, else 4217 "CBT remains enabled".
        /// </summary>
        public VmRestoreOperationResult ResetCbt(CVirtualMachine vm)
        {
            try
            {
                var boundary = EsxiBackupControlFactory.Create(true, _serviceUtil, _errorInfo);
                var disable = boundary.SetEnabled(vm, false);
                var state = boundary.ReadState(vm);
                return disable.Success && state.Success && state.State == EsxiCbtState.Disabled
                    ? VmRestoreOperationResult.Succeeded()
                    : VmRestoreOperationResult.Failed(!disable.Success ? disable.ErrorCode :
                        (!state.Success ? state.ErrorCode : 4217),
                        !disable.Success ? disable.ErrorMessage :
                        (!state.Success ? state.ErrorMessage : "CBT remains enabled"));
            }
            catch (Exception ex) { return VmRestoreOperationResult.Failed(4217, Safe(ex.Message)); }
        }

        /// <summary>
        /// A session with no created disk IDs has nothing to remove and succeeds without
        /// connecting. Deletion is not cancellable and stops at the first failed delete. Disks
        /// later in the set stay on the host in that case.
        /// </summary>
        public VmRestoreOperationResult DeleteTaskResources(FreeSshExistVmRestoreSession session)
        {
            if (session == null || session.FreePlan == null || session.CreatedBackingLogicalIds == null ||
                session.CreatedBackingLogicalIds.Count == 0) return VmRestoreOperationResult.Succeeded();
            try
            {
                using (var transport = CreateTransport())
                {
                    var gateway = new RestoreSshCommandGateway(
                        transport, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(5), null);
                    var connect = gateway.Connect(CancellationToken.None);
                    if (!connect.Success) return Failed(connect.Message);
                    foreach (var logicalId in session.CreatedBackingLogicalIds)
                    {
                        var action = session.FreePlan.ReconcilePlan.Actions.FirstOrDefault(x =>
                            x.DeviceKind == ExistVmDeviceKind.Disk &&
                            StringComparer.Ordinal.Equals(x.LogicalId, logicalId));
                        // Disks without a target descriptor path in the plan are skipped, because
                        // PrepareTargetVm would have created them at their source path instead.
                        if (action == null || string.IsNullOrWhiteSpace(action.TargetDescriptorPath)) continue;
                        var result = gateway.DeleteVirtualDiskBySSH(
                            ToRemotePath(action.TargetDescriptorPath), CancellationToken.None);
                        if (!result.Success) return Failed(result.Message);
                    }
                }
                return VmRestoreOperationResult.Succeeded();
            }
            catch (Exception ex) { return Failed(ex.Message); }
        }

        /// <summary>
        /// Each call builds a fresh transport on port 22 from the host address and credentials.
        /// Callers dispose it through using blocks.
        /// </summary>
        private RestoreSshTransport CreateTransport()
        {
            return new RestoreSshTransport(
                _serviceUtil.GetIpAddr(), 22, _serviceUtil.GetUserName(), _serviceUtil.GetPassword());
        }

        /// <summary>
        /// Item1 is success, Item2 the failure text and Item3 the web session, which the caller
        /// must Close.
        /// </summary>
        private Tuple<bool, string, IAmEsxiWeb> Login()
        {
            return AmEsxiWeb.Login(
                "https://" + _serviceUtil.GetIpAddr(), _serviceUtil.GetUserName(), _serviceUtil.GetPassword());
        }

        /// <summary>
        /// All PrepareTargetVm failures share ConfigError. The manual-inspection note is added only
        /// when the host VMX has already been rewritten.
        /// </summary>
        private static FreeSshExistVmPrepareResult ApplyFailed(
            string message, ISet<string> owned, ISet<string> createdBackings, bool remoteConfigurationChanged, bool taskResourcesSafeToDelete)
        {
            return FreeSshExistVmPrepareResult.Failed(
                ConfigError,
                Safe(message) + (remoteConfigurationChanged ? "; Target VM configuration may be incomplete; inspect the VMX and devices manually." : string.Empty),
                owned, createdBackings, taskResourcesSafeToDelete);
        }

        private static VmRestoreOperationResult Failed(string message)
        {
            return VmRestoreOperationResult.Failed(ConfigError, Safe(message));
        }

        /// <summary>
        /// Returns an empty string when the configuration or its file info is missing, which
        /// callers treat as an unavailable VMX path.
        /// </summary>
        private static string RemoteVmxPath(VirtualMachineConfigInfo config)
        {
            return config == null || config.files == null ? string.Empty : ToRemotePath(config.files.vmPathName);
        }

        /// <summary>
        /// "[ds1] a\b.vmdk" becomes "/vmfs/volumes/ds1/a/b.vmdk". A path without a bracket only has
        /// backslashes turned into slashes. A missing "]" or an empty "[]" gives close of 1 or less
        /// and returns an empty string.
        /// </summary>
        private static string ToRemotePath(string path)
        {
            var value = (path ?? string.Empty).Trim();
            if (!value.StartsWith("[", StringComparison.Ordinal)) return value.Replace('\\', '/');
            var close = value.IndexOf(']');
            if (close <= 1) return string.Empty;
            var store = value.Substring(1, close - 1).Trim();
            var rest = value.Substring(close + 1).Trim().Replace('\\', '/');
            return "/vmfs/volumes/" + store + "/" + rest;
        }
        /// <summary>
        /// Matching ignores case and surrounding spaces, so " EagerZeroedThick" becomes
        /// "eagerzeroedthick". Null or any other value becomes "thin".
        /// </summary>
        private static string DiskFormat(string value)
        {
            var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
            switch (normalized)
            {
                case "thin": case "zeroedthick": case "eagerzeroedthick": return normalized;
                default: return "thin";
            }
        }

        /// <summary>
        /// Null becomes empty before sanitizing, so every message passed back is non-null.
        /// </summary>
        private static string Safe(string value)
        {
            return EsxiBackupControlSanitizer.Sanitize(value ?? string.Empty);
        }

        /// <summary>
        /// UTF-8 without a byte order mark. Invalid characters throw instead of being replaced, and
        /// the callers' catch blocks turn that into a failure.
        /// </summary>
        private static byte[] EncodeVmx(string contents)
        {
            return new UTF8Encoding(false, true).GetBytes(contents ?? string.Empty);
        }

        /// <summary>
        /// Invalid UTF-8 bytes read from the host throw rather than decoding to replacement
        /// characters.
        /// </summary>
        private static string DecodeVmx(byte[] contents)
        {
            return new UTF8Encoding(false, true).GetString(contents ?? new byte[0]);
        }

        /// <summary>
        /// CRLF endings are normalized before splitting, so "a\r\nb\n" gives "a", "b" and a
        /// trailing empty line.
        /// </summary>
        private static string[] VmxLines(string contents)
        {
            return (contents ?? string.Empty).Replace("\r\n", "\n").Split(new[] { '\n' });
        }
    }

    /// <summary>
    /// Output of the VMX builder. It holds the detached text written first, the final text written
    /// after disks exist, and the hardware version used for validation. ErrorCode and ErrorMessage
    /// apply only when Success is false.
    /// </summary>
    internal sealed class FreeSshExistVmVmxBuildResult
    {
        internal bool Success { get; set; }
        internal string FinalVmxContents { get; set; }
        internal string DetachedVmxContents { get; set; }
        internal string HardwareVersion { get; set; }
        internal string ErrorCode { get; set; }
        internal string ErrorMessage { get; set; }
    }
}
