/*
 * Resolves and cross-checks host and datastore placement for creating a VM on a vCenter, maps
 * failure messages to numeric error codes, and formats placement and task outcomes as single log
 * lines.
 */
using System;

namespace VMM65
{
internal static class VsphereRelocateMode2PlacementResolver
{
    /// <summary>
    /// On a standalone host both outputs stay null and neither delegate is called. On a vCenter the
    /// host placement is resolved before the datastore placement, and the two must share a
    /// Datacenter.
    /// </summary>
    internal static void Resolve(
        bool isVCenter,
        Func<VsphereHostPlacement> resolveHostPlacement,
        Func<VsphereDsPlacement> resolveDsPlacement,
        out VsphereHostPlacement hostPlacement,
        out VsphereDsPlacement dsPlacement)
    {
        if (resolveHostPlacement == null)
            throw new ArgumentNullException("resolveHostPlacement");
        if (resolveDsPlacement == null)
            throw new ArgumentNullException("resolveDsPlacement");

        hostPlacement = null;
        dsPlacement = null;
        if (!isVCenter)
            return;

        hostPlacement = resolveHostPlacement();
        dsPlacement = resolveDsPlacement();
        if (hostPlacement == null || dsPlacement == null)
        {
            throw new InvalidOperationException(
                "relocate-mode2-placement-missing");
        }

        // The placement's own target is passed as the current host, so the host comparison always
        // holds here and only the Datacenter comparison can fail.
        VsphereVmCreationPlacement.Validate(
            hostPlacement.TargetHostMor,
            hostPlacement,
            dsPlacement);
    }

    /// <summary>
    /// Searches the message for known substrings in this order and returns the code for the first
    /// hit. "host-placement-compute-resource" covers both the missing and the ambiguous messages,
    /// and "owning-datacenter" covers the not-found message from the parent walk. Anything else,
    /// including a null error, parent cycles and Datacenter mismatches, falls through to the last
    /// code.
    /// </summary>
    internal static int MapErrorCode(Exception error)
    {
        string message = error == null ? string.Empty : (error.Message ?? string.Empty);
        if (message.IndexOf(
            "host-placement-vm-folder-missing",
            StringComparison.Ordinal) >= 0)
        {
            return 4251;
        }
        if (message.IndexOf(
            "host-placement-compute-resource",
            StringComparison.Ordinal) >= 0)
        {
            return 4249;
        }
        if (message.IndexOf(
            "host-placement-resource-pool-missing",
            StringComparison.Ordinal) >= 0)
        {
            return 4250;
        }
        if (message.IndexOf("owning-datacenter", StringComparison.Ordinal) >= 0 ||
            message.IndexOf(
                "host-placement-host-folder-missing",
                StringComparison.Ordinal) >= 0)
        {
            return 4247;
        }
        return 4252;
    }

    /// <summary>
    /// When either placement is missing, as after a standalone-host Resolve, the result is the
    /// fixed legacy text.
    /// </summary>
    internal static string Describe(
        VsphereHostPlacement hostPlacement,
        VsphereDsPlacement dsPlacement)
    {
        if (hostPlacement == null || dsPlacement == null)
            return "operation=RelocateMode2.CreateVm, placement=legacy";

        return "operation=RelocateMode2.CreateVm, targetHostMor=" +
            Identity(hostPlacement.TargetHostMor) +
            ", datacenterMor=" +
            Identity(hostPlacement.DatacenterMor) +
            ", datastoreMor=" +
            Identity(dsPlacement.DatastoreMor) +
            ", vmFolderMor=" +
            Identity(hostPlacement.VmFolderMor) +
            ", computeResourceMor=" +
            Identity(hostPlacement.ComputeResourceMor) +
            ", resourcePoolMor=" +
            Identity(hostPlacement.ResourcePoolMor);
    }

    /// <summary>
    /// The reported fault type is the SDK fault if set, then the exception type, then "*". A
    /// missing wait result is reported as "missing-result" with fault type MissingTaskWaitResult.
    /// </summary>
    internal static string DescribeTask(
        VsphereHostPlacement hostPlacement,
        VsphereDsPlacement dsPlacement,
        Vim25Api.ManagedObjectReference taskMor,
        VsphereTaskWaitResult waitResult,
        int errorCode)
    {
        string state = waitResult == null ? "missing-result" : waitResult.State;
        string faultType = waitResult == null
            ? "MissingTaskWaitResult"
            : !string.IsNullOrWhiteSpace(waitResult.FaultType)
                ? waitResult.FaultType
                : !string.IsNullOrWhiteSpace(waitResult.ExceptionType)
                    ? waitResult.ExceptionType
                    : "*";
        return Describe(hostPlacement, dsPlacement) +
            ", sdkTask=" +
            Identity(taskMor) +
            ", sdkState=" +
            state +
            ", faultType=" +
            faultType +
            ", errorCode=" +
            errorCode;
    }

    private static string Identity(Vim25Api.ManagedObjectReference value)
    {
        return value == null
            ? string.Empty
            : (value.type ?? string.Empty) + ":" + (value.Value ?? string.Empty);
    }
}
}
