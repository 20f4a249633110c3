/*
 * Registers a virtual machine with vSphere on a host chosen by a resolved placement, and reports
 * the result as a message string. The ServiceUtil-backed operations class forwards task submission
 * and task waiting to the live connection. Register first checks its arguments and that the
 * placement targets the current host. It then submits RegisterVM_Task, waits on the returned task
 * and reduces the outcome to an empty string or a failure text, tracing placement and task fields
 * along the way. FastRecoveryVmRegistration chooses between a legacy registration and this
 * placement-scoped one depending on whether the connection is vCenter.
 */
using System;

namespace VMM65
{
/// <summary>
/// Sends registration calls to the live vSphere connection and task waiter.
/// </summary>
internal sealed class ServiceUtilVsphereVmRegistrationOperations :
    IVsphereVmRegistrationOperations
{
    private readonly ServiceUtil _service;

    internal ServiceUtilVsphereVmRegistrationOperations(ServiceUtil service)
    {
        // A null service is rejected here, so neither forwarding method has to check it later.
        _service = service ?? throw new ArgumentNullException("service");
    }

    public Vim25Api.ManagedObjectReference RegisterVmTask(
        Vim25Api.ManagedObjectReference folder,
        string vmxPath,
        string vmName,
        bool asTemplate,
        Vim25Api.ManagedObjectReference resourcePool,
        Vim25Api.ManagedObjectReference host)
    {
        // The connection is fetched from the service on every call rather than held by this class.
        return _service.GetSrvConnection().Service.RegisterVM_Task(
            folder,
            vmxPath,
            vmName,
            asTemplate,
            resourcePool,
            host);
    }

    public VsphereTaskWaitResult WaitForTaskResult(
        Vim25Api.ManagedObjectReference taskMor,
        VsphereTaskWaitOptions options)
    {
        // Passes the task and options straight to the service's waiter and returns its result
        // unchanged.
        return _service.WaitForTaskResult(taskMor, options);
    }
}

internal static class VsphereVmRegistration
{
    /// <summary>
    /// Returns an empty string on success and a failure message otherwise; only argument and
    /// host-mismatch problems throw.
    /// </summary>
    internal static string Register(
        IVsphereVmRegistrationOperations operations,
        Vim25Api.ManagedObjectReference currentHostMor,
        string vmxFilePath,
        string vmName,
        VsphereHostPlacement placement,
        Action<string> trace = null)
    {
        if (operations == null)
            throw new ArgumentNullException("operations");
        if (currentHostMor == null)
            throw new ArgumentNullException("currentHostMor");
        if (string.IsNullOrWhiteSpace(vmxFilePath))
            throw new ArgumentException("VMX path is required.", "vmxFilePath");
        if (string.IsNullOrWhiteSpace(vmName))
            throw new ArgumentException("VM name is required.", "vmName");
        if (placement == null)
            throw new ArgumentNullException("placement");
        // A placement for another host throws instead of returning a message, naming both sides in
        // type:value form, e.g. current=HostSystem:host-12, placement=HostSystem:host-40.
        if (!VsphereDsPlacementResolver.IsSameManagedObject(
                currentHostMor,
                placement.TargetHostMor))
        {
            throw new InvalidOperationException(
                "registration-target-host-mismatch: current=" +
                Identity(currentHostMor) +
                ", placement=" +
                Identity(placement.TargetHostMor));
        }

        // Placement is logged before submitting, so it is on record even if the call throws.
        WritePlacement(trace, placement);

        // The folder, pool and host all come from the placement, and asTemplate is fixed at false,
        // so the VM is registered as an ordinary machine rather than a template.
        Vim25Api.ManagedObjectReference taskMor =
            operations.RegisterVmTask(
                placement.VmFolderMor,
                vmxFilePath,
                vmName,
                false,
                placement.ResourcePoolMor,
                placement.TargetHostMor);
        // A null task means nothing was submitted, so there is nothing to wait on.
        if (taskMor == null)
        {
            Write(
                trace,
                "sdkTask=*, sdkState=not-submitted, faultType=*, " +
                "error=RegisterVM_Task returned null");
            return "Virtual machine registered failed: sdkTask=*, " +
                "sdkState=not-submitted, faultType=*, " +
                "error=RegisterVM_Task returned null";
        }

        // Waits up to 1200 in the waiter's unit, with no SOAP-fault fallback.
        VsphereTaskWaitResult waitResult = operations.WaitForTaskResult(
            taskMor,
            VsphereTaskWaitOptions.ForSdkTask(
                "vm-create-or-register",
                "VimPortType.RegisterVM_Task",
                1200));
        // A null wait result is treated as a failure, just like a result whose Success is false.
        if (waitResult != null && waitResult.Success)
        {
            Write(
                trace,
                "sdkTask=" + (taskMor.Value ?? string.Empty) +
                    ", sdkState=" + waitResult.State +
                    ", faultType=*, errorCode=0");
            return string.Empty;
        }

        // Each missing piece gets a placeholder so the failure line keeps the same fields:
        // "observation-null" for no result and "*" for a blank fault type.
        string state = waitResult == null ? "observation-null" : waitResult.State;
        string faultType = waitResult != null &&
                !string.IsNullOrWhiteSpace(waitResult.FaultType)
            ? waitResult.FaultType
            : "*";
        // With no wait result, the general failure HRESULT E_FAIL is reported.
        int errorCode = waitResult == null
            ? -2147467259
            : waitResult.HResult;
        // These fields are shared by the trace and the returned text, e.g. "sdkTask=task-7,
        // sdkState=error, faultType=*, errorCode=" followed by the HResult; a task with a null
        // Value shows an empty sdkTask.
        string fields = "sdkTask=" + (taskMor.Value ?? string.Empty) +
            ", sdkState=" + state +
            ", faultType=" + faultType +
            ", errorCode=" + errorCode;
        string message = fields + ", error=" +
            (waitResult == null
                ? "task observation returned no result"
                : waitResult.ToDiagnosticText());
        // The trace gets only the fields, while the error text appears only in the returned
        // message.
        Write(trace, fields);
        return "Virtual machine registered failed: " + message;
    }

