/*
 * Runs the vSphere SDK steps for restoring into an existing virtual machine: reconfiguring it,
 * upgrading its hardware version, reading its config, checking and listing disk backing files on
 * datastores, and deleting disk backings through the virtual disk manager. Task-style operations
 * turn every failure, including thrown exceptions, into a PaidSdkTaskResult with a fallback code
 * of 4218, and log it through CFunLog and a structured restore log. The disk-inventory checks
 * throw InvalidOperationException instead, on bad paths or missing datastores.
 * ExistVmRestoreInventoryReader gathers disk references from the inventory's VMs and the
 * accessible network identifiers. VsphereDsPlacement and VsphereDsResolutionException carry the
 * datastore placement and its resolution failures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using VMHelper.Logging;

namespace VMM65
{
    /// <summary>
    /// Implements both operation interfaces over one ESXi connection; the only state is the
    /// connection and the task id, so calls need no set order.
    /// </summary>
    internal sealed class PaidSdkExistVmRestoreOperations : IPaidSdkExtraDiskOperations, IPaidSdkDeviceOperations
    {
        private readonly CvExsi _esxi;
        /// <summary>
        /// Forwarded to ReconfigureAndWaitResult so that the SDK task can be tied to a caller's
        /// task; defaults to 0 when none is given.
        /// </summary>
        private readonly int _taskId;

        internal PaidSdkExistVmRestoreOperations(CvExsi esxi, int taskId = 0)
        {
            _esxi = esxi ?? throw new ArgumentNullException(nameof(esxi));
            _taskId = taskId;
        }

        /// <summary>
        /// Passes straight through to the VM with no null check, so a null vm fails here instead of
        /// yielding a failed result as the three-argument overload does.
        /// </summary>
        public string ReconfigureAndWait(CVirtualMachine vm, Vim25Api.VirtualMachineConfigSpec spec)
        {
            return vm.ReconfigureAndWait(spec);
        }

        public PaidSdkTaskResult ReconfigureAndWait(
            CVirtualMachine vm,
            Vim25Api.VirtualMachineConfigSpec spec,
            string operation)
        {
            // A null VM becomes a failed result with code 4218 instead of an exception; the log
            // records a null VM name and the operation label.
            if (vm == null)
            {
                var missing = PaidSdkTaskResult.Failed(
                    operation,
                    "VirtualMachineMissing",
                    "Target virtual machine is required.",
                    4218);
                CFunLog.RecordReturn(
                    "ReconfigureAndWait",
                    missing.ErrorCode,
                    CFunLog.Args(null, CFunLog.Mask, "Operation:" + operation));
                return missing;
            }

            var result = vm.ReconfigureAndWaitResult(spec, operation, _taskId);
            // Only failures are logged on return; a successful result goes back unlogged.
            if (!result.Success)
            {
                CFunLog.RecordReturn(
                    "ReconfigureAndWait",
                    result.ErrorCode,
                    CFunLog.Args(
                        vm.m_strName,
                        CFunLog.Mask,
                        "Operation:" + operation));
            }

            return result;
        }

        /// <summary>
        /// Starts UpgradeVM_Task, waits for it, and maps the outcome to a result; every exit path,
        /// including exceptions, returns instead of throwing.
        /// </summary>
        public PaidSdkTaskResult UpgradeHardwareAndWait(CVirtualMachine vm, string targetVersion)
        {
            // Missing VM, missing managed object reference, or a blank version fail before any SDK
            // call is made.
            if (vm == null || vm.GetMor() == null || string.IsNullOrWhiteSpace(targetVersion))
            {
                return UpgradeFailed(
                    "VimPortType.UpgradeVM_Task",
                    "InvalidUpgradeRequest",
                    "Target VM, managed object reference, and hardware version are required.",
                    4218,
                    targetVersion);
            }

            var upgradeTask = default(Vim25Api.ManagedObjectReference);
            try
            {
                var service = _esxi.GetService();
                upgradeTask = service.GetSrvConnection()._service.UpgradeVM_Task(
                    vm.GetMor(),
                    targetVersion);
                // Without a task reference there is nothing to wait on, so the call counts as
                // failed even though the SDK did not throw.
                if (upgradeTask == null)
                {
                    return UpgradeFailed(
                        "VimPortType.UpgradeVM_Task",
                        "MissingTaskReference",
                        "UpgradeVM_Task returned no task reference.",
                        4218,
                        targetVersion);
                }

                var wait = service.WaitForTaskResult(
                    upgradeTask,
                    VsphereTaskWaitOptions.ForUpgradeVm());
                // Derives the logged code: a successful wait gives 0, a failed wait with HResult
                // -2146233088 gives that value, and a failed wait with HResult 0, or no wait
                // result at all, falls back to 4218.
                var hresult = wait != null && wait.Success
                    ? 0
                    : wait != null && wait.HResult != 0
                        ? wait.HResult
                        : 4218;
                // The structured entry is written for success and failure alike; its message holds
                // diagnostic text only for a failed wait that did return a result.
                CLog.WriteLine(V3StructuredLog.Restore.Completed(
                    "hardware-version-decision",
                    hresult == 0 ? "success" : "failed",
                    hresult,
                    operation: "VimPortType.UpgradeVM_Task",
                    fields: new[]
                    {
                        V3LogField.Value("targetVersion", targetVersion),
                        V3LogField.Value("sdkTask", upgradeTask.Value),
                        V3LogField.Value("sdkState", wait == null ? "missing-result" : wait.State)
                    },
                    message: hresult == 0 || wait == null ? null : wait.ToDiagnosticText()).ToString());

                if (wait != null && wait.Success)
                {
                    return PaidSdkTaskResult.Succeeded("VimPortType.UpgradeVM_Task");
                }

                // Repeats the code choice at the top of the method, minus the success case, so the
                // returned result and the log entry carry the same code.
                var code = wait == null ? 4218 : wait.HResult != 0 ? wait.HResult : 4218;
                // Picks the most specific fault name that is available: the SDK fault type, then
                // the exception type, then a generic label.
                var faultType = wait == null
                    ? "MissingTaskWaitResult"
                    : !string.IsNullOrWhiteSpace(wait.FaultType)
                        ? wait.FaultType
                        : !string.IsNullOrWhiteSpace(wait.ExceptionType)
                            ? wait.ExceptionType
                            : "UpgradeVmTaskFailed";
                var message = wait == null
                    ? "UpgradeVM_Task observation returned no result."
                    : wait.ToDiagnosticText();
                return UpgradeFailed(
                    "VimPortType.UpgradeVM_Task",
                    faultType,
                    message,
                    code,
                    targetVersion);
            }
            catch (Exception ex)
            {
                return UpgradeFailed(
                    "VimPortType.UpgradeVM_Task",
                    ex.GetType().FullName,
                    ex.Message,
                    ex.HResult == 0 ? 4218 : ex.HResult,
                    targetVersion);
            }
        }

        /// <summary>
        /// Shared failure exit for UpgradeHardwareAndWait: records the failure, builds the result,
        /// and records the return, in that order.
        /// </summary>
        private static PaidSdkTaskResult UpgradeFailed(
            string operation,
            string faultType,
            string message,
            int errorCode,
            string targetVersion)
        {
            CFunLog.RecordFailure(
                "UpgradeVM_Task",
                errorCode,
                message,
                faultType + ": " + message,
                CFunLog.Args(CFunLog.Mask, targetVersion));
            var result = PaidSdkTaskResult.Failed(operation, faultType, message, errorCode);
            CFunLog.RecordReturn(
                "UpgradeHardwareAndWait",
                result.ErrorCode,
                CFunLog.Args(CFunLog.Mask, targetVersion));
            return result;
        }

        /// <summary>
        /// Returns null both for a null VM and when the config cannot be read, so callers cannot
        /// tell these cases apart.
        /// </summary>
        public Vim25Api.VirtualMachineConfigInfo ReadConfig(CVirtualMachine vm)
        {
            Vim25Api.VirtualMachineConfigInfo config;
            return vm != null && vm.TryGetConfigInfo(out config) ? config : null;
        }

        /// <summary>
        /// Answers whether the exact descriptor file exists by listing the files in its directory
        /// on the matching datastore; bad input throws instead of returning false.
        /// </summary>
        public bool VirtualDiskBackingExists(string descriptorPath)
        {
            string datastore;
            string directory;
            string fileName;
            if (!TryParseDatastorePath(descriptorPath, out datastore, out directory, out fileName))
            {
                throw new InvalidOperationException("Invalid datastore descriptor path.");
            }

            // SingleOrDefault throws InvalidOperationException when two datastores share the name
            // ignoring case, so duplicate names fail like a missing one.
            var target = _esxi.m_lstDatastores.Cast<CvDatastore>()
                .SingleOrDefault(x => string.Equals(x.m_strDevName, datastore, StringComparison.OrdinalIgnoreCase));
            if (target == null)
            {
                throw new InvalidOperationException("Target datastore was not found.");
            }

            // A null listing means the lookup itself failed, which is kept apart from an empty
            // directory, where the file check simply returns false.
            var files = target.ListSubDirectory(directory, false, false);
            if (files == null)
            {
                throw new InvalidOperationException("Target datastore backing verification failed.");
            }

            return PaidSdkDatastoreCollisionGuard.HasExactFile(files, fileName);
        }

        /// <summary>
        /// Lists disk files that share a directory with any protected descriptor but are not
        /// themselves referenced, as full "[datastore] dir/file" paths of the form
        /// DeleteVirtualDiskBacking accepts.
        /// </summary>
        public IList<string> FindUnreferencedDiskBackings(IEnumerable<string> protectedDescriptorPaths)
        {
            // Blank entries are dropped here, and matching ignores case for both the protected set
            // and the candidates.
            var protectedDisks = new HashSet<string>(
                (protectedDescriptorPaths ?? new string[0]).Where(x => !string.IsNullOrWhiteSpace(x)),
                StringComparer.OrdinalIgnoreCase);
            // Passing a null target skips no VM, so disks referenced by every VM in the inventory,
            // given by UUID, backing object id or descriptor path, are protected too.
            protectedDisks.UnionWith(ExistVmRestoreInventoryReader.ReadOtherVmDiskReferences(_esxi.GetService(), null));
            var protectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A blank or malformed protected path throws here even though it was silently filtered
            // out of the set above.
            foreach (var protectedPath in protectedDescriptorPaths ?? new string[0])
            {
                string datastore;
                string directory;
                string fileName;
                if (!TryParseDatastorePath(protectedPath, out datastore, out directory, out fileName))
                {
                    throw new InvalidOperationException("Invalid protected datastore descriptor path.");
                }
                // Reduces each descriptor to its directory, so several disks in one folder cause
                // only one listing; "[ds1] vm/a.vmdk" becomes "[ds1] vm".
                protectedPaths.Add("[" + datastore + "] " + directory);
            }

            var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var protectedPath in protectedPaths)
            {
                string datastore;
                string directory;
                // Splits the "[ds1] vm" key built above back into datastore "ds1" and directory
                // "vm".
                if (!TryParseDatastoreDirectory(protectedPath, out datastore, out directory))
                {
                    throw new InvalidOperationException("Invalid datastore directory path.");
                }

                var target = _esxi.m_lstDatastores.Cast<CvDatastore>()
                    .SingleOrDefault(x => string.Equals(x.m_strDevName, datastore, StringComparison.OrdinalIgnoreCase));
                if (target == null)
                {
                    throw new InvalidOperationException("Target datastore was not found.");
                }

                var files = target.ListSubDirectory(directory, false, false);
                if (files == null)
                {
                    throw new InvalidOperationException("Target datastore disk inventory failed.");
                }

                // Only entries categorised as disks with a path are considered; other files in the
                // folder are never candidates.
                foreach (var file in files.Where(x =>
                    x != null &&
                    string.Equals(x.category, "Disk", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(x.Path)))
                {
                    // Builds the candidate path with slashes trimmed at the join: directory "vm/"
                    // and file "/b.vmdk" give "[ds1] vm/b.vmdk"; an empty directory leaves just
                    // the file path.
                    var candidate = "[" + datastore + "] " + (string.IsNullOrWhiteSpace(directory)
                        ? file.Path
                        : directory.TrimEnd('/', '\\') + "/" + file.Path.TrimStart('/', '\\'));
                    if (!protectedDisks.Contains(candidate)) candidates.Add(candidate);
                }
            }

            CLog.WriteLine(V3StructuredLog.Restore.Completed(
                "resource-cleanup",
                "success",
                0,
                message: "phase=disk-backing-inventory, protected=" + protectedDisks.Count + " candidates=" + candidates.Count).ToString());
            // Returned as a read-only copy, so callers cannot change the candidate set.
            return candidates.ToList().AsReadOnly();
        }

        /// <summary>
        /// Deletes one disk backing through the virtual disk manager in the datastore's datacenter,
        /// waits for it, and returns a result instead of throwing.
        /// </summary>
        public PaidSdkTaskResult DeleteVirtualDiskBacking(string descriptorPath, string operation)
        {
            string datastoreName;
            string directory;
            string fileName;
            // The parse result is not checked, so a malformed path leaves the datastore name empty
            // and is then reported as a datastore that was not found, in the catch block below.
            TryParseDatastorePath(descriptorPath, out datastoreName, out directory, out fileName);
            // The sanitised file name is used only in the success log message; the SDK call gets
            // the full descriptor path as given.
            fileName = EsxiBackupControlSanitizer.Sanitize(fileName);
            try
            {
                var datastore = _esxi.m_lstDatastores.Cast<CvDatastore>()
                    .SingleOrDefault(x => string.Equals(x.m_strDevName, datastoreName, StringComparison.OrdinalIgnoreCase));
                if (datastore == null)
                {
                    throw new InvalidOperationException("Target datastore was not found: " + datastoreName);
                }

                var service = _esxi.GetService();
                var connection = service.GetSrvConnection()._service;
                var diskManager = service.GetSrvConnection().ServiceContent.virtualDiskManager;
                // The datacenter reference comes from resolving the datastore's placement and is
                // passed along with the descriptor path to DeleteVirtualDisk_Task.
                var datacenter = VsphereDsPlacementResolver.ResolveDatastore(service, datastore).SdkDatacenterMor;
                var task = connection.DeleteVirtualDisk_Task(diskManager, descriptorPath, datacenter);
                if (task == null)
                {
                    CFunLog.RecordFailure("DeleteVirtualDisk_Task", 4218, "DeleteVirtualDisk_Task returned no task reference.", "MissingTaskReference", CFunLog.Args(CFunLog.Mask, descriptorPath, CFunLog.Mask));
                    var missingTask = PaidSdkTaskResult.Failed(
                        operation,
                        "MissingTaskReference",
                        "DeleteVirtualDisk_Task returned no task reference.",
                        4218);
                    CFunLog.RecordReturn(
                        "DeleteVirtualDiskBacking",
                        missingTask.ErrorCode,
                        CFunLog.Args(descriptorPath, "Operation:" + operation));
                    return missingTask;
                }

                var wait = service.WaitForTaskResult(
                    task,
                    VsphereTaskWaitOptions.ForSdkTask(
                        "resource-cleanup",
                        "VimPortType.DeleteVirtualDisk_Task",
                        10800,
                        false));
                var successful = wait != null && wait.Success;
                // The task wait text is kept so that it can serve both as the failure log text and
                // as the failed result's message.
                var sdkResult = ServiceUtil.LegacyTaskWaitText(wait);
                if (!successful)
                {
                    CFunLog.RecordFailure("WaitForTask", 4218, sdkResult, "DeleteVirtualDiskTaskFailed: " + sdkResult, CFunLog.Args(CFunLog.Mask));
                }
                // The success message names only the file, while the failure message adds the
                // datastore, the full descriptor path and the SDK result text.
                CLog.WriteLine(V3StructuredLog.Restore.Completed(
                    "resource-cleanup",
                    successful ? "success" : "failed",
                    successful ? 0 : 4218,
                    operation: "VimPortType.DeleteVirtualDisk_Task",
                    fields: new[]
                    {
                        V3LogField.Value("descriptorPath", descriptorPath),
                        V3LogField.Value("datastoreMor", ManagedObjectIdentity(datastore.m_datastoreMor)),
                        V3LogField.Value("datacenterMor", ManagedObjectIdentity(datacenter)),
                        V3LogField.Value("sdkTask", task.Value),
                        V3LogField.Value("sdkState", wait == null ? "missing-result" : wait.State)
                    },
                    message: successful
                        ? "phase=disk-backing-delete, file=" + fileName
                            + ", datastoreMor=" + ManagedObjectIdentity(datastore.m_datastoreMor)
                            + ", datacenterMor=" + ManagedObjectIdentity(datacenter)
                        : "phase=disk-backing-delete, datastore=" + datastoreName
                            + ", datastoreMor=" + ManagedObjectIdentity(datastore.m_datastoreMor)
                            + ", datacenterMor=" + ManagedObjectIdentity(datacenter)
                            + ", descriptorPath=" + descriptorPath
                            + ", sdkResult=" + sdkResult).ToString());
                // Every failed wait reports 4218, whatever HResult the wait itself carried.
                var result = successful
                    ? PaidSdkTaskResult.Succeeded(operation)
                    : PaidSdkTaskResult.Failed(
                        operation,
                        "DeleteVirtualDiskTaskFailed",
                        sdkResult,
                        4218);
                if (!result.Success)
                {
                    CFunLog.RecordReturn(
                        "DeleteVirtualDiskBacking",
                        result.ErrorCode,
                        CFunLog.Args(descriptorPath, "Operation:" + operation));
                }

                return result;
            }
            catch (Exception ex)
            {
                CFunLog.RecordFailure("DeleteVirtualDisk_Task", ex.HResult == 0 ? 4218 : ex.HResult, ex.Message, ex.GetType().Name + ": " + ex.Message, CFunLog.Args(CFunLog.Mask, descriptorPath, CFunLog.Mask));
                CLog.WriteLine(V3StructuredLog.Restore.Completed(
                    "resource-cleanup",
                    "failed",
                    4218,
                    operation: "VimPortType.DeleteVirtualDisk_Task",
                    message: "phase=disk-backing-delete, " + ex.GetType().Name + ": " + ex.Message).ToString());
                var result = PaidSdkTaskResult.Failed(
                    operation,
                    ex.GetType().Name,
                    ex.Message,
                    4218);
                CFunLog.RecordReturn(
                    "DeleteVirtualDiskBacking",
                    result.ErrorCode,
                    CFunLog.Args(descriptorPath, "Operation:" + operation));
                return result;
            }
        }

        /// <summary>
        /// Formats a managed object reference for logs: null gives "*", and type "Datastore" with
        /// value "datastore-12" gives "Datastore:datastore-12".
        /// </summary>
        private static string ManagedObjectIdentity(Vim25Api.ManagedObjectReference managedObject)
        {
            return managedObject == null
                ? "*"
                : (managedObject.type ?? string.Empty) + ":" + (managedObject.Value ?? string.Empty);
        }

        /// <summary>
        /// Splits "[datastore] dir/file" into its three parts: "[ds1] vm/disk.vmdk" gives "ds1",
        /// "vm" and "disk.vmdk"; "[ds1] disk.vmdk" leaves the directory empty.
        /// </summary>
        private static bool TryParseDatastorePath(string value, out string datastore, out string directory, out string fileName)
        {
            datastore = string.Empty;
            directory = string.Empty;
            fileName = string.Empty;
            // Null input is treated as empty and fails the bracket test below.
            var trimmed = (value ?? string.Empty).Trim();
            if (!trimmed.StartsWith("[", StringComparison.Ordinal))
            {
                return false;
            }

            var end = trimmed.IndexOf(']');
            // Rejects a missing "]" (-1) and an empty name "[]" (index 1).
            if (end <= 1)
            {
                return false;
            }

            datastore = trimmed.Substring(1, end - 1).Trim();
            // Backslashes become forward slashes, so "[ds1] vm\disk.vmdk" splits the same way as
            // with "/".
            var relative = trimmed.Substring(end + 1).Trim().Replace('\\', '/');
            var slash = relative.LastIndexOf('/');
            if (slash < 0)
            {
                fileName = relative;
                return datastore.Length > 0 && fileName.Length > 0;
            }

            directory = relative.Substring(0, slash);
            fileName = relative.Substring(slash + 1);
            // A path ending in a slash, such as "[ds1] vm/", has an empty file name and fails.
            return datastore.Length > 0 && fileName.Length > 0;
        }

        /// <summary>
        /// Same bracket parsing as TryParseDatastorePath, but the whole remainder is the directory
        /// and may be empty; only the datastore name must be non-empty.
        /// </summary>
        private static bool TryParseDatastoreDirectory(string value, out string datastore, out string directory)
        {
            datastore = string.Empty;
            directory = string.Empty;
            var trimmed = (value ?? string.Empty).Trim();
            if (!trimmed.StartsWith("[", StringComparison.Ordinal)) return false;
            var end = trimmed.IndexOf(']');
            if (end <= 1) return false;
            datastore = trimmed.Substring(1, end - 1).Trim();
            directory = trimmed.Substring(end + 1).Trim().Replace('\\', '/');
            return datastore.Length > 0;
        }

    }

    /// <summary>
    /// Read-only inventory queries that take the service or host connection as input and build
    /// case-insensitive sets.
    /// </summary>
    internal static class ExistVmRestoreInventoryReader
    {
        internal static Vim25Api.VirtualMachineConfigInfo ReadCurrentConfig(CVirtualMachine vm)
        {
            Vim25Api.VirtualMachineConfigInfo config;
            return vm != null && vm.TryGetConfigInfo(out config) ? config : null;
        }

        /// <summary>
        /// For every VM apart from target, reads the "config" property and collects each disk's
        /// UUID, backing object id and descriptor path into one set of mixed identifiers.
        /// </summary>
        internal static ISet<string> ReadOtherVmDiskReferences(
            ServiceUtil service,
            Vim25Api.ManagedObjectReference target)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var vms = service.GetDecendentMoRefs(null, "VirtualMachine", null);
            foreach (Vim25Api.ManagedObjectReference mor in vms.Cast<Vim25Api.ManagedObjectReference>())
            {
                // Target VM is matched by reference value only, compared ordinally; with a null
                // target no VM is skipped.
                if (target != null && string.Equals(mor.Value, target.Value, StringComparison.Ordinal)) continue;
                var contents = service.GetObjectProperties(null, mor, new[] { "config" });
                // A VM whose config property cannot be read yields a null config, which is handed
                // to FromConfig as is.
                var config = contents != null && contents.Length > 0 && contents[0] != null &&
                    contents[0].propSet != null && contents[0].propSet.Length > 0
                    ? contents[0].propSet[0].val as Vim25Api.VirtualMachineConfigInfo : null;
                foreach (var disk in VmRestoreDiskInventory.FromConfig(config).Disks)
                {
                    Add(result, disk.Uuid);
                    Add(result, disk.BackingObjectId);
                    Add(result, disk.DescriptorPath);
                }
            }
            return result;
        }

        /// <summary>
        /// Collects the names under which a restored network adapter may refer to an accessible
        /// network; a missing config target throws rather than giving an empty set.
        /// </summary>
        internal static ISet<string> ReadAccessibleNetworkIds(CvExsi esxi)
        {
            if (esxi == null) throw new ArgumentNullException(nameof(esxi));
            var target = esxi.QueryRestoreConfigTarget();
            if (target == null) throw new InvalidOperationException("Target network inventory is unavailable.");

            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var network in target.network ?? new Vim25Api.VirtualMachineNetworkInfo[0])
            {
                var summary = network == null ? null : network.network;
                // Networks that are inaccessible or unnamed are left out, so they never count as
                // available.
                if (summary == null || !summary.accessible || string.IsNullOrWhiteSpace(summary.name))
                {
                    continue;
                }
                // Each standard network is added both bare and prefixed: "VM Network" adds "VM
                // Network" and "standard:VM Network".
                result.Add(summary.name);
                result.Add("standard:" + summary.name);
            }
            foreach (var portgroup in target.distributedVirtualPortgroup ?? new Vim25Api.DistributedVirtualPortgroupInfo[0])
            {
                if (portgroup == null || string.IsNullOrWhiteSpace(portgroup.switchUuid)
                    || string.IsNullOrWhiteSpace(portgroup.portgroupKey))
                {
                    continue;
                }
                // A portgroup adds "dvs:<switch uuid>:<key>", the bare key and, if present, its
                // name; all three match ignoring case.
                result.Add("dvs:" + portgroup.switchUuid + ":" + portgroup.portgroupKey);
                result.Add(portgroup.portgroupKey);
                if (!string.IsNullOrWhiteSpace(portgroup.portgroupName))
                    result.Add(portgroup.portgroupName);
            }
            return result;
        }

        /// <summary>
        /// Ignores blank values and stores the others trimmed, so " abc " and "abc" count as one
        /// entry.
        /// </summary>
        private static void Add(ISet<string> values, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                values.Add(value.Trim());
            }
        }
    }

    /// <summary>
    /// Holds a resolved datastore placement: the datastore's reference and name, the datacenter's
    /// inventory path and, for vCenter, the datacenter reference.
    /// </summary>
    internal sealed class VsphereDsPlacement
    {
        internal VsphereDsPlacement(
            bool isVCenter,
            Vim25Api.ManagedObjectReference datastoreMor,
            Vim25Api.ManagedObjectReference sdkDatacenterMor,
            string datastoreName,
            string datacenterInventoryPath)
        {
            if (datastoreMor == null) throw new ArgumentNullException(nameof(datastoreMor));
            if (string.IsNullOrWhiteSpace(datastoreName)) throw new ArgumentException("Datastore name is required.", nameof(datastoreName));
            if (string.IsNullOrWhiteSpace(datacenterInventoryPath)) throw new ArgumentException("Datacenter inventory path is required.", nameof(datacenterInventoryPath));
            // Outside vCenter the datacenter reference may be null; for vCenter it is required.
            if (isVCenter && sdkDatacenterMor == null) throw new ArgumentException("vCenter placement requires a datacenter MOR.", nameof(sdkDatacenterMor));
            IsVCenter = isVCenter;
            // References are copied into new instances, so a later change to the caller's objects
            // does not alter this placement.
            DatastoreMor = Copy(datastoreMor);
            SdkDatacenterMor = Copy(sdkDatacenterMor);
            DatastoreName = datastoreName;
            DatacenterInventoryPath = datacenterInventoryPath;
        }

        internal bool IsVCenter { get; private set; }
        internal Vim25Api.ManagedObjectReference DatastoreMor { get; private set; }
        internal Vim25Api.ManagedObjectReference SdkDatacenterMor { get; private set; }
        internal string DatastoreName { get; private set; }
        internal string DatacenterInventoryPath { get; private set; }

        private static Vim25Api.ManagedObjectReference Copy(Vim25Api.ManagedObjectReference value)
        {
            return value == null ? null : new Vim25Api.ManagedObjectReference
            {
                type = value.type,
                Value = value.Value
            };
        }
    }

    /// <summary>
    /// Carries why a datastore name could not be resolved, along with how many candidates matched;
    /// "Ambiguous", "ds1" and 2 give the message "Ambiguous: ds1, matchingCandidateCount=2".
    /// </summary>
    internal sealed class VsphereDsResolutionException : InvalidOperationException
    {
        internal VsphereDsResolutionException(
            string reason,
            string datastoreName,
            int matchingCandidateCount)
            : base(reason + ": " + datastoreName + ", matchingCandidateCount=" + matchingCandidateCount)
        {
            Reason = reason;
            // A null name is stored as empty; in the message it also shows as empty, since
            // concatenating null adds nothing.
            DatastoreName = datastoreName ?? string.Empty;
            MatchingCandidateCount = matchingCandidateCount;
        }

        internal string Reason { get; private set; }
        internal string DatastoreName { get; private set; }
        internal int MatchingCandidateCount { get; private set; }
    }

}
