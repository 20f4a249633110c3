/*
 * Creates and registers a new VM on the host from a locally generated VMX over SSH. Provision
 * first validates the spec, builds VMX lines from the local source file, preflight-checks them and
 * writes them to a unique temporary directory. It then connects, creates the remote directory and
 * each disk, uploads the VMX, registers it and parses the VMID from the registervm output, then
 * passes it to the vmCreated callback. Fail removes the remote directory for failures after it was
 * created but before a positive VMID exists. The local directory is deleted on every path, and
 * trace writes never affect the outcome.
 */
namespace VMHelper.Restore
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Threading;
    using System.Runtime.CompilerServices;

    internal sealed class VmxRegistrationFlow : IRestoreSshVmCreationFlow
    {
        private readonly RestoreSshCommandGateway _gateway;
        private readonly IRestoreTraceSink _traceSink;

        internal VmxRegistrationFlow(
            RestoreSshCommandGateway gateway,
            IRestoreTraceSink traceSink)
        {
            _gateway = gateway
                ?? throw new ArgumentNullException(nameof(gateway));
            _traceSink = traceSink;
        }

        public RestoreSshProvisioningResult Provision(
            RestoreSshVmSpec spec,
            RestoreSshVmCreatedCallback vmCreated,
            CancellationToken cancellationToken)
        {
            if (spec == null)
            {
                throw new ArgumentNullException(nameof(spec));
            }

            if (vmCreated == null)
            {
                throw new ArgumentNullException(nameof(vmCreated));
            }

            // These flags are read by the catch and finally blocks to choose the failure stage,
            // decide on rollback and pick the final trace event.
            var vmId = 0;
            var directoryCreated = false;
            var registered = false;
            string localDirectory = null;
            var eventContext = new RestoreV3EventContext(spec.LogContext?.TaskId, "direct-vmx-registration");
            Trace(eventContext, "enter");
            try
            {
                // Validation, building and preflight run before any SSH call, so an exception here
                // maps to CreateDirectory and no remote cleanup is attempted.
                RestoreSshVmSpecValidator.ValidateDirectVmx(spec);
                var generated = RestoreVmxBuilder.Build(
                    File.ReadAllLines(spec.LocalSourceVmxPath),
                    spec);
                var preflight = RestoreVmxPreflight.Validate(
                    generated,
                    spec);
                if (!preflight.Success)
                {
                    throw new InvalidOperationException(
                        preflight.ErrorCode + ": " + preflight.ErrorMessage);
                }

                // A fresh GUID folder per call keeps concurrent provisioning runs from sharing
                // restore.vmx; the finally block removes it.
                localDirectory = Path.Combine(
                    Path.GetTempPath(),
                    "DortavikRestoreSsh",
                    Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(localDirectory);
                var localVmx = Path.Combine(localDirectory, "restore.vmx");
                File.WriteAllLines(localVmx, generated);
                Trace(CreateEventContext(eventContext, "vmx-generate"), "success");

                var connected = _gateway.Connect(cancellationToken);
                if (!connected.Success)
                {
                    // directoryCreated is still false here, so Fail returns without touching the
                    // host.
                    return Fail(connected, spec, directoryCreated, vmId, eventContext);
                }

                var directory = _gateway.CreateDirectoryBySSH(
                    spec.RemoteDirectoryPath,
                    cancellationToken);
                if (!directory.Success)
                {
                    // This failure is returned without Fail, so no remote removal is attempted for
                    // a directory that was not confirmed.
                    return RestoreSshProvisioningResult.Failed(directory, vmId);
                }

                // From here until a VMID exists, every failure routed through Fail also removes
                // the remote directory.
                directoryCreated = true;
                // Disks are created in spec order with their index passed to the gateway; the
                // first failure stops the loop.
                for (var diskIndex = 0;
                    diskIndex < spec.Disks.Count;
                    diskIndex++)
                {
                    var disk = spec.Disks[diskIndex];
                    var createDisk = _gateway.CreateDiskBySSH(
                        disk.SizeKilobytes,
                        disk.DiskType,
                        disk.RemotePath,
                        cancellationToken,
                        diskIndex);
                    if (!createDisk.Success)
                    {
                        return Fail(createDisk, spec, directoryCreated, vmId, eventContext);
                    }
                }

                var upload = _gateway.UploadVmxBySSH(
                    localVmx,
                    spec.RemoteVmxPath,
                    cancellationToken);
                if (!upload.Success)
                {
                    return Fail(upload, spec, directoryCreated, vmId, eventContext);
                }

                var register = _gateway.RegisterVMBySSH(
                    spec.RemoteVmxPath,
                    cancellationToken);
                if (!register.Success)
                {
                    return Fail(register, spec, directoryCreated, vmId, eventContext);
                }

                // The trimmed standard output must be a positive integer: "42\n" gives 42, while
                // empty text or "0" fails at the RegisterVm stage. VMID 0 is passed on, so the
                // remote directory is still rolled back.
                if (!int.TryParse(
                        register.StandardOutput.Trim(),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out vmId) || vmId <= 0)
                {
                    TraceVmId(CreateEventContext(eventContext, "vm-identity-validate"), false, 0);
                    return Fail(
                        RestoreSshResult.Failed(
                            RestoreSshStage.RegisterVm,
                            "registervm returned an invalid VMID"),
                        spec,
                        directoryCreated,
                        0,
                        eventContext);
                }

                // The callback runs before registered is set. If it throws, vmId is already
                // positive, so the catch keeps the directory and the final trace reads "failed".
                vmCreated(vmId, eventContext);
                TraceVmId(CreateEventContext(eventContext, "vm-identity-validate"), true, vmId);
                registered = true;
                return RestoreSshProvisioningResult.Succeeded(
                    vmId,
                    RestoreSshStage.RegisterVm);
            }
            catch (OperationCanceledException)
            {
                // Cancellation at any step is reported as Cancelled at the Command stage; rollback
                // still follows directoryCreated and vmId.
                return Fail(
                    RestoreSshResult.Cancelled(RestoreSshStage.Command),
                    spec,
                    directoryCreated,
                    vmId,
                    eventContext);
            }
            catch (Exception ex)
            {
                // Exceptions are mapped to UploadConfig once the directory exists and to CreateDirectory
                // before that, even when they come from other steps.
                var stage = directoryCreated
                    ? RestoreSshStage.UploadConfig
                    : RestoreSshStage.CreateDirectory;
                return Fail(
                    RestoreSshResult.Failed(stage, Sanitize(ex.Message)),
                    spec,
                    directoryCreated,
                    vmId,
                    eventContext);
            }
            finally
            {
                // Local cleanup errors are swallowed so they cannot replace the result being
                // returned.
                if (!string.IsNullOrEmpty(localDirectory))
                {
                    try
                    {
                        if (Directory.Exists(localDirectory))
                        {
                            Directory.Delete(localDirectory, true);
                        }
                    }
                    catch
                    {
                    }
                }

                // "success" is traced only when the code reaches the end of registration; every
                // other exit traces "failed".
                Trace(eventContext, registered ? "success" : "failed");
            }
        }

        /// <summary>
        /// Returns the primary failure unchanged unless the directory was created here and no VMID
        /// exists. Cleanup uses CancellationToken.None, so it still runs after cancellation. A
        /// cleanup failure is added as a second message while the primary result is kept.
        /// </summary>
        private RestoreSshProvisioningResult Fail(
            RestoreSshResult primary,
            RestoreSshVmSpec spec,
            bool directoryOwned,
            int vmId,
            RestoreV3EventContext eventContext)
        {
            if (!directoryOwned || vmId > 0)
            {
                return RestoreSshProvisioningResult.Failed(primary, vmId);
            }

            RestoreSshCommandResult cleanup;
            try
            {
                cleanup = _gateway.RemoveDirectoryBySSH(
                    spec.RemoteDirectoryPath,
                    CancellationToken.None);
            }
            catch (Exception ex)
            {
                Trace(CreateEventContext(eventContext, "directory-delete"), "failed");
                return RestoreSshProvisioningResult.Failed(
                    primary,
                    vmId,
                    "pre-registration cleanup failed at stage Rollback: "
                        + Sanitize(ex.Message));
            }

            Trace(CreateEventContext(eventContext, "directory-delete"), cleanup.Success ? "success" : "failed");
            if (cleanup.Success)
            {
                return RestoreSshProvisioningResult.Failed(primary, vmId);
            }

            return RestoreSshProvisioningResult.Failed(
                primary,
                vmId,
                "pre-registration cleanup failed at stage Rollback: "
                    + Sanitize(cleanup.Message));
        }

        /// <summary>
        /// Maps event names to records: "enter" to a call record, "success" or "failed" to a return
        /// record with code "0" or "1", and any other name to a diagnostic carrying a state field.
        /// Names ending in "-failed" get code "1". Caller attributes supply the member, file and
        /// line, and exceptions are swallowed.
        /// </summary>
        private void Trace(RestoreV3EventContext eventContext, string eventName,
            [CallerMemberName] string functionName = "", [CallerFilePath] string sourceFile = "", [CallerLineNumber] int sourceLine = 0)
        {
            if (_traceSink == null) return;
            try
            {
                // A null context falls back to the gateway's log context for the task id.
                var taskId = eventContext?.TaskId ?? _gateway.LogContext?.TaskId;
                var child = eventContext ?? new RestoreV3EventContext(taskId, "direct-vmx-registration");
                var message = eventName == "enter"
                    ? RestoreStageLog.FormatCall(functionName, null, child, RestoreStageLog.Field("mode", "DirectVmx"))
                    : eventName == "success" || eventName == "failed"
                        ? RestoreStageLog.FormatReturn(functionName, null, child, eventName == "success", eventName == "success" ? "success" : "failed", eventName == "success" ? "0" : "1", RestoreStageLog.Field("mode", "DirectVmx"))
                        : RestoreStageLog.FormatDiagnostic(functionName, null, child, eventName.EndsWith("-failed", StringComparison.Ordinal) ? "1" : null, RestoreStageLog.Field("mode", "DirectVmx"), RestoreStageLog.Field("state", eventName));
                if (!string.IsNullOrWhiteSpace(message)) _traceSink.Write(message, sourceFile, sourceLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes a return record that carries the VMID as a field, with code "0" on success and
        /// "1" on failure.
        /// </summary>
        private void TraceVmId(RestoreV3EventContext eventContext, bool success, int vmId,
            [CallerMemberName] string functionName = "", [CallerFilePath] string sourceFile = "", [CallerLineNumber] int sourceLine = 0)
        {
            if (_traceSink == null) return;
            try
            {
                _traceSink.Write(
                    RestoreStageLog.FormatReturn(functionName, null, eventContext, success, success ? "success" : "failed", success ? "0" : "1", RestoreStageLog.Field("vmid", vmId)),
                    sourceFile,
                    sourceLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The child shares the parent's task id and attempt and differs only in its event name; a
        /// null parent gives null ids.
        /// </summary>
        private static RestoreV3EventContext CreateEventContext(RestoreV3EventContext parent, string eventName)
        {
            return new RestoreV3EventContext(parent?.TaskId, eventName, parent?.Attempt);
        }

        /// <summary>
        /// Flattens CR and LF to spaces and truncates to 512 characters, so a 600-character message
        /// keeps its first 512.
        /// </summary>
        private static string Sanitize(string message)
        {
            var normalized = (message ?? string.Empty)
                .Replace("\r", " ")
                .Replace("\n", " ");
            return normalized.Length <= 512
                ? normalized
                : normalized.Substring(0, 512);
        }
    }
}