    private static void WritePlacement(
        Action<string> trace,
        VsphereHostPlacement placement)
    {
        Write(
            trace,
            "targetHostMor=" + Identity(placement.TargetHostMor) +
            ", datacenterMor=" + Identity(placement.DatacenterMor) +
            ", vmFolderMor=" + Identity(placement.VmFolderMor) +
            ", computeResourceMor=" + Identity(placement.ComputeResourceMor) +
            ", resourcePoolMor=" + Identity(placement.ResourcePoolMor));
    }

    /// <summary>
    /// A null trace turns every logging call into a no-op, and each traced line is prefixed with
    /// the operation name.
    /// </summary>
    private static void Write(Action<string> trace, string fields)
    {
        if (trace != null)
            trace("operation=FastRecovery.RegisterVm, " + fields);
    }

    /// <summary>
    /// A null reference yields an empty string, and a null part leaves its side empty, e.g. a null
    /// type with Value "host-9" gives ":host-9".
    /// </summary>
    private static string Identity(Vim25Api.ManagedObjectReference value)
    {
        return value == null
            ? string.Empty
            : (value.type ?? string.Empty) + ":" + (value.Value ?? string.Empty);
    }
}

/// <summary>
/// On a standalone host the legacy registration runs and no placement is resolved; on vCenter a
/// placement is required and a null one throws.
/// </summary>
internal static class FastRecoveryVmRegistration
{
    /// <summary>
    /// All three delegates are checked before the isVCenter branch, so even the standalone path,
    /// which calls only registerLegacy, needs non-null resolvePlacement and registerScoped.
    /// </summary>
    internal static string RegisterInitial(
        bool isVCenter,
        Func<string> registerLegacy,
        Func<VsphereHostPlacement> resolvePlacement,
        Func<VsphereHostPlacement, string> registerScoped)
    {
        if (registerLegacy == null)
            throw new ArgumentNullException("registerLegacy");
        if (resolvePlacement == null)
            throw new ArgumentNullException("resolvePlacement");
        if (registerScoped == null)
            throw new ArgumentNullException("registerScoped");
        if (!isVCenter)
            return registerLegacy();

        VsphereHostPlacement placement = resolvePlacement();
        if (placement == null)
        {
            throw new InvalidOperationException(
                "fast-recovery-host-placement-missing");
        }
        return registerScoped(placement);
    }
}
}
