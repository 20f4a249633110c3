/*
 * Drives one ESXi backup through ordered stages on an IEsxiBackupControl: capability probe, CBT
 * preparation, snapshot creation, transfer and snapshot removal. Each stage method first checks
 * that the session is in the state it expects, then calls the control, and advances only on
 * success. Any failure, including a call made out of order, moves the session to Failed and stores
 * that failure, which later stage calls return without touching the control. StageHistory lists
 * the stages attempted, and the cancellation callback is checked during CBT preparation and before
 * snapshot creation.
 */
using System;
using System.Collections.Generic;

namespace VMM65
{
    internal sealed class EsxiBackupControlSession
    {
        private readonly IEsxiBackupControl _control;
        private readonly Func<bool> _cancelled;
        /// <summary>
        /// Once Failed, the session stays Failed, because no method moves it out of that state.
        /// </summary>
        private SessionState _state;
        private EsxiBackupControlResult _failure;
        private readonly List<string> _stageHistory = new List<string>();
        /// <summary>
        /// State to return to when a snapshot is removed before any transfer; it starts as CbtReady
        /// and becomes FullReadyWithoutCbt when PrepareCbt falls back to a backup without CBT.
        /// </summary>
        private SessionState _preparedState = SessionState.CbtReady;

        internal EsxiBackupControlSession(IEsxiBackupControl control, Func<bool> cancelled = null)
        {
            _control = control ?? throw new ArgumentNullException(nameof(control));
            // Without a callback, the session is never treated as cancelled.
            _cancelled = cancelled ?? (() => false);
            _state = SessionState.Initial;
        }

        internal string ProviderName => _control.ProviderName;
        /// <summary>
        /// A read-only wrapper over the live list, so callers also see stages added later.
        /// </summary>
        internal IList<string> StageHistory =>
            _stageHistory.AsReadOnly();

        internal EsxiBackupControlResult ProbeCapabilities(CVirtualMachine vm)
        {
            if (_state == SessionState.Failed) return _failure;
            // After a successful probe, further probes succeed without calling the control or
            // adding history.
            if (_state != SessionState.Initial)
            {
                return EsxiBackupControlResult.FromSuccess(ProviderName, "probe");
            }

            _stageHistory.Add("Probe");
            EsxiBackupControlResult result = _control.ProbeCapabilities(vm);
            return Advance(result, SessionState.Probed);
        }

        internal EsxiBackupControlResult EnsureCbtEnabled(
            CVirtualMachine vm,
            bool force)
        {
            if (_state == SessionState.Failed) return _failure;
            // EnsureCbtEnabled, PrepareCbt and SetCbtEnabled all require Probed, so calling a
            // second one after the first has advanced the state fails the session as out of order.
            if (_state != SessionState.Probed) return InvalidOrder("cbt");

            _stageHistory.Add("CBT");
            EsxiBackupControlResult result =
                _control.EnsureCbtEnabled(vm, force);
            return Advance(result, SessionState.CbtReady);
        }

        /// <summary>
        /// Has no stage check, history entry or state change, so it can run at any point, e.g. to
        /// supply the initial argument of PrepareCbt.
        /// </summary>
        internal EsxiCbtStateResult ReadCbtState(CVirtualMachine vm)
        {
            return _control.ReadState(vm);
        }

