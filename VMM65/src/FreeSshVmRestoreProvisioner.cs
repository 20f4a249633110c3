/*
 * Restores a virtual machine on an ESXi host over SSH. The provisioner first checks that the
 * execution plan is ready. It then compiles the plan into a VM spec, hands the spec to the SSH
 * client and turns the returned VM id into a CVirtualMachine through the injected delegate. A
 * lease collects the rollback work: disposal of the SSH client and, once a VM id is known,
 * destroying that VM and deleting its directory, with the directory registered as dependent on the
 * VM. After the call trace is written, every return from Provision passes through
 * FinishProvisioning, which writes the return trace. The compiler class maps the resolved hardware
 * plan to controller, disk, network, CD-ROM and boot-order specs in ordinal logical-id order, plus
 * raw vmx config lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using VMHelper;
using VMHelper.Logging;
using VMHelper.Restore;

namespace VMM65
{
    /// <summary>
    /// Provider for the FreeSsh restore kind. It compiles the plan, drives the SSH client and
    /// materializes the VM, and it hands all cleanup to the lease it returns.
    /// </summary>
    internal sealed class FreeSshVmRestoreProvisioner : IVmRestoreProvisioner
    {
        /// <summary>
        /// The lease registers this client's Dispose as a release action, so the lease's holder
        /// ends the client's lifetime, not this class.
        /// </summary>
        private readonly IEsxiRestoreSshClient _sshClient;
        /// <summary>
        /// Receives the VM id from the SSH result and the target inventory name, and returns the
        /// materialized VM. A null return or an exception makes provisioning fail.
        /// </summary>
        private readonly Func<int, string, CVirtualMachine> _materializeVirtualMachine;
        /// <summary>
        /// Optional. Every trace helper skips the observer when this is null and ignores exceptions
        /// it throws.
        /// </summary>
        private readonly IRestoreLogObserver _observer;
        /// <summary>
        /// Provision sets this on each call. The rollback closures read it when they run later, so
        /// they see whatever context the most recent Provision call stored.
        /// </summary>
        private RestoreV3LogContext _logContext;

        /// <summary>
        /// Same as the three-argument constructor with no observer, so traces go only to CLog.
        /// </summary>
        internal FreeSshVmRestoreProvisioner(IEsxiRestoreSshClient sshClient, Func<int, string, CVirtualMachine> materializeVirtualMachine)
            : this(sshClient, materializeVirtualMachine, null)
        {
        }

        internal FreeSshVmRestoreProvisioner(
            IEsxiRestoreSshClient sshClient,
            Func<int, string, CVirtualMachine> materializeVirtualMachine,
            IRestoreLogObserver observer)
        {
            // Both dependencies are required and are checked at construction, so later code never
            // tests them for null.
            _sshClient = sshClient ?? throw new ArgumentNullException("sshClient");
            _materializeVirtualMachine = materializeVirtualMachine ?? throw new ArgumentNullException("materializeVirtualMachine");
            _observer = observer;
        }

        public VmRestoreProviderKind ProviderKind
        {
            get { return VmRestoreProviderKind.FreeSsh; }
        }

        public string ProviderName
        {
            get { return "FreeSsh"; }
        }

        /// <summary>
        /// Steps run in order: validate the plan, trace the call, compile the spec, run SSH
        /// provisioning, register rollback resources, then materialize. Each failure after the
        /// trace maps to a Failed or Cancelled result that carries the same lease, so the caller
        /// can still roll back whatever was created.
        /// </summary>
        public VmRestoreProvisioningResult Provision(VmRestoreExecutionPlan execution, CancellationToken cancellationToken)
        {
            // The lease is created before validation so that even the earliest failure returns
            // one, though at that point it holds nothing to release.
            var lease = new VmRestoreProvisioningLease(_observer);
            // These two early rejections return directly, without going through
            // FinishProvisioning, so no call or return trace is written for them.
            if (execution == null || execution.State != VmRestoreExecutionPlanState.Ready)
            {
                return VmRestoreProvisioningResult.Failed(
                    4218,
                    "[FreeSshProvisioner] restore execution plan is not ready",
                    lease);
            }

            var target = execution.Target;
            if (target == null)
            {
                return VmRestoreProvisioningResult.Failed(
                    4218,
                    "[FreeSshProvisioner] restore execution plan target is unavailable",
                    lease);
            }
            // Stored on the instance because DestroyVmForRollback and DeleteDirectoryForRollback
            // need the task id later, outside this method.
            _logContext = execution.LogContext;
            // The task id is null when the plan has no log context. The same event context ties
            // together the call trace, the resources and the return trace.
            var provisioningEvent = new RestoreV3EventContext(_logContext == null ? (int?)null : _logContext.TaskId, "vm-provisioning", null);
            TraceCall(provisioningEvent);

            lease.NvramAction = execution.NvramAction;
            // Registered before any SSH work, so the client is released through the lease on every
            // path that follows, including failures.
            lease.RegisterRelease(_sshClient.Dispose);

            var vmRegistered = false;
            RestoreSshVmCreatedCallback vmCreated = (vmId, createEvent) =>
            {
                if (vmRegistered) return;
                vmRegistered = true;
                var vmResourceId = "vmid:" + vmId;
                var remoteDirectoryPath = target.RemoteDirectoryPath;
                var directoryResourceId = "directory:" + remoteDirectoryPath;
                // The VM resource uses the create event if the client supplied one, otherwise the
                // provisioning event. Its cleanup calls DestroyVm with that id.
                lease.RegisterResource(
                    vmResourceId,
                    "vm",
                    vmId.ToString(CultureInfo.InvariantCulture),
                    new string[0],
                    createEvent ?? provisioningEvent,
                    token => DestroyVmForRollback(vmId, token));
                // The directory resource lists the VM resource id as its dependency, and its
                // cleanup deletes the target's remote directory path, which the closure captured.
                lease.RegisterResource(
                    directoryResourceId,
                    "directory",
                    remoteDirectoryPath,
                    new[] { vmResourceId },
                    provisioningEvent,
                    token => DeleteDirectoryForRollback(remoteDirectoryPath, token));
            };

            // Tells the catch block whether the exception came from compiling or from SSH
            // provisioning, which picks the failure step name and whether a transport failure is
            // recorded.
            var compileApplied = false;
            var compileWatch = Stopwatch.StartNew();
            Stopwatch createWatch = null;
            RestoreSshProvisioningResult ssh;
            RestoreSshVmSpec spec;
            try
            {
                // Compile throws InvalidOperationException on an unresolved plan, a missing
                // controller, a bad boot entry or a guest OS that cannot be resolved. Those
                // exceptions land in the general catch with compileApplied still false.
                spec = new FreeSshHardwarePlanCompiler().Compile(execution);
                spec.ProvisioningEventContext = provisioningEvent;
                compileWatch.Stop();
                // Read again here only to put device counts in the success log. Compile has
                // already required the same resolved plan.
                var compiledPlan = execution.RequireResolvedHardwarePlan();
                CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Restore.Completed(
                    "configuration-compile",
                    "success",
                    0,
                    null,
                    null,
                    compileWatch.ElapsedMilliseconds,
                    new[]
                    {
                        VMHelper.Logging.V3LogField.Value("provider", "FreeSsh"),
                        VMHelper.Logging.V3LogField.Value("controllerCount", compiledPlan.Controllers.Count),
                        VMHelper.Logging.V3LogField.Value("diskCount", compiledPlan.Disks.Count),
                        VMHelper.Logging.V3LogField.Value("networkCount", compiledPlan.Networks.Count),
                        VMHelper.Logging.V3LogField.Value("cdromCount", compiledPlan.Cdroms.Count)
                    },
                    null).ToString());
                compileApplied = true;
                createWatch = Stopwatch.StartNew();
                ssh = _sshClient.Provision(spec, vmCreated, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return FinishProvisioning(provisioningEvent, VmRestoreProvisioningResult.Cancelled(lease));
            }
            catch (Exception ex)
            {
                CFunLog.SetFailureStep(VMHelper.Logging.V3StructuredLog.Restore.Completed(
                    compileApplied ? "vm-create-or-register" : "configuration-compile",
                    "failed",
                    (int)VMHelper.Restore.VmRestoreV3ErrorCode.PostExecutionFailed,
                    null,
                    compileApplied ? "IRestoreSshTransport.Execute" : null,
                    null,
                    null,
                    Sanitize(ex.Message)));
                // Only an exception from the SSH stage counts as a transport failure. A compile
                // exception only sets the failure step.
                if (compileApplied)
                {
                    CFunLog.RecordFailure(
                        "IRestoreSshTransport.Execute",
                        (int)VMHelper.Restore.VmRestoreV3ErrorCode.PostExecutionFailed,
                        Sanitize(ex.Message),
                        null,
                        CFunLog.Args(CFunLog.Mask));
                }

                return FinishProvisioning(
                    provisioningEvent,
                    VmRestoreProvisioningResult.Failed(
                        (int)VMHelper.Restore.VmRestoreV3ErrorCode.PostExecutionFailed,
                        "[FreeSshProvisioner] " + Sanitize(ex.Message),
                        lease));
            }

            // A null result is treated as a post-execution failure, and no VM resource is
            // registered from it.
            if (ssh == null)
            {
                CFunLog.SetFailureStep(VMHelper.Logging.V3StructuredLog.Restore.Completed(
                    "vm-create-or-register",
                    "failed",
                    (int)VMHelper.Restore.VmRestoreV3ErrorCode.PostExecutionFailed,
                    null,
                    null,
                    null,
                    null,
                    "SSH client returned no result"));
                return FinishProvisioning(
                    provisioningEvent,
                    VmRestoreProvisioningResult.Failed(
                        (int)VMHelper.Restore.VmRestoreV3ErrorCode.PostExecutionFailed,
                        "[FreeSshProvisioner] client returned no result",
                        lease));
            }
            // A VM id greater than zero that the callback never reported is registered now, so
            // rollback can still destroy the VM and its directory. A zero or negative id registers
            // nothing.
            if (ssh.VmId > 0 && !vmRegistered) vmCreated(ssh.VmId, provisioningEvent);

            if (!ssh.Success)
            {
                // A cancelled SSH run returns Cancelled even when the VM was already created; the
                // resources registered above stay on the lease for rollback.
                if (ssh.Canceled)
                    return FinishProvisioning(provisioningEvent, VmRestoreProvisioningResult.Cancelled(lease));

                CFunLog.SetFailureStep(VMHelper.Logging.V3StructuredLog.Restore.Completed(
                    "vm-create-or-register",
                    "failed",
                    (int)VMHelper.Restore.VmRestoreV3ErrorCode.PostExecutionFailed,
                    null,
                    "IRestoreSshTransport.Execute",
                    null,
                    null,
                    ssh.Message));
                CFunLog.RecordFailure(
                    "IRestoreSshTransport.Execute",
                    (int)VMHelper.Restore.VmRestoreV3ErrorCode.PostExecutionFailed,
                    ssh.Message,
                    null,
                    CFunLog.Args(ssh.VmId, CFunLog.Mask, CFunLog.Mask));
                return FinishProvisioning(
                    provisioningEvent,
                    VmRestoreProvisioningResult.Failed(
                        (int)VMHelper.Restore.VmRestoreV3ErrorCode.PostExecutionFailed,
                        "[FreeSshProvisioner:" + ssh.Stage + "] " + ssh.Message,
                        lease));
            }

            CVirtualMachine vm;
            try
            {
                // Materialization runs only after a successful SSH run. If it fails, the created
                // VM is still on the lease for rollback.
                vm = _materializeVirtualMachine(ssh.VmId, target.InventoryName);
            }
            catch (Exception ex)
            {
                CFunLog.SetFailureStep(VMHelper.Logging.V3StructuredLog.Restore.Completed(
                    "vm-create-or-register",
                    "failed",
                    (int)VMHelper.Restore.VmRestoreV3ErrorCode.PostExecutionFailed,
                    null,
                    null,
                    null,
                    null,
                    "phase=materialize, " + Sanitize(ex.Message)));
                return FinishProvisioning(
                    provisioningEvent,
                    VmRestoreProvisioningResult.Failed(
                    (int)VMHelper.Restore.VmRestoreV3ErrorCode.PostExecutionFailed,
                    "[FreeSshProvisioner:materialize] " + Sanitize(ex.Message),
                    lease));
            }

            if (vm == null)
            {
                CFunLog.SetFailureStep(VMHelper.Logging.V3StructuredLog.Restore.Completed(
                    "vm-create-or-register",
                    "failed",
                    (int)VMHelper.Restore.VmRestoreV3ErrorCode.PostExecutionFailed,
                    null,
                    null,
                    null,
                    null,
                    "phase=materialize, virtual machine is unavailable"));
                return FinishProvisioning(
                    provisioningEvent,
                    VmRestoreProvisioningResult.Failed(
                        (int)VMHelper.Restore.VmRestoreV3ErrorCode.PostExecutionFailed,
                        "[FreeSshProvisioner:materialize] virtual machine is unavailable",
                        lease));
            }

            // The VM is attached to the lease before it is marked provisioned, so the success
            // result carries it.
            lease.VirtualMachine = vm;
            if (createWatch != null) createWatch.Stop();
            CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Restore.Completed(
                "vm-create-or-register",
                "success",
                0,
                null,
                "IRestoreSshTransport.Execute",
                createWatch == null ? (long?)null : createWatch.ElapsedMilliseconds,
                new[]
                {
                    VMHelper.Logging.V3LogField.Value("provider", "FreeSsh"),
                    VMHelper.Logging.V3LogField.Value("vmid", ssh.VmId)
                },
                null).ToString());
            // Runs only on the full success path. None of the failure returns mark the lease
            // provisioned.
            lease.MarkProvisioned();
            return FinishProvisioning(provisioningEvent, VmRestoreProvisioningResult.Succeeded(lease));
        }

        /// <summary>
        /// Rollback action for the VM resource. It traces the call, destroys the VM over SSH and
        /// traces the outcome. Failure is reported with code "ssh-vm-destroy-failed" and flagged as
        /// blocking dependents, meaning the directory that depends on this VM.
        /// </summary>
        private VmRestoreCleanupResult DestroyVmForRollback(int vmId, CancellationToken cancellationToken)
        {
            var vmIdText = vmId.ToString(CultureInfo.InvariantCulture);
            var cleanupEvent = new RestoreV3EventContext(_logContext == null ? (int?)null : _logContext.TaskId, "rollback-resource", null);
            TraceCleanupCall(cleanupEvent, "vm", vmIdText);
            var cleanup = ToCleanupResult(_sshClient.DestroyVm(vmId, cancellationToken), "ssh-vm-destroy-failed", true);
            TraceCleanupReturn(cleanupEvent, "vm", vmIdText, cleanup);
            return cleanup;
        }

        private VmRestoreCleanupResult DeleteDirectoryForRollback(string remoteDirectoryPath, CancellationToken cancellationToken)
        {
            // Only the trace identity is sanitized. The raw path goes to DeleteVmDirectory.
            var identity = Sanitize(remoteDirectoryPath);
            var cleanupEvent = new RestoreV3EventContext(_logContext == null ? (int?)null : _logContext.TaskId, "rollback-resource", null);
            TraceCleanupCall(cleanupEvent, "directory", identity);
            // A failed directory delete uses code "ssh-directory-delete-failed" and does not block
            // dependents.
            var cleanup = ToCleanupResult(_sshClient.DeleteVmDirectory(remoteDirectoryPath, cancellationToken), "ssh-directory-delete-failed", false);
            TraceCleanupReturn(cleanupEvent, "directory", identity, cleanup);
            return cleanup;
        }

        /// <summary>
        /// CallerMemberName gives the rollback method that called this, so the trace names
        /// DestroyVmForRollback or DeleteDirectoryForRollback. Write errors are swallowed so that
        /// tracing cannot change a cleanup result.
        /// </summary>
        private void TraceCleanupCall(
            RestoreV3EventContext eventContext,
            string kind,
            string identity,
            [CallerMemberName] string functionName = "",
            [CallerFilePath] string sourceFile = "",
            [CallerLineNumber] int sourceLine = 0)
        {
            var line = RestoreStageLog.FormatCall(
                functionName,
                null,
                eventContext,
                RestoreStageLog.Field("resourceKind", kind),
                RestoreStageLog.Field("resourceId", identity));
            // A blank formatted line means there is nothing to write, and neither CLog nor the
            // observer is called.
            if (string.IsNullOrWhiteSpace(line)) return;
            try { CLog.WriteLine(line, sourceFile, sourceLine); } catch { }
            if (_observer == null) return;
            try { _observer.Observe(line, sourceFile, sourceLine); } catch { }
        }

        private void TraceCleanupReturn(
            RestoreV3EventContext eventContext,
            string kind,
            string identity,
            VmRestoreCleanupResult result,
            [CallerMemberName] string functionName = "",
            [CallerFilePath] string sourceFile = "",
            [CallerLineNumber] int sourceLine = 0)
        {
            // A null result counts as failed. Its code then becomes an empty string through
            // Sanitize, and the message field is null.
            var line = RestoreStageLog.FormatReturn(
                functionName,
                null,
                eventContext,
                result != null && result.Success,
                result != null && result.Success ? "success" : "failed",
                result != null && result.Success ? "0" : Sanitize(result == null ? null : result.Code),
                RestoreStageLog.Field("resourceKind", kind),
                RestoreStageLog.Field("resourceId", identity),
                RestoreStageLog.Field("message", result == null ? null : result.ErrorMessage));
            if (string.IsNullOrWhiteSpace(line)) return;
            try { CLog.WriteLine(line, sourceFile, sourceLine); } catch { }
            if (_observer == null) return;
            try { _observer.Observe(line, sourceFile, sourceLine); } catch { }
        }

        /// <summary>
        /// Writes the return trace for Provision and then hands back the same result object
        /// unchanged. Write errors are swallowed so that logging never replaces the result.
        /// </summary>
        private VmRestoreProvisioningResult FinishProvisioning(
            RestoreV3EventContext eventContext,
            VmRestoreProvisioningResult value,
            [CallerMemberName] string functionName = "",
            [CallerFilePath] string sourceFile = "",
            [CallerLineNumber] int sourceLine = 0)
        {
            // Derives the reported code. A null result gives PostExecutionFailed, success gives 0,
            // a cancelled result gives the Canceled code, and anything else gives the result's own
            // ErrorCode.
            var errorCode = value == null
                ? (int)VmRestoreV3ErrorCode.PostExecutionFailed
                : value.Success
                    ? 0
                    : (value.Canceled ? (int)VmRestoreV3ErrorCode.Canceled : value.ErrorCode);
            // Only genuine failures are recorded. A cancelled result still gets the "failed"
            // status text below but is not recorded as a failed return.
            if (value == null || (!value.Success && !value.Canceled))
            {
                CFunLog.RecordReturn(
                    "Provision",
                    errorCode,
                    CFunLog.Args(CFunLog.Mask, CFunLog.Mask));
            }
            var returnLine = RestoreStageLog.FormatReturn(
                functionName,
                null,
                eventContext,
                errorCode,
                value != null && value.Success ? "success" : "failed",
                errorCode.ToString(CultureInfo.InvariantCulture));
            // The result is returned whether or not anything was written.
            if (string.IsNullOrWhiteSpace(returnLine)) return value;
            try { CLog.WriteLine(returnLine, sourceFile, sourceLine); } catch { }
            if (_observer == null) return value;
            try { _observer.Observe(returnLine, sourceFile, sourceLine); } catch { }
            return value;
        }

        /// <summary>
        /// Writes the call trace for Provision, with the caller's name, file and line supplied by
        /// the compiler attributes. Failures from CLog or the observer are ignored.
        /// </summary>
        private void TraceCall(
            RestoreV3EventContext eventContext,
            [CallerMemberName] string functionName = "",
            [CallerFilePath] string sourceFile = "",
            [CallerLineNumber] int sourceLine = 0)
        {
            var line = RestoreStageLog.FormatCall(functionName, null, eventContext);
            if (string.IsNullOrWhiteSpace(line)) return;
            try { CLog.WriteLine(line, sourceFile, sourceLine); } catch { }
            if (_observer == null) return;
            try { _observer.Observe(line, sourceFile, sourceLine); } catch { }
        }

        /// <summary>
        /// Turns an SSH cleanup result into a lease cleanup result. A null result fails with a
        /// fixed message. The third failure argument is always true, and the fourth is the caller's
        /// blocksDependents flag.
        /// </summary>
        private static VmRestoreCleanupResult ToCleanupResult(RestoreSshResult result, string code, bool blocksDependents)
        {
            return result != null && result.Success
                ? VmRestoreCleanupResult.Succeeded()
                : VmRestoreCleanupResult.Failed(code, result == null ? "SSH cleanup returned no result" : result.Message, true, blocksDependents);
        }

        /// <summary>
        /// Makes text fit on one log line. Carriage returns and line feeds each become a space, and
        /// the result is cut to 512 characters. For example, "a\r\nb" becomes "a  b", and a
        /// 600-character message keeps its first 512. A null message becomes an empty string.
        /// </summary>
        private static string Sanitize(string message)
        {
            var value = (message ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            return value.Length <= 512 ? value : value.Substring(0, 512);
        }
    }

    /// <summary>
    /// Turns a ready execution plan into a RestoreSshVmSpec. It throws InvalidOperationException on
    /// any inconsistency instead of returning a partial spec.
    /// </summary>
    internal sealed class FreeSshHardwarePlanCompiler
    {
        internal RestoreSshVmSpec Compile(VmRestoreExecutionPlan executionPlan)
        {
            // Repeats the provisioner's readiness check, because Compile can be called on its own.
            if (executionPlan == null || executionPlan.State != VmRestoreExecutionPlanState.Ready)
            {
                throw new InvalidOperationException("Restore execution plan is not ready.");
            }

            // Called before the target check, so an unresolved hardware plan fails first.
            var plan = executionPlan.RequireResolvedHardwarePlan();
            var target = executionPlan.Target;
            if (target == null)
            {
                throw new InvalidOperationException("Restore execution plan target is unavailable.");
            }

            var inventoryName = target.InventoryName;
            var vmDirectoryName = target.VmDirectoryName;
            var remoteDirectory = target.RemoteDirectoryPath;
            // An empty path is passed to the guest OS resolver when the plan has no source or no
            // source files.
            var sourceVmxPath = executionPlan.Source != null && executionPlan.Source.Files != null
                ? executionPlan.Source.Files.VmxPath
                : string.Empty;
            var guestOs = VmxGuestOsResolver.Resolve(sourceVmxPath, plan.GuestId);
            // The thrown message has the form "<code>: <message>". The provisioner sanitizes it
            // into its failure result.
            if (!guestOs.Success) throw new InvalidOperationException(guestOs.ErrorCode + ": " + guestOs.ErrorMessage);
            var spec = new RestoreSshVmSpec
            {
                InventoryName = inventoryName,
                LogContext = executionPlan.LogContext,
                VmDirectoryName = vmDirectoryName,
                RemoteDirectoryPath = remoteDirectory,
                RemoteVmxPath = remoteDirectory + "/" + vmDirectoryName + ".vmx",
                LocalSourceVmxPath = sourceVmxPath,
                CpuCount = plan.CpuCount,
                MemoryMegabytes = plan.MemoryMegabytes,
                HardwareVersion = plan.HardwareVersion,
                GuestId = plan.GuestId,
                VmxGuestOs = guestOs.VmxGuestOs,
                Firmware = plan.Firmware == VmRestoreFirmware.Efi ? "efi" : "bios",
                SecureBootEnabled = plan.SecureBootEnabled,
                UploadSourceNvram = executionPlan.NvramAction == VmRestoreNvramAction.Preserve
            };

            // ToDictionary throws if two controllers share a logical id, so duplicate controller
            // ids stop compilation here.
            var controllersByLogicalId = plan.Controllers.ToDictionary(x => x.LogicalId, StringComparer.Ordinal);
            // Sorting by ordinal logical id makes the device order in the spec the same for the
            // same plan, whatever order the plan lists them in.
            foreach (var controller in plan.Controllers.OrderBy(x => x.LogicalId, StringComparer.Ordinal))
            {
                spec.Controllers.Add(new RestoreSshControllerSpec
                {
                    LogicalId = controller.LogicalId,
                    ControllerType = ControllerType(controller.TargetFamily),
                    VirtualDevice = VirtualDevice(controller.TargetFamily),
                    BusNumber = controller.TargetBusNumber
                });
            }

            // Both maps are keyed by logical id and filled for every disk, network and CD-ROM. The
            // boot-order loop uses them to resolve and type-check each boot entry.
            var targetDevices = new Dictionary<string, string>(StringComparer.Ordinal);
            var targetClasses = new Dictionary<string, string>(StringComparer.Ordinal);
            // Case-insensitive, so "Disk.vmdk" and "disk.vmdk" count as the same name on the
            // datastore.
            var usedDiskNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var disk in plan.Disks.OrderBy(x => x.LogicalId, StringComparer.Ordinal))
            {
                VmRestoreControllerPlan controller;
                if (!controllersByLogicalId.TryGetValue(disk.TargetControllerLogicalId, out controller))
                {
                    throw new InvalidOperationException("restore-target-controller-missing: Resolved disk target controller is missing: " + disk.TargetControllerLogicalId);
                }
                // Forward slashes become the local separator first, so GetFileName can strip the
                // directory from either path style. For example, "a/b/disk.vmdk" becomes
                // "disk.vmdk". A name already used by an earlier disk gets a numeric suffix, e.g.
                // "disk_1.vmdk".
                var fileName = System.IO.Path.GetFileName((disk.SourcePath ?? string.Empty).Replace('/', System.IO.Path.DirectorySeparatorChar));
                if (string.IsNullOrWhiteSpace(fileName)) throw new InvalidOperationException("Resolved disk file name is missing: " + disk.LogicalId);
                string baseName = System.IO.Path.GetFileNameWithoutExtension(fileName), extension = System.IO.Path.GetExtension(fileName);
                // Tries suffixes 1, 2 and so on until a name is free. If an earlier disk already
                // took "disk_1.vmdk", the next clash on "disk.vmdk" becomes "disk_2.vmdk".
                for (int suffix = 1; !usedDiskNames.Add(fileName); suffix++) fileName = baseName + "_" + suffix + extension;
                spec.Disks.Add(new RestoreSshDiskSpec
                {
                    LogicalId = disk.LogicalId,
                    ControllerType = ControllerType(controller.TargetFamily),
                    VirtualDevice = VirtualDevice(controller.TargetFamily),
                    BusNumber = controller.TargetBusNumber,
                    UnitNumber = disk.TargetUnitNumber,
                    SizeKilobytes = disk.SizeKilobytes,
                    DiskType = disk.ProvisioningFormat,
                    RemotePath = remoteDirectory + "/" + fileName
                });
                // The vmx device key is the controller type, bus and unit. For example, a SATA
                // controller on bus 1 with unit 0 gives "sata1:0".
                targetDevices[disk.LogicalId] = ControllerType(controller.TargetFamily) + controller.TargetBusNumber + ":" + disk.TargetUnitNumber;
                targetClasses[disk.LogicalId] = "hdd";
            }

            // Adapters are numbered in sorted order from 0, so the first network by logical id
            // always becomes ethernet0.
            var networkIndex = 0;
            foreach (var network in plan.Networks.OrderBy(x => x.LogicalId, StringComparer.Ordinal))
            {
                var adapterType = VmRestoreNetworkAdapterTypeMap.ToVmxVirtualDevice(network.AdapterType);
                spec.Networks.Add(new RestoreSshNetworkSpec
                {
                    LogicalId = network.LogicalId,
                    AdapterType = adapterType,
                    BackingKind = network.BackingKind,
                    TargetNetworkName = network.TargetNetworkName ?? string.Empty,
                    Connected = network.Connected,
                    StartConnected = network.StartConnected
                });
                targetDevices[network.LogicalId] = "ethernet" + networkIndex;
                targetClasses[network.LogicalId] = "ethernet";
                // The index is incremented after the call, so the config lines use the same number
                // as the device key above.
                AddNetworkConfig(spec, network, adapterType, networkIndex++);
            }

            foreach (var cdrom in plan.Cdroms.OrderBy(x => x.LogicalId, StringComparer.Ordinal))
            {
                VmRestoreControllerPlan controller;
                if (!controllersByLogicalId.TryGetValue(cdrom.TargetControllerLogicalId, out controller))
                {
                    throw new InvalidOperationException("restore-target-controller-missing: Resolved CD-ROM target controller is missing: " + cdrom.TargetControllerLogicalId);
                }
                // CD-ROMs are created with an empty backing path and disconnected at start,
                // whatever the source had.
                spec.Cdroms.Add(new RestoreSshCdromSpec
                {
                    LogicalId = cdrom.LogicalId,
                    ControllerType = ControllerType(controller.TargetFamily),
                    BusNumber = controller.TargetBusNumber,
                    UnitNumber = cdrom.TargetUnitNumber,
                    BackingPath = string.Empty,
                    Connected = false,
                    StartConnected = false
                });
                targetDevices[cdrom.LogicalId] = ControllerType(controller.TargetFamily) + controller.TargetBusNumber + ":" + cdrom.TargetUnitNumber;
                targetClasses[cdrom.LogicalId] = "cdrom";
            }

            // Each boot entry must name a device compiled above, and that device's class must
            // match the entry's kind. For example, a Cdrom boot entry that points at a disk's
            // logical id finds class "hdd", not "cdrom", and throws. A null entry throws too.
            foreach (var boot in plan.Boot.Order)
            {
                string vmxDevice;
                string bootClass;
                if (boot == null ||
                    !targetDevices.TryGetValue(boot.DeviceLogicalId ?? string.Empty, out vmxDevice) ||
                    !targetClasses.TryGetValue(boot.DeviceLogicalId ?? string.Empty, out bootClass) ||
                    !string.Equals(bootClass, BootClass(boot.Kind), StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("Resolved boot device is missing: " + (boot == null ? string.Empty : boot.DeviceLogicalId));
                }
                spec.BootOrder.Add(new RestoreSshBootDeviceSpec { BootClass = bootClass, VmxDevice = vmxDevice });
            }

            // The guest OS is escaped. The firmware value needs no escaping because it can only be
            // "efi" or "bios".
            spec.ExtraConfigLines.Add("guestOS = \"" + EscapeVmx(guestOs.VmxGuestOs) + "\"");
            spec.ExtraConfigLines.Add("firmware = \"" + spec.Firmware + "\"");
            spec.ExtraConfigLines.Add("uefi.secureBoot.enabled = \"" + (plan.SecureBootEnabled ? "TRUE" : "FALSE") + "\"");
            return spec;
        }
        /// <summary>
        /// Adds the vmx lines for one adapter at the given index. Addresses are always generated
        /// and the adapter is always present. A networkName line is written only when a target
        /// network name is set.
        /// </summary>
        private static void AddNetworkConfig(RestoreSshVmSpec spec, VmRestoreNetworkPlan network, string adapterType, int index)
        {
            var prefix = "ethernet" + index;
            spec.NetworkConfigLines.Add(prefix + ".virtualDev = \"" + EscapeVmx(adapterType) + "\"");
            spec.NetworkConfigLines.Add(prefix + ".addressType = \"generated\"");
            spec.NetworkConfigLines.Add(prefix + ".present = \"TRUE\"");
            spec.NetworkConfigLines.Add(prefix + ".startConnected = \"" + (network.StartConnected ? "TRUE" : "FALSE") + "\"");
            if (!string.IsNullOrWhiteSpace(network.TargetNetworkName))
                spec.NetworkConfigLines.Add(prefix + ".networkName = \"" + EscapeVmx(network.TargetNetworkName) + "\"");
        }

        /// <summary>
        /// Any family other than Nvme, Sata or Ide becomes "scsi".
        /// </summary>
        private static string ControllerType(VmRestoreControllerFamily family)
        {
            if (family == VmRestoreControllerFamily.Nvme) return "nvme";
            if (family == VmRestoreControllerFamily.Sata) return "sata";
            if (family == VmRestoreControllerFamily.Ide) return "ide";
            return "scsi";
        }

        private static string VirtualDevice(VmRestoreControllerFamily family)
        {
            return VmRestoreControllerTypeMap.ToVmxVirtualDevice(family);
        }

        /// <summary>
        /// Returns the device class that a boot entry of this kind must point at. Kinds other than
        /// Network and Cdrom expect a disk ("hdd").
        /// </summary>
        private static string BootClass(VmRestoreBootDeviceKind kind)
        {
            if (kind == VmRestoreBootDeviceKind.Network) return "ethernet";
            if (kind == VmRestoreBootDeviceKind.Cdrom) return "cdrom";
            return "hdd";
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, because the other order would double
        /// the backslash just added in front of a quote. For example, a"b\c becomes a\"b\\c. Null
        /// becomes an empty string.
        /// </summary>
        private static string EscapeVmx(string value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
