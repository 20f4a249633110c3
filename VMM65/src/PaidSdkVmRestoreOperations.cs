/*
 * Provisions a planned VM on an ESXi host for restore and supports the matching probes and
 * cleanup. It probes target health and external backing references, evaluates datastore capacity,
 * and removes a VM or a restore directory after failure. Provision checks that the plan is ready
 * and the datastore matches its placement, refuses if the planned VMX already exists, creates the
 * directory, reports it through a callback, then asks the host to create the VM. The target
 * datastore and placement are stored in fields by ProbeTargetHealth or Provision. RemoveDirectory
 * reads those fields and fails until one of those methods has stored a target.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using VMHelper.Logging;
using VMHelper.Restore;
using Vim25Api;

namespace VMM65
{
    internal sealed class PaidSdkVmRestoreOperations : IPaidSdkVmRestoreOperations, IPaidSdkRestorePreflightOperations
    {
        /// <summary>
        /// Host wrapper used for the probes, VM creation, error details and VM destruction.
        /// </summary>
        private readonly CvExsi _esxi;
        /// <summary>
        /// Set by ProbeTargetHealth or Provision and read by RemoveDirectory; null until a target
        /// has been seen.
        /// </summary>
        private CvDatastore _targetDatastore;
        private VsphereDsPlacement _targetPlacement;

        internal PaidSdkVmRestoreOperations(CvExsi esxi)
        {
            _esxi = esxi ?? throw new ArgumentNullException("esxi");
        }

        public PaidSdkRestoreHealthEvidence ProbeTargetHealth(
            VmRestoreExecutionPlan execution,
            string targetVmxPath,
            CancellationToken cancellationToken)
        {
            // Stores the target before probing, so directory cleanup can still work if the restore
            // never reaches Provision.
            if (execution != null && execution.Target != null)
            {
                _targetDatastore = execution.Target.Datastore;
                _targetPlacement = execution.Target.VspherePlacement;
            }

            return PaidSdkTargetHealthProbe.Probe(_esxi, execution, targetVmxPath, cancellationToken);
        }

        /// <summary>
        /// Delegates without touching the stored target fields.
        /// </summary>
        public ProbeFact ProbeExternalBackingReferences(
            VmRestoreExecutionPlan execution,
            string targetDirectoryName,
            CancellationToken cancellationToken,
            out string diagnostic)
        {
            return PaidSdkTargetHealthProbe.ProbeExternalBackingReferences(
                _esxi,
                execution,
                targetDirectoryName,
                cancellationToken,
                out diagnostic);
        }

        public VmRestoreDatastoreCapacityResult EvaluateDatastoreCapacity(
            VmRestoreExecutionPlan execution,
            long requiredBytes,
            CancellationToken cancellationToken)
        {
            // Cancellation is checked only once, before the datastore is refreshed.
            cancellationToken.ThrowIfCancellationRequested();

            VmRestoreTargetSpec target = execution == null ? null : execution.Target;
            CvDatastore datastore = target == null ? null : target.Datastore;
            // The result of Update(false) is passed to the evaluator along with the sizes, which
            // are read after that call. With no datastore, the update result and both sizes are 0
            // and the availability flag is false.
            int updateResult = datastore == null ? 0 : datastore.Update(false);
            return VmRestoreDatastoreCapacityEvaluator.Evaluate(
                target == null ? string.Empty : target.DatastoreName,
                requiredBytes,
                datastore != null,
                updateResult,
                datastore == null ? 0L : datastore.m_llSizeTotal,
                datastore == null ? 0L : datastore.m_llSizeUsed);
        }

        public PaidSdkRestoreResult Provision(
            VmRestoreExecutionPlan execution,
            VirtualMachineConfigSpec plannedConfig,
            Action<string> directoryCreated,
            PaidSdkVmCreatedCallback vmCreated,
            CancellationToken cancellationToken)
        {
            // Checks run in a fixed order: plan state, datastore object, placement, planned
            // config, VMX name, then the existing-file precheck; nothing is created on the
            // datastore until all pass.
            if (execution == null ||
                execution.State != VmRestoreExecutionPlanState.Ready)
            {
                return PaidSdkRestoreResult.Failed(
                    4218,
                    "restore execution plan is not ready");
            }

            VmRestoreTargetSpec target = execution.Target;
            CvDatastore datastore = target == null ? null : target.Datastore;
            string directory = target == null
                ? string.Empty
                : target.VmDirectoryName;
            VMHelper.Restore.RestoreV3LogContext context =
                execution.LogContext;
            // 0 when there is no context or TaskId; the log below turns a non-positive id into
            // null, and the same value is passed to directory creation.
            int taskId = context == null || !context.TaskId.HasValue
                ? 0
                : context.TaskId.Value;
            if (datastore == null)
            {
                return PaidSdkRestoreResult.Failed(
                    4252,
                    "target datastore object is unavailable");
            }
            // target is known to be non-null here because a null target already produced a null
            // datastore above.
            if (target.VspherePlacement == null)
            {
                return PaidSdkRestoreResult.Failed(
                    4252,
                    "target datastore placement is unavailable");
            }
            try
            {
                // Throws when the datastore does not fit the placement, and the exception message
                // becomes the failure text.
                VsphereDsPlacementResolver.ValidateDatastore(
                    target.VspherePlacement,
                    datastore.m_datastoreMor);
            }
            catch (Exception placementException)
            {
                return PaidSdkRestoreResult.Failed(
                    4252,
                    placementException.Message);
            }
            // Stored only after the placement is validated, and before the remaining checks, so
            // later cleanup uses a validated datastore and placement even if provisioning stops
            // below.
            _targetDatastore = datastore;
            _targetPlacement = target.VspherePlacement;
            if (plannedConfig == null)
            {
                return PaidSdkRestoreResult.Failed(
                    4218,
                    "planned VM config is unavailable");
            }

            // Keeps only the file name, because the existing-file check compares names inside the
            // target directory.
            string vmxFileName = GetPlannedVmxFileName(plannedConfig);
            if (string.IsNullOrWhiteSpace(vmxFileName))
            {
                return PaidSdkRestoreResult.Failed(
                    4218,
                    "planned VMX path is unavailable");
            }

            System.Collections.Generic.List<CvDatastoreFile> datastoreRoot;
            try
            {
                // Listing the root first shows whether the target directory exists; an error or
                // null listing fails the precheck rather than being taken as absent.
                datastoreRoot = _targetDatastore.ListDirectory();
            }
            catch (Exception ex)
            {
                return VmxPrecheckFailed(ex.Message);
            }
            if (datastoreRoot == null) return VmxPrecheckFailed(
                "datastore root enumeration returned no result");

            bool directoryExists =
                PaidSdkDatastoreCollisionGuard.HasExactDirectory(
                    datastoreRoot,
                    directory);
            // Without the directory the VMX cannot exist, so the subdirectory listing is skipped.
            bool vmxExists = false;
            if (directoryExists)
            {
                System.Collections.Generic.List<CvDatastoreFile> targetFiles;
                try
                {
                    targetFiles = _targetDatastore.ListSubDirectory(
                        directory,
                        false,
                        false);
                }
                catch (Exception ex)
                {
                    return VmxPrecheckFailed(ex.Message);
                }
                if (targetFiles == null) return VmxPrecheckFailed(
                    "target directory enumeration returned no result");
                vmxExists = PaidSdkDatastoreCollisionGuard.HasExactFile(
                    targetFiles,
                    vmxFileName);
            }
            // Logs the precheck outcome either way, using code 4223 when the file exists and "0"
            // otherwise.
            CLog.WriteLine(RestoreStageLog.FormatDiagnostic(
                "Provision",
                null,
                new RestoreV3EventContext(
                    taskId > 0 ? (int?)taskId : null,
                    "vm-provisioning",
                    null),
                vmxExists
                    ? 4223.ToString(CultureInfo.InvariantCulture)
                    : "0",
                RestoreStageLog.Field("state", "vmx-precheck"),
                RestoreStageLog.Field("directory", directory),
                RestoreStageLog.Field("file", vmxFileName),
                RestoreStageLog.Field("directoryExists", directoryExists),
                RestoreStageLog.Field("exists", vmxExists)));
            // An existing VMX stops provisioning, so the directory and existing files are left
            // untouched.
            if (vmxExists)
            {
                return PaidSdkRestoreResult.Failed(
                    4223,
                    "vmx-already-exists: target VMX file already exists: " +
                    vmxFileName);
            }

            // Times only the directory creation call, for the log entries below.
            Stopwatch directoryWatch = Stopwatch.StartNew();
            string directoryResult = _targetDatastore.CreateRestoreFolderExact(
                directory, taskId, _targetPlacement);
            directoryWatch.Stop();
            // Success or failure is decided only by a case-insensitive "Error:" prefix on the
            // returned text.
            if (directoryResult.StartsWith("Error:", StringComparison.OrdinalIgnoreCase))
            {
                CLog.WriteLine(V3StructuredLog.Restore.Completed(
                    "vm-directory-create",
                    "failed",
                    4233,
                    null,
                    "VimPortType.MakeDirectory",
                    directoryWatch.ElapsedMilliseconds,
                    new[]
                    {
                        V3LogField.Value("provider", "PaidSdk"),
                        V3LogField.Value("directory", directory)
                    },
                    directoryResult).ToString());
                return PaidSdkRestoreResult.Failed(
                    4233,
                    "failed to create the planned datastore directory: " + directoryResult);
            }
            CLog.WriteLine(V3StructuredLog.Restore.Completed(
                "vm-directory-create",
                "success",
                0,
                null,
                "VimPortType.MakeDirectory",
                directoryWatch.ElapsedMilliseconds,
                new[]
                {
                    V3LogField.Value("provider", "PaidSdk"),
                    V3LogField.Value("directory", directory)
                },
                null).ToString());
            // Reported after the directory exists and before VM creation, so the caller can remove
            // the directory if later steps fail or are cancelled.
            directoryCreated.Invoke(directory);

            // The only cancellation check in this method, placed after the directory is created
            // and reported.
            if (cancellationToken.IsCancellationRequested) return PaidSdkRestoreResult.Cancelled();

            CVirtualMachine vm = null;
            // Passes vmCreated through to the host; partial describes any partially created VM the
            // host found when creation failed.
            int code = _esxi.CreatePlannedVirtualMachine(plannedConfig, context, vmCreated, ref vm, out PaidSdkPartialVmSelectionResult partial);
            if (code != 0)
            {
                CErrorInfo error = _esxi.GetErrorInfo();
                // Uses the host's error text when available and carries partial VM discovery
                // state, which is Unknown when the host returned none.
                return PaidSdkRestoreResult.Failed(
                    code,
                    error == null ? "SDK VM creation failed" : error.GetErrorInfo(),
                    partial == null ? PaidSdkPartialVmDiscoveryState.Unknown : partial.State,
                    partial == null ? "partial VM discovery returned no result" : partial.Diagnostic);
            }
            // A zero code without a VM object is still treated as failure.
            if (vm == null) return PaidSdkRestoreResult.Failed(
                4223,
                "SDK VM object initialization failed");

            return PaidSdkRestoreResult.Succeeded(vm);
        }

        /// <summary>
        /// Takes the text after the last forward or back slash, so "[ds1] vm1/vm1.vmx" gives
        /// "vm1.vmx"; a missing path gives an empty name, which Provision rejects.
        /// </summary>
        private static string GetPlannedVmxFileName(VirtualMachineConfigSpec plannedConfig)
        {
            string path = plannedConfig != null && plannedConfig.files != null
                ? plannedConfig.files.vmPathName ?? string.Empty
                : string.Empty;
            int slash = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
            return slash < 0 ? path : path.Substring(slash + 1);
        }

        /// <summary>
        /// Every precheck failure shares code 4223 and a sanitized message.
        /// </summary>
        private static PaidSdkRestoreResult VmxPrecheckFailed(string message)
        {
            return PaidSdkRestoreResult.Failed(
                4223,
                "target VMX precheck failed: " + Sanitize(message));
        }

        /// <summary>
        /// Delegates to the host and does not use the stored target fields.
        /// </summary>
        public VmRestoreCleanupResult RemoveVirtualMachine(ManagedObjectReference vmMor, CancellationToken cancellationToken)
        {
            return _esxi.DestroyVirtualMachineAndWait(vmMor, cancellationToken);
        }

        /// <summary>
        /// An empty error, or one saying the path was not found, counts as success, so repeating
        /// cleanup after the folder is gone still succeeds.
        /// </summary>
        public VmRestoreCleanupResult RemoveDirectory(string directoryName, CancellationToken cancellationToken)
        {
            if (_targetDatastore == null) return VmRestoreCleanupResult.Failed("target datastore is unavailable");
            if (_targetPlacement == null)
            {
                return VmRestoreCleanupResult.Failed(
                    "target datastore placement is unavailable; manual cleanup may be required");
            }
            string error = _targetDatastore.DeleteFolderAndWait(directoryName, _targetPlacement);
            return string.IsNullOrEmpty(error) || IsDatastorePathAlreadyAbsent(error) ? VmRestoreCleanupResult.Succeeded() : VmRestoreCleanupResult.Failed(Sanitize(error));
        }

        /// <summary>
        /// Both substrings must appear anywhere in the text, case-insensitively: "File [ds1] vm1
        /// was not found" gives true, while a null or blank message gives false.
        /// </summary>
        internal static bool IsDatastorePathAlreadyAbsent(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return false;
            return message.IndexOf("File ", StringComparison.OrdinalIgnoreCase) >= 0 &&
                   message.IndexOf(" was not found", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Replaces CR and LF with spaces so the text stays on one line, then cuts it to 512
        /// characters; "\r\n" becomes two spaces.
        /// </summary>
        private static string Sanitize(string message)
        {
            string clean = (message ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            return clean.Length <= 512 ? clean : clean.Substring(0, 512);
        }
    }
}