        internal EsxiCbtOperationResult PrepareCbt(
            CVirtualMachine vm,
            EsxiCbtStateResult initial)
        {
            if (_state == SessionState.Failed)
            {
                return EsxiCbtOperationResult.Failed(
                    ProviderName,
                    EsxiCbtState.Unknown,
                    _failure.ErrorCode,
                    _failure.ErrorMessage,
                    false,
                    EsxiCbtFailureKind.Fatal);
            }
            if (_state != SessionState.Probed)
            {
                EsxiBackupControlResult invalid = InvalidOrder("cbt");
                return EsxiCbtOperationResult.Failed(
                    ProviderName,
                    EsxiCbtState.Unknown,
                    invalid.ErrorCode,
                    invalid.ErrorMessage,
                    false,
                    EsxiCbtFailureKind.Fatal);
            }

            // If the read already shows CBT enabled, the VM is left unchanged and the session goes
            // straight to CbtReady.
            if (initial != null && initial.Success &&
                initial.State == EsxiCbtState.Enabled)
            {
                _stageHistory.Add("CBT");
                _state = SessionState.CbtReady;
                return EsxiCbtOperationResult.Succeeded(
                    ProviderName,
                    EsxiCbtState.Enabled);
            }

            _stageHistory.Add("CBT");
            bool initialReadSucceeded = initial != null && initial.Success;
            EsxiCbtOperationResult result;
            // A missing or failed read becomes a failure without calling SetEnabled; a cancelled
            // read keeps its Cancelled kind, and every other case is Fatal.
            if (initial == null)
            {
                result = EsxiCbtOperationResult.Failed(
                    ProviderName,
                    EsxiCbtState.Unknown,
                    4217,
                    "CBT read returned no result.",
                    false,
                    EsxiCbtFailureKind.Fatal);
            }
            else if (!initial.Success)
            {
                result = EsxiCbtOperationResult.Failed(
                    ProviderName,
                    initial.State,
                    initial.ErrorCode,
                    initial.ErrorMessage,
                    false,
                    initial.FailureKind ==
                    EsxiCbtFailureKind.Cancelled
                    ? EsxiCbtFailureKind.Cancelled
                    : EsxiCbtFailureKind.Fatal);
            }
            else
            {
                result = _control.SetEnabled(vm, true);
            }
            // These adjustments apply only after a successful read. A cancellation replaces the
            // result, and any other non-cancelled failure becomes Unavailable, which lets the
            // backup continue without CBT.
            if (initialReadSucceeded && _cancelled())
            {
                result = EsxiCbtOperationResult.Failed(
                    ProviderName,
                    EsxiCbtState.Unknown,
                    VmBackupCancellationPolicyV3.ResolveTransferError(
                        true, 0),
                    "Backup cancelled during CBT preparation.",
                    false,
                    EsxiCbtFailureKind.Cancelled);
            }
            else if (initialReadSucceeded && result != null &&
                     !result.Success &&
                     result.FailureKind !=
                     EsxiCbtFailureKind.Cancelled)
            {
                result = EsxiCbtOperationResult.Failed(
                    result.Provider,
                    result.FinalState,
                    result.ErrorCode,
                    result.ErrorMessage,
                    result.Verified,
                    EsxiCbtFailureKind.Unavailable);
            }
            if (result == null)
            {
                result = EsxiCbtOperationResult.Failed(
                    ProviderName,
                    EsxiCbtState.Unknown,
                    4217,
                    "CBT preparation returned no result.",
                    false,
                    EsxiCbtFailureKind.Fatal);
            }

            // There are three outcomes. An Unavailable failure leads to FullReadyWithoutCbt, and a
            // verified success with CBT enabled leads to CbtReady. Anything else fails the
            // session, including an unverified success; an error code of 0 is stored as 4217.
            if (result.CanContinueWithoutCbt)
            {
                _state = SessionState.FullReadyWithoutCbt;
                _preparedState = SessionState.FullReadyWithoutCbt;
            }
            else if (result.Success && result.Verified &&
                     result.FinalState == EsxiCbtState.Enabled)
            {
                _state = SessionState.CbtReady;
                _preparedState = SessionState.CbtReady;
            }
            else
            {
                _state = SessionState.Failed;
                _failure = EsxiBackupControlResult.FromFailure(
                    ProviderName,
                    "cbt",
                    result.ErrorCode == 0 ? 4217 : result.ErrorCode,
                    result.ErrorMessage,
                    null,
                    EsxiCbtFailureKind.Fatal);
            }
            return result;
        }

        /// <summary>
        /// Any success, whether enabling or disabling, moves the session to CbtReady and leaves the
        /// prepared state untouched; any failure fails the session.
        /// </summary>
        internal EsxiCbtOperationResult SetCbtEnabled(
            CVirtualMachine vm,
            bool enabled)
        {
            if (_state == SessionState.Failed)
            {
                return EsxiCbtOperationResult.Failed(
                    ProviderName,
                    EsxiCbtState.Unknown,
                    _failure.ErrorCode,
                    _failure.ErrorMessage,
                    false,
                    EsxiCbtFailureKind.Fatal);
            }
            if (_state != SessionState.Probed)
            {
                EsxiBackupControlResult invalid = InvalidOrder("cbt");
                return EsxiCbtOperationResult.Failed(
                    ProviderName,
                    EsxiCbtState.Unknown,
                    invalid.ErrorCode,
                    invalid.ErrorMessage,
                    false,
                    EsxiCbtFailureKind.Fatal);
            }

            _stageHistory.Add("CBT");
            EsxiCbtOperationResult result =
                _control.SetEnabled(vm, enabled);
            if (!result.Success)
            {
                _state = SessionState.Failed;
                _failure = EsxiBackupControlResult.FromFailure(
                    ProviderName,
                    "cbt",
                    result.ErrorCode,
                    result.ErrorMessage,
                    null,
                    EsxiCbtFailureKind.Fatal);
                return result;
            }
            _state = SessionState.CbtReady;
            return result;
        }

