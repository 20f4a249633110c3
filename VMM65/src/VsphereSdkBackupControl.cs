/*
 * Drives changed block tracking (CBT) and backup snapshots for a CVirtualMachine through vSphere
 * SDK calls, returning result objects tagged "vSphereSDK" instead of throwing. CBT changes go
 * through an IPaidSdkCbtOperations (by default the nested PaidSdkCbtOperations) in the order read,
 * compare, reconfigure, read again and verify. Snapshot creation goes to a VsphereSnapshotCreator
 * over the injected create operations, and snapshot removal calls the VM directly. The public
 * methods catch exceptions and turn them into failure results, with request cancellations given
 * their own failure kind. The CErrorInfo given to the constructor is attached to failure results
 * and is shared with the default CBT operations.
 */
using System;
using System.ServiceModel;
using Vim25Api;

namespace VMM65
{
    internal sealed class VsphereSdkBackupControl : IEsxiBackupControl, IEsxiCbtControl
    {
        /// <summary>
        /// Attached to every failure result that EnsureCbtEnabled, the snapshot methods and the
        /// default CBT operations build; the constructor does not check it for null.
        /// </summary>
        private readonly CErrorInfo _errorInfo;
        private readonly IPaidSdkCbtOperations _cbtOperations;
        private readonly IVsphereSnapshotCreateOperations _snapshotCreateOperations;

        /// <summary>
        /// Default wiring: CBT calls go to the nested PaidSdkCbtOperations, which shares this error
        /// info, and snapshot creation goes to a new VsphereSnapshotCreateOperations.
        /// </summary>
        internal VsphereSdkBackupControl(CErrorInfo errorInfo)
            : this(errorInfo, new PaidSdkCbtOperations(errorInfo), new VsphereSnapshotCreateOperations())
        {
        }

        /// <summary>
        /// Takes the caller's CBT operations but keeps the default snapshot creation operations.
        /// </summary>
        internal VsphereSdkBackupControl(CErrorInfo errorInfo, IPaidSdkCbtOperations cbtOperations)
            : this(errorInfo, cbtOperations, new VsphereSnapshotCreateOperations())
        {
        }

        internal VsphereSdkBackupControl(
            CErrorInfo errorInfo,
            IPaidSdkCbtOperations cbtOperations,
            IVsphereSnapshotCreateOperations snapshotCreateOperations)
        {
            _errorInfo = errorInfo;
            // Both operation dependencies are required, while errorInfo may be null.
            _cbtOperations = cbtOperations ?? throw new ArgumentNullException(nameof(cbtOperations));
            _snapshotCreateOperations = snapshotCreateOperations ?? throw new ArgumentNullException(nameof(snapshotCreateOperations));
        }

        public string ProviderName
        {
            // The nested operations class hardcodes the same literal, so results from both layers
            // carry one provider name.
            get { return "vSphereSDK"; }
        }

        public EsxiBackupControlResult ProbeCapabilities(CVirtualMachine vm)
        {
            // Reports success without querying the VM; vm is not used.
            return EsxiBackupControlResult.FromSuccess(ProviderName, "probe");
        }

        /// <summary>
        /// With force set, the first state read is skipped, so Reconfigure runs even if CBT is
        /// already on. Every failure keeps SetEnabled's code and message but is reported as Fatal,
        /// whatever kind SetEnabled gave it.
        /// </summary>
        public EsxiBackupControlResult EnsureCbtEnabled(CVirtualMachine vm, bool force)
        {
            EsxiCbtOperationResult result = SetEnabled(vm, true, force);
            return result.Success
                ? EsxiBackupControlResult.FromSuccess(ProviderName, "cbt")
                : EsxiBackupControlResult.FromFailure(ProviderName, "cbt", result.ErrorCode, result.ErrorMessage, _errorInfo, EsxiCbtFailureKind.Fatal);
        }

        /// <summary>
        /// A thrown exception becomes a failed state result with code 4217, "Type: message" text
        /// and a kind from ClassifyCbtPreparationFailure. A failed result returned without throwing
        /// passes through unchanged.
        /// </summary>
        public EsxiCbtStateResult ReadState(CVirtualMachine vm)
        {
            try
            {
                return _cbtOperations.ReadState(vm);
            }
            catch (Exception e)
            {
                return EsxiCbtStateResult.Failed(
                    ProviderName,
                    4217,
                    e.GetType().Name + ": " + e.Message,
                    ClassifyCbtPreparationFailure(e));
            }
        }

