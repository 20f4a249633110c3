/*
 * Provisions a restored VM through the SDK legacy path and ties each created directory and VM to a
 * rollback lease. PaidSdkLegacyRestoreFlow.Provision hands a PaidSdkLegacyRestoreContext to an
 * IPaidSdkLegacyRestoreOperations implementation. PaidSdkLegacyRestoreOperations creates the
 * folder and reports it through directoryCreated, then creates the VM and reports its MOR through
 * vmCreated. Each callback registers a cleanup action that later calls back into RemoveDirectory
 * or RemoveVirtualMachine. The operations also write disk mappings into the context during the
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using VMHelper.Restore;

namespace VMM65
{
    /// <summary>
    /// Maps a source disk of the legacy VM creation to its restored target file.
    /// </summary>
    internal sealed class PaidSdkLegacyDiskMapping
    {
        /// <summary>
        /// Null arguments become empty strings, so readers of a mapping never see a null name.
        /// </summary>
        internal PaidSdkLegacyDiskMapping(string sourceFileName, string sourceUuid, string targetFileName)
        {
            SourceFileName = sourceFileName ?? string.Empty;
            SourceUuid = sourceUuid ?? string.Empty;
            TargetFileName = targetFileName ?? string.Empty;
        }
        internal string SourceFileName { get; private set; }
        internal string SourceUuid { get; private set; }
        internal string TargetFileName { get; private set; }
    }

    /// <summary>
    /// Context for Paid SDK legacy path restore (source is VMware SDK objects).
    /// </summary>
    internal sealed class PaidSdkLegacyRestoreContext
    {
        /// <summary>
        /// Forwards with a null VspherePlacement. PaidSdkLegacyRestoreOperations.Provision then
        /// fails such a context with 4252 before any folder is created.
        /// </summary>
        internal PaidSdkLegacyRestoreContext(Vim25Api.VirtualMachineConfigInfo sourceConfig,
                                           string inventoryName,
                                           CvDatastore targetDatastore,
                                           string targetDatastoreName,
                                           string targetDatastorePath,
                                           string vmDirectoryName,
                                           int cpuCount,
                                           long memoryMegabytes,
                                           IEnumerable<RESTORE_DISK> targetDisks,
                                           int taskId,
                                           RestoreV3LogContext logContext = null)
            : this(sourceConfig, inventoryName, targetDatastore, targetDatastoreName, targetDatastorePath,
                   vmDirectoryName, cpuCount, memoryMegabytes, targetDisks, taskId, logContext, null)
        {
        }

        /// <summary>
        /// Only sourceConfig is required. A null TargetDatastore or VspherePlacement is accepted
        /// here and rejected later by the operations, and null strings become empty.
        /// </summary>
        internal PaidSdkLegacyRestoreContext(Vim25Api.VirtualMachineConfigInfo sourceConfig,
                                           string inventoryName,
                                           CvDatastore targetDatastore,
                                           string targetDatastoreName,
                                           string targetDatastorePath,
                                           string vmDirectoryName,
                                           int cpuCount,
                                           long memoryMegabytes,
                                           IEnumerable<RESTORE_DISK> targetDisks,
                                           int taskId,
                                           RestoreV3LogContext logContext,
                                           VsphereDsPlacement vspherePlacement)
        {
            if (sourceConfig == null) throw new ArgumentNullException("sourceConfig");
            SourceConfig = sourceConfig;
            InventoryName = inventoryName ?? string.Empty;
            TargetDatastore = targetDatastore;
            TargetDatastoreName = targetDatastoreName ?? string.Empty;
            TargetDatastorePath = targetDatastorePath ?? string.Empty;
            VmDirectoryName = vmDirectoryName ?? string.Empty;
            CpuCount = cpuCount;
            MemoryMegabytes = memoryMegabytes;
            // Copies the disks into a read-only list, so later changes to the caller's sequence do
            // not reach the context. A null sequence gives an empty list.
            TargetDisks = (targetDisks ?? Enumerable.Empty<RESTORE_DISK>()).ToList().AsReadOnly();
            TaskId = taskId;
            VspherePlacement = vspherePlacement;
            // A caller's log context is kept but tagged with provider "PaidSdkLegacy". Otherwise a
            // new one uses "PaidSdk" with a null task id when taskId is not positive; for example,
            // 0 gives null and 17 gives 17.
            LogContext = logContext != null
                ? logContext.WithProvider("PaidSdkLegacy")
                : new RestoreV3LogContext(taskId <= 0 ? (int?)null : taskId, "PaidSdk");
        }

        internal Vim25Api.VirtualMachineConfigInfo SourceConfig { get; private set; }
        internal string InventoryName { get; private set; }
        internal CvDatastore TargetDatastore { get; private set; }
        internal string TargetDatastoreName { get; private set; }
        internal string TargetDatastorePath { get; private set; }
        internal string VmDirectoryName { get; private set; }
        internal int CpuCount { get; private set; }
        internal long MemoryMegabytes { get; private set; }
        internal IList<RESTORE_DISK> TargetDisks { get; private set; }
        internal int TaskId { get; private set; }
        internal RestoreV3LogContext LogContext { get; private set; }
        internal VsphereDsPlacement VspherePlacement { get; private set; }
        /// <summary>
        /// Starts as an empty read-only list and is replaced only wholesale by SetDiskMappings,
        /// which the operations call after VM creation returns zero.
        /// </summary>
        private IList<PaidSdkLegacyDiskMapping> _diskMappings = new List<PaidSdkLegacyDiskMapping>().AsReadOnly();
        internal IList<PaidSdkLegacyDiskMapping> DiskMappings { get { return _diskMappings; } }
        internal void SetDiskMappings(IEnumerable<PaidSdkLegacyDiskMapping> mappings)
        {
            // Null becomes empty. The sequence is materialised once, so a lazy query such as the
            // Select built in Provision runs here rather than on every read.
            _diskMappings = (mappings ?? Enumerable.Empty<PaidSdkLegacyDiskMapping>()).ToList().AsReadOnly();
        }
    }

    /// <summary>
    /// Creates the legacy restore VM while owning directory and MOR cleanup leases.
    /// Restored disk content remains outside rollback ownership.
    /// </summary>
    internal sealed class PaidSdkLegacyRestoreFlow
    {
        private readonly IPaidSdkLegacyRestoreOperations _operations;
        private readonly IRestoreLogObserver _observer;

        internal PaidSdkLegacyRestoreFlow(IPaidSdkLegacyRestoreOperations operations, IRestoreLogObserver observer = null)
        {
            _operations = operations ?? throw new ArgumentNullException("operations");
            _observer = observer;
        }

        /// <summary>
        /// Every returned result carries the lease, whether the outcome is success, cancellation or
        /// failure, so resources registered before a failure remain available for rollback.
        /// Exceptions from the operations call, including those raised inside the callbacks, are
        /// converted rather than rethrown.
        /// </summary>
        internal VmRestoreProvisioningResult Provision(PaidSdkLegacyRestoreContext context, CancellationToken cancellationToken)
        {
            if (context == null) throw new ArgumentNullException("context");
            var lease = new VmRestoreProvisioningLease(_observer);
            // The sets drop repeated callbacks for the same directory name or MOR value. The lists
            // keep registration order and are read by later callbacks to wire dependencies.
            var registeredDirectories = new HashSet<string>(StringComparer.Ordinal);
            var registeredVms = new HashSet<string>(StringComparer.Ordinal);
            var directoryResourceIds = new List<string>();
            var vmResourceIds = new List<string>();
            // Used for every directory registration, and for VM registrations whose callback
            // supplies no create event. A non-positive task id is logged as null.
            var eventContext = new RestoreV3EventContext(
                context.TaskId <= 0 ? (int?)null : context.TaskId,
                "vm-provisioning");
            PaidSdkRestoreResult result;
            try
            {
                result = _operations.Provision(context,
                    directoryCreated: directoryName =>
                    {
                        // A repeated name returns before anything is added, so the lease never
                        // receives the same directory resource id twice.
                        if (!registeredDirectories.Add(directoryName)) return;
                        var resourceId = "directory:" + directoryName;
                        directoryResourceIds.Add(resourceId);
                        // The directory's dependencies are the VM resource ids registered so far;
                        // VMs created later are linked from vmCreated. The closure captures the
                        // context, so rollback deletes the folder with the same datastore and
                        // placement.
                        lease.RegisterResource(resourceId, "directory", directoryName, vmResourceIds,
                            eventContext,
                            token => RemoveDirectoryForRollback(context, directoryName, token));
                    },
                    vmCreated: (vmMor, createEvent) =>
                    {
                        var morIdentity = vmMor == null ? string.Empty : vmMor.Value;
                        // A null MOR is ignored entirely, so a VM reported without a reference
                        // gets no cleanup action.
                        if (vmMor == null || !registeredVms.Add(morIdentity)) return;
                        var resourceId = "mor:" + morIdentity;
                        vmResourceIds.Add(resourceId);
                        // A VM depends on nothing and uses the SDK's create event when one is
                        // given. PaidSdkLegacyRestoreOperations always passes null, so that path
                        // always uses the flow's context.
                        lease.RegisterResource(resourceId, "vm", morIdentity, new string[0],
                            createEvent ?? eventContext,
                            token => RemoveVmForRollback(vmMor, token));
                        // Records the new VM as a dependency of every directory registered before
                        // it. Together with the list passed at directory registration, each
                        // directory is linked to each VM whichever callback fired first.
                        foreach (var directoryResourceId in directoryResourceIds)
                        {
                            lease.AddResourceDependency(directoryResourceId, resourceId);
                        }
                    },
                    cancellationToken: cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation thrown during the operations still returns the lease with whatever
                // it had registered.
                return VmRestoreProvisioningResult.Cancelled(lease);
            }
            catch (Exception e)
            {
                // Any other exception becomes code 4223, with the message reduced by Sanitize to
                // one line of at most 512 characters.
                return VmRestoreProvisioningResult.Failed(4223,
                    "[PaidSdkLegacyRestoreFlow] " + Sanitize(e.Message), lease);
            }

            if (result == null)
            {
                return VmRestoreProvisioningResult.Failed(4223, "[PaidSdkLegacyRestoreFlow] SDK returned no result", lease);
            }
            if (!result.Success)
            {
                // A cancelled SDK result maps to Cancelled whatever its code. A failure with code
                // 0 is reported as 4223; for example, Failed(0, "x") gives 4223, while
                // Failed(4233, ...) keeps 4233.
                return result.Canceled
                    ? VmRestoreProvisioningResult.Cancelled(lease)
                    : VmRestoreProvisioningResult.Failed(
                        result.ErrorCode == 0 ? 4223 : result.ErrorCode, result.ErrorMessage, lease);
            }
            // Success without a VM object is still treated as failure, so a lease is never marked
            // provisioned without a VM.
            if (result.VirtualMachine == null)
            {
                return VmRestoreProvisioningResult.Failed(4223, "[PaidSdkLegacyRestoreFlow] virtual machine is unavailable", lease);
            }
            // The VM and NVRAM action are attached before MarkProvisioned, and only this path
            // marks the lease provisioned.
            lease.VirtualMachine = result.VirtualMachine;
            lease.NvramAction = VmRestoreNvramAction.Preserve;
            lease.MarkProvisioned();
            return VmRestoreProvisioningResult.Succeeded(lease);
        }

        /// <summary>
        /// Cleanup action the lease runs for a registered VM; it delegates removal and traces the
        /// outcome. A null MOR gives an empty identity, and the task id is null because this
        /// closure does not capture the context.
        /// </summary>
        private VmRestoreCleanupResult RemoveVmForRollback(Vim25Api.ManagedObjectReference vmMor, CancellationToken cancellationToken)
        {
            var identity = vmMor == null ? string.Empty : Sanitize(vmMor.Value);
            var eventContext = new RestoreV3EventContext(null, "rollback-resource");
            var result = _operations.RemoveVirtualMachine(vmMor, cancellationToken);
            TraceCleanupReturn(eventContext, "vm", identity, result);
            return result;
        }

        /// <summary>
        /// The context captured at registration supplies both the task id for the trace and the
        /// datastore and placement used for deletion.
        /// </summary>
        private VmRestoreCleanupResult RemoveDirectoryForRollback(PaidSdkLegacyRestoreContext context, string directoryName, CancellationToken cancellationToken)
        {
            var identity = Sanitize(directoryName);
            var eventContext = new RestoreV3EventContext(
                context == null || context.TaskId <= 0 ? (int?)null : context.TaskId,
                "rollback-resource");
            var result = _operations.RemoveDirectory(context, directoryName, cancellationToken);
            TraceCleanupReturn(eventContext, "directory", identity, result);
            return result;
        }

        /// <summary>
        /// Caller attributes are filled at the call site, so the log names RemoveVmForRollback or
        /// RemoveDirectoryForRollback. A null result counts as failure.
        /// </summary>
        private void TraceCleanupReturn(RestoreV3EventContext eventContext, string kind, string identity,
                                        VmRestoreCleanupResult result,
                                        [CallerMemberName] string functionName = "",
                                        [CallerFilePath] string sourceFile = "",
                                        [CallerLineNumber] int sourceLine = 0)
        {
            bool success = result != null && result.Success;
            // Success logs "0". A failure logs the sanitized Code, and a null result or null code
            // becomes an empty string.
            string returnValue = success ? "0" : Sanitize(result == null ? null : result.Code);
            string message = RestoreStageLog.FormatReturn(
                functionName, null, eventContext, returnValue,
                success ? "success" : "failed",
                returnValue,
                RestoreStageLog.Field("resourceKind", kind),
                RestoreStageLog.Field("resourceId", identity),
                RestoreStageLog.Field("message", result == null ? null : result.ErrorMessage));
            // Logging and observer errors are swallowed, so tracing cannot replace the cleanup
            // result with an exception.
            try { CLog.WriteLine(message, sourceFile, sourceLine); } catch { }
            if (_observer == null) return;
            try { _observer.Observe(message, sourceFile, sourceLine); } catch { }
        }

        /// <summary>
        /// Reduces a message to one log line: null becomes empty, CR and LF become spaces, and text
        /// past 512 characters is cut. For example, a 600-character message keeps its first 512.
        /// </summary>
        private static string Sanitize(string message)
        {
            var sanitized = (message ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            return sanitized.Length <= 512 ? sanitized : sanitized.Substring(0, 512);
        }
    }

    /// <summary>
    /// Paid SDK legacy path: creates the target directory and VM through SDK methods.
    /// </summary>
    internal sealed class PaidSdkLegacyRestoreOperations : IPaidSdkLegacyRestoreOperations
    {
        private readonly CvExsi _esxi;

        internal PaidSdkLegacyRestoreOperations(CvExsi esxi)
        {
            _esxi = esxi ?? throw new ArgumentNullException("esxi");
        }

        /// <summary>
        /// Steps run in a fixed order: check the datastore and placement (4252), create the folder,
        /// report it, check cancellation, convert memory, create the VM, then record disk mappings.
        /// Because the folder is reported early, the flow can roll it back if VM creation fails.
        /// </summary>
        public PaidSdkRestoreResult Provision(PaidSdkLegacyRestoreContext context, Action<string> directoryCreated, PaidSdkVmCreatedCallback vmCreated, CancellationToken cancellationToken)
        {
            if (context.TargetDatastore == null)
            {
                return PaidSdkRestoreResult.Failed(4252,
                    "target datastore object is unavailable");
            }
            if (context.VspherePlacement == null)
            {
                return PaidSdkRestoreResult.Failed(4252,
                    "target datastore placement is unavailable");
            }
            var createdPath = context.TargetDatastore.CreateRestoreFolderExact(
                context.VmDirectoryName, context.TaskId, context.VspherePlacement);
            // Folder creation reports failure as a returned string starting with "Error:", matched
            // without regard to case, rather than as an exception.
            if (createdPath.StartsWith("Error:", StringComparison.OrdinalIgnoreCase))
            {
                return PaidSdkRestoreResult.Failed(4233,
                    "failed to create the legacy datastore directory: " + createdPath);
            }
            directoryCreated(context.VmDirectoryName);
            // This method checks cancellation only here: after the folder is registered for
            // cleanup and before VM creation, which receives no token.
            if (cancellationToken.IsCancellationRequested)
            {
                return PaidSdkRestoreResult.Cancelled();
            }
            long memoryInBytes;
            try
            {
                // Converts megabytes to bytes with overflow checking; for example, 4096 MB gives
                // 4294967296 bytes. A product too large for a long fails with 4266 instead of
                // wrapping.
                memoryInBytes = checked(context.MemoryMegabytes * 1024L * 1024L);
            }
            catch (OverflowException)
            {
                return PaidSdkRestoreResult.Failed(4266, "target memory size is invalid");
            }
            // Passed by ref to CreateNewVirtualMachine. Afterwards each entry is read with its key
            // as the target file name and its value as a VirtualDisk.
            var diskInfo = new System.Collections.Hashtable();
            CVirtualMachine virtualMachine = null;
            // The SDK callback carries only the MOR, so it is wrapped to pass a null create event.
            // Host and datastore placement are left null here, while the folder used the context's
            // placement.
            var result = _esxi.CreateNewVirtualMachine(
                context.SourceConfig,
                context.InventoryName,
                context.TargetDatastorePath,
                null,
                context.TargetDisks.ToList(),
                context.CpuCount,
                memoryInBytes,
                ref diskInfo,
                ref virtualMachine,
                null,
                context.VmDirectoryName,
                vmCreated: vmCreated == null ? (Action<Vim25Api.ManagedObjectReference>)null :
                    mor => vmCreated(mor, null),
                hostPlacement: null,
                dsPlacement: null);
            // A non-zero return is passed through unchanged as the error code. The message comes
            // from the SDK error info when one exists.
            if (result != 0)
            {
                var errorInfo = _esxi.GetErrorInfo();
                return PaidSdkRestoreResult.Failed(result,
                    errorInfo == null ? "SDK VM creation failed" : errorInfo.GetErrorInfo());
            }
            // Mappings are stored even if the VM object below turns out null. Disks without a flat
            // version 2 backing get an empty source name and uuid, and a null key gives an empty
            // target name.
            context.SetDiskMappings(diskInfo.Cast<System.Collections.DictionaryEntry>().Select(entry =>
            {
                var disk = entry.Value as Vim25Api.VirtualDisk;
                var backing = disk == null ? null : disk.backing as Vim25Api.VirtualDiskFlatVer2BackingInfo;
                return new PaidSdkLegacyDiskMapping(
                    backing == null ? string.Empty : backing.fileName,
                    backing == null ? string.Empty : backing.uuid,
                    entry.Key == null ? string.Empty : entry.Key.ToString());
            }));
            // A zero return with no VM object still fails with 4223. Any MOR already reported
            // through vmCreated stays registered for rollback.
            return virtualMachine == null
                ? PaidSdkRestoreResult.Failed(4223, "SDK VM object initialization failed")
                : PaidSdkRestoreResult.Succeeded(virtualMachine);
        }

        public VmRestoreCleanupResult RemoveVirtualMachine(
            Vim25Api.ManagedObjectReference vmMor,
            CancellationToken cancellationToken)
        {
            return _esxi.DestroyVirtualMachineAndWait(vmMor, cancellationToken);
        }

        public VmRestoreCleanupResult RemoveDirectory(
            PaidSdkLegacyRestoreContext context,
            string directoryName,
            CancellationToken cancellationToken)
        {
            // Without a datastore or placement nothing is deleted, and a failure is returned for
            // the flow to trace.
            if (context == null || context.TargetDatastore == null)
            {
                return VmRestoreCleanupResult.Failed("target datastore is unavailable");
            }
            if (context.VspherePlacement == null)
            {
                return VmRestoreCleanupResult.Failed("target datastore placement is unavailable; manual cleanup may be required");
            }
            var error = context.TargetDatastore.DeleteFolderAndWait(directoryName, context.VspherePlacement);
            // An empty error, or one that IsDatastorePathAlreadyAbsent accepts, counts as success.
            // A folder that is already gone therefore does not produce a failed rollback.
            return string.IsNullOrEmpty(error) ||
                   PaidSdkVmRestoreOperations.IsDatastorePathAlreadyAbsent(error)
                ? VmRestoreCleanupResult.Succeeded()
                : VmRestoreCleanupResult.Failed(error);
        }
    }

    /// <summary>
    /// Normalized result for Paid SDK legacy restore (CvExsi.CreateNewVirtualMachine returns int error code).
    /// </summary>
    internal sealed class PaidSdkRestoreResult
    {
        /// <summary>
        /// Instances come only from the factory methods; null messages become empty strings.
        /// </summary>
        private PaidSdkRestoreResult(
            bool success,
            int errorCode,
            string errorMessage,
            bool canceled,
            CVirtualMachine virtualMachine,
            PaidSdkPartialVmDiscoveryState partialVmDiscoveryState,
            string partialVmDiscoveryMessage)
        {
            Success = success;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage ?? string.Empty;
            Canceled = canceled;
            VirtualMachine = virtualMachine;
            PartialVmDiscoveryState = partialVmDiscoveryState;
            PartialVmDiscoveryMessage = partialVmDiscoveryMessage ?? string.Empty;
        }

        internal bool Success { get; private set; }
        internal int ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }
        internal bool Canceled { get; private set; }
        internal CVirtualMachine VirtualMachine { get; private set; }
        internal PaidSdkPartialVmDiscoveryState PartialVmDiscoveryState { get; private set; }
        internal string PartialVmDiscoveryMessage { get; private set; }

        internal static PaidSdkRestoreResult Succeeded(CVirtualMachine virtualMachine)
        {
            return new PaidSdkRestoreResult(
                success: true,
                errorCode: 0,
                errorMessage: string.Empty,
                canceled: false,
                virtualMachine: virtualMachine,
                partialVmDiscoveryState: PaidSdkPartialVmDiscoveryState.NotFound,
                partialVmDiscoveryMessage: string.Empty);
        }

        internal static PaidSdkRestoreResult Failed(int errorCode, string errorMessage)
        {
            return new PaidSdkRestoreResult(
                success: false,
                errorCode: errorCode,
                errorMessage: errorMessage,
                canceled: false,
                virtualMachine: null,
                partialVmDiscoveryState: PaidSdkPartialVmDiscoveryState.NotFound,
                partialVmDiscoveryMessage: string.Empty);
        }

        /// <summary>
        /// This failure also reports what was learned about a partially created VM. The simpler
        /// overload fixes the state to NotFound with an empty message.
        /// </summary>
        internal static PaidSdkRestoreResult Failed(
            int errorCode,
            string errorMessage,
            PaidSdkPartialVmDiscoveryState partialVmDiscoveryState,
            string partialVmDiscoveryMessage)
        {
            return new PaidSdkRestoreResult(
                success: false,
                errorCode: errorCode,
                errorMessage: errorMessage,
                canceled: false,
                virtualMachine: null,
                partialVmDiscoveryState: partialVmDiscoveryState,
                partialVmDiscoveryMessage: partialVmDiscoveryMessage);
        }

        /// <summary>
        /// Uses code 4300 with Canceled set. The flow checks Canceled first, so this code never
        /// surfaces there as a failure code.
        /// </summary>
        internal static PaidSdkRestoreResult Cancelled()
        {
            return new PaidSdkRestoreResult(
                success: false,
                errorCode: 4300,
                errorMessage: "task has been canceled",
                canceled: true,
                virtualMachine: null,
                partialVmDiscoveryState: PaidSdkPartialVmDiscoveryState.NotFound,
                partialVmDiscoveryMessage: string.Empty);
        }
    }
}