        internal EsxiBackupSnapshotResult CreateBackupSnapshot(
            CVirtualMachine vm,
            string snapshotName,
            SnapshotConsistencyResolution consistency)
        {
            if (_state == SessionState.Failed)
            {
                return EsxiBackupSnapshotResult.FromFailure(
                    ProviderName,
                    _failure.ErrorCode,
                    _failure.ErrorMessage,
                    null);
            }
            if (_state != SessionState.CbtReady &&
                _state != SessionState.FullReadyWithoutCbt)
            {
                EsxiBackupControlResult invalid = InvalidOrder("snapshot-create");
                return EsxiBackupSnapshotResult.FromFailure(
                    ProviderName,
                    invalid.ErrorCode,
                    invalid.ErrorMessage,
                    null);
            }
            // A cancellation here fails the session, so no later stage runs.
            if (_cancelled())
            {
                var cancelled = EsxiBackupSnapshotResult.FromFailure(ProviderName,
                    VmBackupCancellationPolicyV3.ResolveTransferError(true, 0),
                    "Backup cancelled before snapshot creation.", null);
                _failure = cancelled;
                _state = SessionState.Failed;
                return cancelled;
            }

            _stageHistory.Add("Create");
            EsxiBackupSnapshotResult snapshot =
                _control.CreateBackupSnapshot(
                    vm,
                    snapshotName,
                    consistency);
            if (!snapshot.Success)
            {
                _state = SessionState.Failed;
                _failure = snapshot;
                return snapshot;
            }
            _state = SessionState.SnapshotCreated;
            return snapshot;
        }

        /// <summary>
        /// Returns false without failing the session unless a snapshot was just created and the
        /// transfer is not yet marked.
        /// </summary>
        internal bool MarkTransferStarted()
        {
            if (_state != SessionState.SnapshotCreated) return false;
            _stageHistory.Add("Transfer");
            _state = SessionState.TransferStarted;
            return true;
        }

        internal EsxiBackupControlResult RemoveBackupSnapshot(
            CVirtualMachine vm,
            Vim25Api.ManagedObjectReference snapshotMor)
        {
            if (_state == SessionState.Failed) return _failure;
            if (_state != SessionState.SnapshotCreated &&
                _state != SessionState.TransferStarted)
            {
                return InvalidOrder("snapshot-remove");
            }
            SessionState previous = _state;
            _stageHistory.Add("Remove");
            EsxiBackupControlResult result =
                _control.RemoveBackupSnapshot(vm, snapshotMor);
            // A failed removal leaves the state unchanged and does not mark the session Failed, so
            // removal can be tried again.
            if (!result.Success) return result;
            // Removal before any transfer returns the session to its prepared state so another
            // snapshot can be created; removal after the transfer completes the session.
            _state = previous == SessionState.SnapshotCreated
                ? _preparedState
                : SessionState.Complete;
            return result;
        }

        /// <summary>
        /// Shared by the probe and EnsureCbtEnabled stages: on success it moves the session to
        /// successState, and on failure it stores the result and moves to Failed.
        /// </summary>
        private EsxiBackupControlResult Advance(
            EsxiBackupControlResult result,
            SessionState successState)
        {
            if (!result.Success)
            {
                _state = SessionState.Failed;
                _failure = result;
                return result;
            }
            _state = successState;
            return result;
        }

        /// <summary>
        /// Sets the session to Failed with code 4225, so one out-of-order call blocks every later
        /// stage.
        /// </summary>
        private EsxiBackupControlResult InvalidOrder(string stage)
        {
            _state = SessionState.Failed;
            _failure = EsxiBackupControlResult.FromFailure(
                ProviderName,
                stage,
                4225,
                "The V3 backup management stages were invoked out of order.",
                null,
                EsxiCbtFailureKind.Fatal);
            return _failure;
        }

        /// <summary>
        /// FullReadyWithoutCbt is the alternative to CbtReady after CBT preparation, and Failed is
        /// terminal.
        /// </summary>
        private enum SessionState
        {
            Initial,
            Probed,
            CbtReady,
            FullReadyWithoutCbt,
            SnapshotCreated,
            TransferStarted,
            Complete,
            Failed
        }
    }
}