        /// <summary>
        /// Always reads the state first, so a VM already in the requested state needs no
        /// reconfigure task.
        /// </summary>
        public EsxiCbtOperationResult SetEnabled(CVirtualMachine vm, bool enabled)
        {
            return SetEnabled(vm, enabled, force: false);
        }

        /// <summary>
        /// Example: enabled=true, the first read returns Disabled, Reconfigure succeeds, the second
        /// read still returns Disabled. The result is a failure with state Disabled, code 4217 and
        /// kind Unavailable. It is the only failure built with the fifth argument true.
        /// </summary>
        private EsxiCbtOperationResult SetEnabled(CVirtualMachine vm, bool enabled, bool force)
        {
            EsxiCbtState desiredState = enabled ? EsxiCbtState.Enabled : EsxiCbtState.Disabled;
            try
            {
                // Stays Unknown under force, so a failed reconfigure then reports Unknown as the
                // prior state.
                EsxiCbtState beforeState = EsxiCbtState.Unknown;
                if (!force)
                {
                    EsxiCbtStateResult before = _cbtOperations.ReadState(vm);
                    if (!before.Success)
                    {
                        return EsxiCbtOperationResult.Failed(
                            ProviderName,
                            EsxiCbtState.Unknown,
                            before.ErrorCode,
                            before.ErrorMessage,
                            false,
                            before.FailureKind);
                    }
                    beforeState = before.State;
                    // Matching state returns early, before any reconfigure task starts.
                    if (before.State == desiredState)
                        return EsxiCbtOperationResult.Succeeded(ProviderName, desiredState);
                }

                EsxiBackupControlResult reconfig = _cbtOperations.Reconfigure(vm, enabled);
                if (!reconfig.Success)
                {
                    return EsxiCbtOperationResult.Failed(
                        ProviderName,
                        beforeState,
                        reconfig.ErrorCode,
                        reconfig.ErrorMessage,
                        false,
                        reconfig.CbtFailureKind);
                }

                // A successful Reconfigure only covers the task, so a second read confirms that
                // the VM now reports the requested state.
                EsxiCbtStateResult after = _cbtOperations.ReadState(vm);
                if (!after.Success)
                {
                    return EsxiCbtOperationResult.Failed(
                        ProviderName,
                        EsxiCbtState.Unknown,
                        after.ErrorCode,
                        after.ErrorMessage,
                        false,
                        after.FailureKind);
                }
                if (after.State != desiredState)
                {
                    return EsxiCbtOperationResult.Failed(ProviderName, after.State, 4217, "CBT state verification did not match the requested state.", true, EsxiCbtFailureKind.Unavailable);
                }
                return EsxiCbtOperationResult.Succeeded(ProviderName, after.State);
            }
            catch (Exception e)
            {
                // Catches an exception from any step, either read included. The text comes from
                // VsphereTaskWaitResult.ObservationFailed, not the "Type: message" form that
                // ReadState uses.
                return EsxiCbtOperationResult.Failed(
                    ProviderName,
                    EsxiCbtState.Unknown,
                    4217,
                    VsphereTaskWaitResult.ObservationFailed(e).ToDiagnosticText(),
                    false,
                    ClassifyCbtPreparationFailure(e));
            }
        }

        /// <summary>
        /// A RequestCanceled detail in a fault typed as RequestCanceled, RuntimeFault or
        /// MethodFault gives Cancelled. Every other exception, including ones that are not SOAP
        /// faults, goes to EsxiCbtFailureClassifier.
        /// </summary>
        private static EsxiCbtFailureKind ClassifyCbtPreparationFailure(Exception exception)
        {
            FaultException<RequestCanceled> requestCanceled = exception as FaultException<RequestCanceled>;
            FaultException<RuntimeFault> runtimeFault = exception as FaultException<RuntimeFault>;
            FaultException<MethodFault> methodFault = exception as FaultException<MethodFault>;
            if ((requestCanceled != null && requestCanceled.Detail is RequestCanceled)
                || (runtimeFault != null && runtimeFault.Detail is RequestCanceled)
                || (methodFault != null && methodFault.Detail is RequestCanceled))
                return EsxiCbtFailureKind.Cancelled;
            return EsxiCbtFailureClassifier.Classify(exception);
        }

