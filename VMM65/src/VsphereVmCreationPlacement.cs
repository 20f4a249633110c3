/*
 * Checks that a host placement and a datastore placement agree with the host in use, and chooses
 * how an existing folder for that host is looked up.
 */
using System;

namespace VMM65
{
internal static class VsphereVmCreationPlacement
{
    /// <summary>
    /// The host must be the placement's target, and the host's Datacenter must equal the datastore
    /// placement's SdkDatacenterMor. Because a host placement's Datacenter is never null, a
    /// datastore placement without one always fails.
    /// </summary>
    internal static void Validate(
        Vim25Api.ManagedObjectReference currentHostMor,
        VsphereHostPlacement hostPlacement,
        VsphereDsPlacement dsPlacement)
    {
        if (currentHostMor == null)
            throw new ArgumentNullException("currentHostMor");
        if (hostPlacement == null)
            throw new ArgumentNullException("hostPlacement");
        if (dsPlacement == null)
            throw new ArgumentNullException("dsPlacement");
        if (!VsphereDsPlacementResolver.IsSameManagedObject(
                currentHostMor,
                hostPlacement.TargetHostMor))
        {
            throw new InvalidOperationException("vm-create-target-host-mismatch");
        }
        if (!VsphereDsPlacementResolver.IsSameManagedObject(
                hostPlacement.DatacenterMor,
                dsPlacement.SdkDatacenterMor))
        {
            throw new InvalidOperationException(
                "vm-create-datacenter-mismatch: host=" +
                Identity(hostPlacement.DatacenterMor) +
                ", datastore=" +
                Identity(dsPlacement.SdkDatacenterMor));
        }
    }

    /// <summary>
    /// Looks up by the host's Value alone, ignoring its type: under vmFolderMor when scoped
    /// placement is on, globally otherwise. Whatever the chosen delegate returns, including null,
    /// is passed back unchanged.
    /// </summary>
    internal static Vim25Api.ManagedObjectReference FindExistingHostFolder(
        Vim25Api.ManagedObjectReference currentHostMor,
        Vim25Api.ManagedObjectReference vmFolderMor,
        bool useScopedPlacement,
        Func<string, Vim25Api.ManagedObjectReference> findGlobal,
        Func<Vim25Api.ManagedObjectReference, string,
            Vim25Api.ManagedObjectReference> findScoped)
    {
        if (currentHostMor == null)
            throw new ArgumentNullException("currentHostMor");
        if (vmFolderMor == null)
            throw new ArgumentNullException("vmFolderMor");
        if (findGlobal == null)
            throw new ArgumentNullException("findGlobal");
        if (findScoped == null)
            throw new ArgumentNullException("findScoped");

        return useScopedPlacement
            ? findScoped(vmFolderMor, currentHostMor.Value)
            : findGlobal(currentHostMor.Value);
    }

    /// <summary>
    /// Formats references as "type:Value" for the mismatch message.
    /// </summary>
    private static string Identity(Vim25Api.ManagedObjectReference value)
    {
        return value == null
            ? string.Empty
            : (value.type ?? string.Empty) + ":" + (value.Value ?? string.Empty);
    }
}
}
