/*
 * Finds where a new virtual machine goes for a given host: the host's Datacenter, found by the
 * datastore resolver's parent walk, then that Datacenter's vmFolder and hostFolder, the compute
 * resource holding the host, and that compute resource's resourcePool. The ServiceUtil overload
 * binds each lookup to a server property read or descendant search, and the core overload takes
 * them as delegates. A missing piece throws with a host-placement prefix. The result holds private
 * copies of the five references.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VMM65
{
/// <summary>
/// All five references are required, and each is stored as a fresh copy of its type and Value, so
/// later changes to the caller's objects do not reach it.
/// </summary>
internal sealed class VsphereHostPlacement
{
    internal VsphereHostPlacement(
        Vim25Api.ManagedObjectReference targetHostMor,
        Vim25Api.ManagedObjectReference datacenterMor,
        Vim25Api.ManagedObjectReference vmFolderMor,
        Vim25Api.ManagedObjectReference computeResourceMor,
        Vim25Api.ManagedObjectReference resourcePoolMor)
    {
        if (targetHostMor == null)
            throw new ArgumentNullException("targetHostMor");
        if (datacenterMor == null)
            throw new ArgumentNullException("datacenterMor");
        if (vmFolderMor == null)
            throw new ArgumentNullException("vmFolderMor");
        if (computeResourceMor == null)
            throw new ArgumentNullException("computeResourceMor");
        if (resourcePoolMor == null)
            throw new ArgumentNullException("resourcePoolMor");

        TargetHostMor = Copy(targetHostMor);
        DatacenterMor = Copy(datacenterMor);
        VmFolderMor = Copy(vmFolderMor);
        ComputeResourceMor = Copy(computeResourceMor);
        ResourcePoolMor = Copy(resourcePoolMor);
    }

    internal Vim25Api.ManagedObjectReference TargetHostMor { get; private set; }

    internal Vim25Api.ManagedObjectReference DatacenterMor { get; private set; }

    internal Vim25Api.ManagedObjectReference VmFolderMor { get; private set; }

    internal Vim25Api.ManagedObjectReference ComputeResourceMor { get; private set; }

    internal Vim25Api.ManagedObjectReference ResourcePoolMor { get; private set; }

    private static Vim25Api.ManagedObjectReference Copy(
        Vim25Api.ManagedObjectReference value)
    {
        return new Vim25Api.ManagedObjectReference
        {
            type = value.type,
            Value = value.Value
        };
    }
}

internal static class VsphereHostPlacementResolver
{
    /// <summary>
    /// Compute resources are enumerated through Cast, so a non-reference element from the
    /// descendant search throws InvalidCastException when the sequence is walked.
    /// </summary>
    internal static VsphereHostPlacement Resolve(
        ServiceUtil service,
        Vim25Api.ManagedObjectReference targetHostMor)
    {
        if (service == null)
            throw new ArgumentNullException("service");

        return Resolve(
            targetHostMor,
            current => service.GetDynamicProperty(current, "parent")
                as Vim25Api.ManagedObjectReference,
            (current, propertyName) => service.GetDynamicProperty(
                current,
                propertyName) as Vim25Api.ManagedObjectReference,
            hostFolder => service.GetDecendentMoRefs(
                    hostFolder,
                    "ComputeResource",
                    null)
                .Cast<Vim25Api.ManagedObjectReference>(),
            computeResource => service.GetDynamicProperty(
                    computeResource,
                    "host") as Vim25Api.ManagedObjectReference[]);
    }

    /// <summary>
    /// Lookups run in a fixed order: Datacenter, vmFolder, hostFolder, compute resource, then
    /// resource pool. The first missing piece throws, and later lookups are not made.
    /// </summary>
    internal static VsphereHostPlacement Resolve(
        Vim25Api.ManagedObjectReference targetHostMor,
        Func<Vim25Api.ManagedObjectReference, Vim25Api.ManagedObjectReference> readParent,
        Func<Vim25Api.ManagedObjectReference, string,
            Vim25Api.ManagedObjectReference> readMorProperty,
        Func<Vim25Api.ManagedObjectReference,
            IEnumerable<Vim25Api.ManagedObjectReference>> enumerateComputeResources,
        Func<Vim25Api.ManagedObjectReference,
            Vim25Api.ManagedObjectReference[]> readHosts)
    {
        if (targetHostMor == null)
            throw new ArgumentNullException("targetHostMor");
        if (readParent == null)
            throw new ArgumentNullException("readParent");
        if (readMorProperty == null)
            throw new ArgumentNullException("readMorProperty");
        if (enumerateComputeResources == null)
            throw new ArgumentNullException("enumerateComputeResources");
        if (readHosts == null)
            throw new ArgumentNullException("readHosts");

        Vim25Api.ManagedObjectReference datacenter =
            VsphereDsPlacementResolver.ResolveOwningDatacenter(
                targetHostMor,
                readParent);
        Vim25Api.ManagedObjectReference vmFolder = readMorProperty(
            datacenter,
            "vmFolder");
        if (vmFolder == null)
        {
            throw new InvalidOperationException(
                "host-placement-vm-folder-missing: " + Identity(datacenter));
        }

        // hostFolder is required even when the host's parent is already a compute resource and the
        // folder search goes unused.
        Vim25Api.ManagedObjectReference hostFolder = readMorProperty(
            datacenter,
            "hostFolder");
        if (hostFolder == null)
        {
            throw new InvalidOperationException(
                "host-placement-host-folder-missing: " + Identity(datacenter));
        }
        // The direct parent is used when it is a compute resource. Any other parent, or none,
        // falls back to searching the compute resources under hostFolder for one that lists the
        // host.
        Vim25Api.ManagedObjectReference parent = readParent(targetHostMor);
        Vim25Api.ManagedObjectReference computeResource = IsComputeResource(parent)
            ? parent
            : ResolveComputeResource(
                targetHostMor,
                hostFolder,
                enumerateComputeResources,
                readHosts);
        if (computeResource == null)
        {
            throw new InvalidOperationException(
                "host-placement-compute-resource-missing: " +
                Identity(targetHostMor));
        }

        Vim25Api.ManagedObjectReference resourcePool = readMorProperty(
            computeResource,
            "resourcePool");
        if (resourcePool == null)
        {
            throw new InvalidOperationException(
                "host-placement-resource-pool-missing: " +
                Identity(computeResource));
        }

        return new VsphereHostPlacement(
            targetHostMor,
            datacenter,
            vmFolder,
            computeResource,
            resourcePool);
    }

    /// <summary>
    /// Returns the one ComputeResource or ClusterComputeResource whose host list contains
    /// targetHostMor, or null when none does. readHosts runs once per compute-resource candidate
    /// while ToList walks the sequence, and a null host list counts as no match. For example, two
    /// clusters both listing HostSystem:host-7 give matchingCandidateCount=2 and throw.
    /// </summary>
    private static Vim25Api.ManagedObjectReference ResolveComputeResource(
        Vim25Api.ManagedObjectReference targetHostMor,
        Vim25Api.ManagedObjectReference hostFolderMor,
        Func<Vim25Api.ManagedObjectReference,
            IEnumerable<Vim25Api.ManagedObjectReference>> enumerateComputeResources,
        Func<Vim25Api.ManagedObjectReference,
            Vim25Api.ManagedObjectReference[]> readHosts)
    {
        // A null enumeration is treated as an empty folder, which yields null and then the
        // caller's compute-resource-missing error.
        IEnumerable<Vim25Api.ManagedObjectReference> folderEntries =
            enumerateComputeResources(hostFolderMor) ??
            Enumerable.Empty<Vim25Api.ManagedObjectReference>();
        var matches = folderEntries
            .Where(IsComputeResource)
            .Where(candidate =>
            {
                Vim25Api.ManagedObjectReference[] hosts = readHosts(candidate);
                return hosts != null && hosts.Any(host =>
                    VsphereDsPlacementResolver.IsSameManagedObject(host, targetHostMor));
            })
            .ToList();
        if (matches.Count > 1)
        {
            throw new InvalidOperationException(
                "host-placement-compute-resource-ambiguous: " +
                Identity(targetHostMor) +
                ", matchingCandidateCount=" +
                matches.Count);
        }

        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Exact, case-sensitive type match; null, a Folder or a HostSystem is not a compute resource.
    /// </summary>
    private static bool IsComputeResource(Vim25Api.ManagedObjectReference value)
    {
        return value != null && (string.Equals(
                   value.type,
                   "ComputeResource",
                   StringComparison.Ordinal) ||
            string.Equals(
                value.type,
                "ClusterComputeResource",
                StringComparison.Ordinal));
    }

    /// <summary>
    /// Uses the same "type:Value" format as the datastore resolver, so messages from both read
    /// alike.
    /// </summary>
    private static string Identity(Vim25Api.ManagedObjectReference value)
    {
        return value == null
            ? string.Empty
            : (value.type ?? string.Empty) + ":" + (value.Value ?? string.Empty);
    }
}
}