        public EsxiBackupSnapshotResult CreateBackupSnapshot(CVirtualMachine vm, string snapshotName, SnapshotConsistencyResolution consistency)
        {
            try
            {
                // A new creator is built for each call over the shared create operations, so no
                // creator state carries over from one snapshot to the next.
                VsphereSnapshotCreateResult resultInfo = new VsphereSnapshotCreator(_snapshotCreateOperations).Create(vm, snapshotName, consistency);
                if (resultInfo.Success)
                {
                    return EsxiBackupSnapshotResult.FromSuccess(
                        ProviderName,
                        resultInfo.SnapshotMor,
                        resultInfo.RequestedConsistency,
                        resultInfo.RequestedQuiesce,
                        resultInfo.FinalAttemptQuiesce,
                        resultInfo.FinalConsistency,
                        resultInfo.ConsistencyVerified,
                        resultInfo.FallbackUsed,
                        resultInfo.FallbackReason);
                }

                // Without a wait result a fixed message is used; both this path and a thrown
                // exception report code 4222.
                return EsxiBackupSnapshotResult.FromFailure(
                    ProviderName,
                    4222,
                    resultInfo.WaitResult == null ? "Failed to create snapshot through vSphere SDK." : resultInfo.WaitResult.ToDiagnosticText(),
                    _errorInfo);
            }
            catch (Exception e)
            {
                return EsxiBackupSnapshotResult.FromFailure(
                    ProviderName,
                    4222,
                    e.GetType().Name + ": " + e.Message,
                    _errorInfo);
            }
        }

        public EsxiBackupControlResult RemoveBackupSnapshot(CVirtualMachine vm, ManagedObjectReference snapshotMor)
        {
            try
            {
                // A false return counts as failure, with the VM's own error text when it has one.
                // This path and a thrown exception both report code 4244 and Fatal.
                if (vm.removeSnapshot(snapshotMor, false))
                {
                    return EsxiBackupControlResult.FromSuccess(ProviderName, "snapshot-remove");
                }

                CErrorInfo errorInfo = vm.GetErrorInfo();
                return EsxiBackupControlResult.FromFailure(
                    ProviderName,
                    "snapshot-remove",
                    4244,
                    errorInfo == null ? "Failed to remove snapshot through vSphere SDK." : errorInfo.GetErrorInfo(),
                    _errorInfo,
                    EsxiCbtFailureKind.Fatal);
            }
            catch (Exception e)
            {
                return EsxiBackupControlResult.FromFailure(
                    ProviderName,
                    "snapshot-remove",
                    4244,
                    e.GetType().Name + ": " + e.Message,
                    _errorInfo,
                    EsxiCbtFailureKind.Fatal);
            }
        }

        /// <summary>
        /// Calls the VM directly. These methods throw on a null vm, and the outer ReadState and
        /// SetEnabled catch that and turn it into a failure result.
        /// </summary>
        private sealed class PaidSdkCbtOperations : IPaidSdkCbtOperations
        {
            private readonly CErrorInfo _errorInfo;

            internal PaidSdkCbtOperations(CErrorInfo errorInfo)
            {
                _errorInfo = errorInfo;
            }

            public EsxiCbtStateResult ReadState(CVirtualMachine vm)
            {
                if (vm == null) throw new ArgumentNullException(nameof(vm));
                // Whatever state the VM reports is wrapped as a success; failures reach the caller
                // only as exceptions.
                return EsxiCbtStateResult.Succeeded("vSphereSDK", vm.ReadChangeTrackingState());
            }

            public EsxiBackupControlResult Reconfigure(CVirtualMachine vm, bool enabled)
            {
                if (vm == null) throw new ArgumentNullException(nameof(vm));
                VsphereTaskWaitResult waitResult = vm.ReconfigChangeTrackingEnabledResult(enabled);
                // A null wait result and an unsuccessful one both fail; a null one gets a fixed
                // message and is still passed to the classifier.
                if (waitResult != null && waitResult.Success)
                {
                    return EsxiBackupControlResult.FromSuccess("vSphereSDK", "cbt");
                }
                return EsxiBackupControlResult.FromFailure(
                    "vSphereSDK",
                    "cbt",
                    4217,
                    waitResult == null ? "CBT task returned no result." : waitResult.ToDiagnosticText(),
                    _errorInfo,
                    EsxiCbtFailureClassifier.Classify(waitResult));
            }
        }
    }
}
