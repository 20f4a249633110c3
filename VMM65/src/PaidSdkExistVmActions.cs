/*
 * Implements the paid SDK VM actions used by the existing-VM restore flow. Power-off, snapshot
 * cleanup and CBT reset act on the VM or a backup control object directly, and turn any outcome
 * into a VmRestoreOperationResult with a fixed fallback code. Hardware upgrade and config reads go
 * to a shared operations object. Device preparation, rollback, finalization and backing deletion
 * go to a reconciler built over that same operations object.
 */
using System;

namespace VMM65
{
    internal sealed class PaidSdkExistVmActions : IPaidSdkExistVmActions
    {
        private readonly ServiceUtil _serviceUtil;
        private readonly CErrorInfo _errorInfo;
        private readonly PaidSdkExistVmRestoreOperations _operations;
        private readonly PaidSdkDeviceReconciler _reconciler;

        /// <summary>
        /// serviceUtil and esxi must be non-null. A null errorInfo is replaced by a new CErrorInfo,
        /// which ResetCbt later passes to the backup control factory.
        /// </summary>
        internal PaidSdkExistVmActions(
            ServiceUtil serviceUtil, CvExsi esxi, int taskId,
            CErrorInfo errorInfo)
        {
            if (serviceUtil == null)
            {
                throw new ArgumentNullException("serviceUtil");
            }
            if (esxi == null)
            {
                throw new ArgumentNullException("esxi");
            }
            _serviceUtil = serviceUtil;
            _errorInfo = errorInfo ?? new CErrorInfo();
            _operations = new PaidSdkExistVmRestoreOperations(esxi, taskId);
            _reconciler = new PaidSdkDeviceReconciler(_operations);
        }

        public VmRestoreOperationResult PowerOff(CVirtualMachine vm)
        {
            try
            {
                // A null VM skips the call and fails with 4219 and the generic message. If the VM
                // reports an error whose code is 0, the code becomes 4219 while the VM's own
                // message is kept; exceptions are caught and reported as the type name followed by
                // the message.
                if (vm != null && vm.PowerOffVm(true))
                {
                    return VmRestoreOperationResult.Succeeded();
                }
                var error = vm == null ? null : vm.GetErrorInfo();
                return VmRestoreOperationResult.Failed(
                    error != null && error.GetErrorCode() != 0
                        ? error.GetErrorCode() : 4219,
                    error == null ? "target VM power off failed" : error.GetErrorInfo());
            }
            catch (Exception ex)
            {
                return VmRestoreOperationResult.Failed(
                    4219, ex.GetType().Name + ": " + ex.Message);
            }
        }

        public PaidSdkTaskResult UpgradeHardware(CVirtualMachine vm, string targetVersion)
        {
            return _operations.UpgradeHardwareAndWait(vm, targetVersion);
        }

        public Vim25Api.VirtualMachineConfigInfo ReadConfig(CVirtualMachine vm)
        {
            return _operations.ReadConfig(vm);
        }

        public ExistVmReconcileExecutionResult PrepareDevices(
            CVirtualMachine vm, ExistVmReconcilePlan plan)
        {
            return _reconciler.PrepareRequiredDevices(vm, plan);
        }

        public ExistVmReconcileExecutionResult RollbackPrepared(
            CVirtualMachine vm, ExistVmReconcileExecutionResult prepared)
        {
            return _reconciler.RollbackPreparedDevices(vm, prepared);
        }

        public ExistVmReconcileExecutionResult FinalizeDevices(
            CVirtualMachine vm, ExistVmReconcilePlan plan,
            ExistVmDeviceBindingSet bindings)
        {
            return _reconciler.FinalizeDevices(vm, plan, bindings, true);
        }

        public ExistVmReconcileExecutionResult DeleteDetachedBackings(
            Vim25Api.VirtualMachineConfigInfo finalConfig,
            ExistVmReconcileExecutionResult finalized)
        {
            return _reconciler.DeleteDetachedDiskBackings(finalConfig, finalized);
        }

        public VmRestoreOperationResult CleanupSnapshots(CVirtualMachine vm)
        {
            // The preset message is what a null VM reports. For a non-null VM the out argument
            // always overwrites it, and a null message from the VM falls back to the generic text
            // with code 4218.
            string message = "target VM is required";
            return vm != null && vm.RemoveAllSnapshotsAndVerify(out message)
                ? VmRestoreOperationResult.Succeeded()
                : VmRestoreOperationResult.Failed(4218, message ?? "snapshot cleanup failed");
        }

        public VmRestoreOperationResult ResetCbt(CVirtualMachine vm)
        {
            try
            {
                var backup = EsxiBackupControlFactory.Create(
                    false, _serviceUtil, _errorInfo);
                // CBT counts as reset only if disabling succeeds, the follow-up state read
                // succeeds, and that state is Disabled. The failure code and message come from the
                // first failing call in that order, or else 4217 with "CBT remains enabled"; for
                // example, a successful disable followed by a failed read reports the read's code.
                var disable = backup.SetEnabled(vm, false);
                var state = backup.ReadState(vm);
                if (disable.Success && state.Success
                    && state.State == EsxiCbtState.Disabled)
                {
                    return VmRestoreOperationResult.Succeeded();
                }
                return VmRestoreOperationResult.Failed(
                    !disable.Success ? disable.ErrorCode
                        : !state.Success ? state.ErrorCode : 4217,
                    !disable.Success ? disable.ErrorMessage
                        : !state.Success ? state.ErrorMessage
                        : "CBT remains enabled");
            }
            catch (Exception ex)
            {
                return VmRestoreOperationResult.Failed(
                    4217, ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
