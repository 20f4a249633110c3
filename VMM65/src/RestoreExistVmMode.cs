/*
 * Types for restoring into an existing VM. A mutable context collects the inputs. The planner
 * checks the required parts and forwards them as a reconcile request to ExistVmDevicePlanner. The
 * flow factory creates the FreeSsh or PaidSdk flow around a new planner. The plan result holds a
 * plan together with a session, and the PaidSdk plan pairs the context with its reconcile plan.
 */
using System;
using System.Collections.Generic;
using VMHelper.Restore;
using Vim25Api;

namespace VMM65
{
    /// <summary>
    /// Mutable bag of restore inputs. The planner here reads DesiredHardware, CurrentConfig,
    /// VersionDecision, OtherVmDiskReferences and AvailableNetworks.
    /// </summary>
    internal sealed class ExistVmRestoreContext
    {
        internal int TaskId { get; set; }
        internal RestoreV3LogContext LogContext { get; set; }
        internal CVirtualMachine Vm { get; set; }
        internal VmRestoreSourceSnapshot SourceSnapshot { get; set; }
        internal VmRestoreHardwarePlan DesiredHardware { get; set; }
        internal VirtualMachineConfigInfo CurrentConfig { get; set; }
        internal OriginalVmHardwareVersionDecision VersionDecision { get; set; }
        internal IList<RESTORE_DISK> SelectedDisks { get; set; }
        internal string MountedRestoreRoot { get; set; }
        internal ISet<string> OtherVmDiskReferences { get; set; }
        internal ISet<string> AvailableNetworks { get; set; }
    }

    internal sealed class ExistVmRestorePlanResult
    {
        private ExistVmRestorePlanResult(
            IExistVmRestorePlan plan,
            IExistVmRestoreSession session,
            int errorCode,
            string errorMessage)
        {
            Plan = plan;
            Session = session;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage ?? string.Empty;
        }

        internal bool Success
        {
            // Success needs both a plan and a session, not only a zero code.
            get { return Plan != null && Session != null && ErrorCode == 0; }
        }

        internal IExistVmRestorePlan Plan { get; private set; }
        internal IExistVmRestoreSession Session { get; private set; }
        internal int ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }

        internal static ExistVmRestorePlanResult Succeeded(
            IExistVmRestorePlan plan,
            IExistVmRestoreSession session)
        {
            // A null plan or session becomes a failure with code 4218, so a success result never
            // holds only one of them.
            return plan != null && session != null
                ? new ExistVmRestorePlanResult(plan, session, 0, string.Empty)
                : Failed(4218, "original-restore-plan-or-session-missing");
        }

        internal static ExistVmRestorePlanResult Failed(
            int errorCode,
            string errorMessage)
        {
            return new ExistVmRestorePlanResult(null, null, errorCode, errorMessage);
        }
    }

    internal static class ExistVmRestoreFlowFactory
    {
        internal static IExistVmRestoreFlow Create(
            VmRestoreProviderKind providerKind,
            ServiceUtil serviceUtil,
            CvExsi esxi,
            int taskId,
            CErrorInfo errorInfo)
        {
            // A new planner is made on each call and handed to whichever flow is built; only the
            // FreeSsh flow also gets a config compiler.
            var planner = new ExistVmRestorePlanner();
            switch (providerKind)
            {
                case VmRestoreProviderKind.FreeSsh:
                    return new FreeSshExistVmRestoreFlow(
                        new FreeSshExistVmActions(serviceUtil, esxi, taskId, errorInfo),
                        planner,
                        new FreeSshVmConfigCompiler());
                case VmRestoreProviderKind.PaidSdk:
                    return new PaidSdkExistVmRestoreFlow(
                        new PaidSdkExistVmActions(serviceUtil, esxi, taskId, errorInfo),
                        planner);
                default:
                    // Unknown provider kinds throw instead of returning null.
                    throw new ArgumentOutOfRangeException(
                        nameof(providerKind),
                        providerKind,
                        "Unsupported original restore provider.");
            }
        }
    }

    internal sealed class ExistVmRestorePlanner
    {
        private readonly ExistVmDevicePlanner _devicePlanner;

        internal ExistVmRestorePlanner(
            ExistVmDevicePlanner devicePlanner = null)
        {
            // When no device planner is given, a default one is created.
            _devicePlanner = devicePlanner ?? new ExistVmDevicePlanner();
        }

        internal ExistVmReconcileResult Build(ExistVmRestoreContext context)
        {
            // Only these inputs are checked. The two sets are passed on as they are and may be
            // null.
            if (context == null ||
                context.DesiredHardware == null ||
                context.CurrentConfig == null ||
                context.VersionDecision == null)
            {
                // The failure carries one error diagnostic and an empty warning list.
                return ExistVmReconcileResult.Failed(
                    new List<VmRestoreHardwarePlanDiagnostic>
                    {
                        new VmRestoreHardwarePlanDiagnostic(
                            "original-restore-plan-input-missing",
                            "source hardware, current config and version decision are required")
                    },
                    new List<VmRestoreHardwarePlanDiagnostic>());
            }

            // The device planner gets the version chosen by the hardware version decision, for
            // example vmx-13 when the current VM is newer than the restore point.
            return _devicePlanner.Build(new ExistVmReconcileRequest
            {
                Desired = context.DesiredHardware,
                EffectiveHardwareVersion = context.VersionDecision.EffectiveVersion,
                Current = context.CurrentConfig,
                OtherVmDiskReferences = context.OtherVmDiskReferences,
                AvailableNetworks = context.AvailableNetworks
            });
        }
    }

    internal sealed class PaidSdkExistVmRestorePlan : IExistVmRestorePlan
    {
        internal PaidSdkExistVmRestorePlan(
            ExistVmRestoreContext context,
            ExistVmReconcilePlan reconcilePlan)
        {
            Context = context;
            ReconcilePlan = reconcilePlan;
        }

        internal ExistVmRestoreContext Context { get; private set; }
        public VmRestoreProviderKind ProviderKind
        {
            // Always PaidSdk, whatever the context holds.
            get { return VmRestoreProviderKind.PaidSdk; }
        }
        public ExistVmReconcilePlan ReconcilePlan { get; private set; }
    }
}
