/*
 * Provisions a VM over SSH by first creating a placeholder VM that reports a numeric id, then
 * reshaping it to match the spec. The VMX is downloaded into a per-call temp directory, rewritten
 * from the spec, uploaded and reloaded. The placeholder's default disk is then removed, and each
 * spec disk is created and attached. Every gateway call is checked, and the first failure returns
 * a failed result carrying whatever VM id is known so far. The callback fires as soon as the id is
 * parsed, so the caller learns of a registered VM even when later steps fail. A finally block
 * removes the temp directory and writes a "failed" trace for any early return that did not already
 * trace an outcome.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace VMHelper.Restore
{
    internal sealed class DummyVmCreationFlow : IRestoreSshVmCreationFlow
    {
        /// <summary>
        /// Cap on exception messages placed into failed results by Sanitize; longer text is cut to
        /// its first 512 characters.
        /// </summary>
        private const int MaximumDiagnosticCharacters = 512;

        private readonly RestoreSshCommandGateway _gateway;
        private readonly IRestoreTraceSink _traceSink;

        internal DummyVmCreationFlow(RestoreSshCommandGateway gateway, IRestoreTraceSink traceSink)
        {
            _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
            // The sink may be null, in which case Trace returns without writing anything.
            _traceSink = traceSink;
        }

        public RestoreSshProvisioningResult Provision(RestoreSshVmSpec spec, RestoreSshVmCreatedCallback vmCreated, CancellationToken cancellationToken)
        {
            if (spec == null)
            {
                throw new ArgumentNullException(nameof(spec));
            }
            if (vmCreated == null)
            {
                throw new ArgumentNullException(nameof(vmCreated));
            }

            // Stays 0 until the create step parses an id, so failures before that report 0. Trace
            // leaves the vmid field empty for any id that is not positive.
            var vmId = 0;
            string tempDirectory = null;
            // Set once a terminal event (success, canceled, exception) is traced, so the finally
            // block adds "failed" only for early returns after an unsuccessful step.
            var traced = false;
            var eventContext = new RestoreV3EventContext(spec.LogContext == null ? (int?)null : spec.LogContext.TaskId, "legacy-dummy-vm-creation");
            Trace(eventContext, "enter", vmId);
            try
            {
                var connect = _gateway.Connect(cancellationToken);
                if (!connect.Success)
                {
                    return RestoreSshProvisioningResult.Failed(connect, vmId);
                }

                // The create command must print the new VM id as a bare integer on standard
                // output; it is parsed below.
                var create = _gateway.CreateDummyVMBySSH(spec.VmDirectoryName, spec.RemoteVmxPath, cancellationToken);
                if (!create.Success)
                {
                    return RestoreSshProvisioningResult.Failed(create, vmId);
                }

                // Trim strips surrounding whitespace, so "42\n" parses to 42. Non-numeric output,
                // or a value of 0 or less, fails the CreateVm stage with id 0 regardless of what
                // was parsed.
                if (!int.TryParse(create.StandardOutput.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out vmId) || vmId <= 0)
                {
                    return RestoreSshProvisioningResult.Failed(RestoreSshStage.CreateVm, "createdummyvm returned an invalid VMID", 0);
                }

                // The callback runs before any later step; an exception thrown from it is caught
                // below and reported as a Command-stage failure.
                vmCreated(vmId, eventContext);
                Trace(eventContext, "registered", vmId);

                // A fresh GUID in "N" format (32 hex digits, no hyphens) gives each call its own
                // subdirectory, so concurrent provisions never share a local VMX file.
                tempDirectory = Path.Combine(Path.GetTempPath(), "DortavikRestoreSsh", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDirectory);
                var localVmx = Path.Combine(tempDirectory, "restore.vmx");
                var download = _gateway.DownloadVmxBySSH(spec.RemoteVmxPath, localVmx, cancellationToken);
                if (!download.Success)
                {
                    return RestoreSshProvisioningResult.Failed(download, vmId);
                }

                // The downloaded lines pass through RestoreVmxEditor.Apply with the spec and
                // overwrite the local copy. The order download, edit, upload, reload means the
                // reload runs after the edited file is back at RemoteVmxPath.
                File.WriteAllLines(localVmx, RestoreVmxEditor.Apply(File.ReadAllLines(localVmx), spec));
                var upload = _gateway.UploadVmxBySSH(localVmx, spec.RemoteVmxPath, cancellationToken);
                if (!upload.Success)
                {
                    return RestoreSshProvisioningResult.Failed(upload, vmId);
                }

                var reload = _gateway.ReloadVMBySSH(vmId, cancellationToken);
                if (!reload.Success)
                {
                    return RestoreSshProvisioningResult.Failed(reload, vmId);
                }

                // The placeholder disk name is derived from the VMX path, e.g.
                // "/vmfs/volumes/ds1/vm/vm.vmx" becomes "/vmfs/volumes/ds1/vm/vm.vmdk".
                // ChangeExtension throws on a non-.vmx path, and the general catch turns that into
                // a failed result.
                var defaultDisk = ChangeExtension(spec.RemoteVmxPath, ".vmdk");
                var destroy = _gateway.RemoveDefaultDiskBySSH(vmId, defaultDisk, cancellationToken);
                if (!destroy.Success)
                {
                    return RestoreSshProvisioningResult.Failed(destroy, vmId);
                }

                // Same base name with "-flat.vmdk", e.g. ".../vm-flat.vmdk"; the descriptor and
                // flat file are both passed for deletion.
                var defaultFlat = ChangeExtension(spec.RemoteVmxPath, "-flat.vmdk");
                var delete = _gateway.DeleteDefaultDiskFilesBySSH(defaultDisk, defaultFlat, cancellationToken);
                if (!delete.Success)
                {
                    return RestoreSshProvisioningResult.Failed(delete, vmId);
                }

                // Disks are created and attached one at a time in spec order. The first failure
                // stops the loop and leaves earlier disks in place. An unsupported disk type
                // throws from NormalizeDiskType and is reported through the general catch.
                foreach (var disk in spec.Disks)
                {
                    var diskType = NormalizeDiskType(disk.DiskType);
                    var createDisk = _gateway.CreateDiskBySSH(disk.SizeKilobytes, diskType, disk.RemotePath, cancellationToken);
                    if (!createDisk.Success)
                    {
                        return RestoreSshProvisioningResult.Failed(createDisk, vmId);
                    }

                    var attach = _gateway.AttachDiskBySSH(vmId, disk.RemotePath, disk.BusNumber, disk.UnitNumber, cancellationToken);
                    if (!attach.Success)
                    {
                        return RestoreSshProvisioningResult.Failed(attach, vmId);
                    }
                }

                Trace(eventContext, "success", vmId);
                traced = true;
                return RestoreSshProvisioningResult.Succeeded(vmId);
            }
            catch (OperationCanceledException)
            {
                Trace(eventContext, "canceled", vmId);
                traced = true;
                return RestoreSshProvisioningResult.Failed(RestoreSshResult.Cancelled(RestoreSshStage.Command), vmId);
            }
            catch (Exception ex)
            {
                Trace(eventContext, "exception", vmId);
                traced = true;
                return RestoreSshProvisioningResult.Failed(RestoreSshStage.Command, Sanitize(ex.Message), vmId);
            }
            finally
            {
                // Runs on every exit path. tempDirectory is still null if the failure came before
                // it was created, and deletion errors are swallowed so they cannot replace the
                // returned result.
                if (!string.IsNullOrEmpty(tempDirectory))
                {
                    try
                    {
                        if (Directory.Exists(tempDirectory))
                        {
                            Directory.Delete(tempDirectory, true);
                        }
                    }
                    catch
                    {
                    }
                }

                if (!traced)
                {
                    Trace(eventContext, "failed", vmId);
                }
            }
        }

        /// <summary>
        /// Chooses the record type by event name. "enter" gives a call record. "success",
        /// "canceled", "exception" and "failed" give a return record with code "0", "4300" or "1"
        /// ("1" for both exception and failed). Any other name, such as "registered", gives a
        /// diagnostic. The caller-info parameters are filled from the call site, so records point
        /// at Provision. Formatting errors and blank messages are dropped, so tracing never changes
        /// the provisioning outcome.
        /// </summary>
        private void Trace(RestoreV3EventContext eventContext, string eventName, int vmId,
            [CallerMemberName] string functionName = "", [CallerFilePath] string sourceFile = "", [CallerLineNumber] int sourceLine = 0)
        {
            if (_traceSink == null)
            {
                return;
            }

            try
            {
                var txn = RestoreStageLog.Field("mode", "LegacyDummyVm");
                var message = eventName == "enter"
                    ? RestoreStageLog.FormatCall(functionName, null, eventContext, txn)
                    : (eventName == "success" || eventName == "canceled" || eventName == "exception" || eventName == "failed"
                        ? RestoreStageLog.FormatReturn(functionName, null, eventContext, eventName == "success",
                            eventName == "success" ? "success" : "failed",
                            eventName == "success" ? "0" : eventName == "canceled" ? "4300" : "1", txn,
                            RestoreStageLog.Field("state", eventName), RestoreStageLog.Field("vmid", vmId > 0 ? vmId.ToString(CultureInfo.InvariantCulture) : null))
                        : RestoreStageLog.FormatDiagnostic(functionName, null, eventContext, null, txn,
                            RestoreStageLog.Field("state", eventName), RestoreStageLog.Field("vmid", vmId > 0 ? vmId.ToString(CultureInfo.InvariantCulture) : null)));
                if (string.IsNullOrWhiteSpace(message))
                {
                    return;
                }
                _traceSink.Write(message, sourceFile, sourceLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Trims and lowercases before matching, so " Thin " becomes "thin". Null becomes empty and
        /// is rejected like any other unknown type.
        /// </summary>
        private static string NormalizeDiskType(string diskType)
        {
            var value = (diskType ?? string.Empty).Trim().ToLowerInvariant();
            if (value == "thin" || value == "zeroedthick" || value == "eagerzeroedthick")
            {
                return value;
            }
            throw new InvalidOperationException("unsupported disk type");
        }

        /// <summary>
        /// The ".vmx" check ignores case, and only the last four characters are replaced: "A.VMX"
        /// with ".vmdk" gives "A.vmdk".
        /// </summary>
        private static string ChangeExtension(string path, string replacement)
        {
            if (string.IsNullOrWhiteSpace(path) || !path.EndsWith(".vmx", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("remote VMX path is invalid");
            }

            return path.Substring(0, path.Length - ".vmx".Length) + replacement;
        }

        /// <summary>
        /// Replaces CR and LF with spaces so the message stays on one line, then truncates to
        /// MaximumDiagnosticCharacters; null becomes an empty string.
        /// </summary>
        private static string Sanitize(string message)
        {
            var value = (message ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            return value.Length <= MaximumDiagnosticCharacters
                ? value : value.Substring(0, MaximumDiagnosticCharacters);
        }
    }
}
