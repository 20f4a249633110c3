/*
 * Works out where a datastore sits in the vSphere inventory. It climbs parent links from the
 * datastore to its owning Datacenter and, on a vCenter, can require a target host to climb to the
 * same Datacenter. It then stores that Datacenter's slash-separated path of names below the root
 * folder in a VsphereDsPlacement. Parent and name lookups arrive as delegates, so the ServiceUtil
 * overloads bind them to server property reads while the core runs on any lookup functions. The
 * other helpers turn a "[name] path" string into the single matching CvDatastore, drawn either
 * from all inventory datastores or from those a virtual machine lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VMM65
{
internal static class VsphereDsPlacementResolver
{
  /// <summary>
  /// Upper bound on parent steps for both upward walks; a longer chain is reported as not found
  /// rather than followed further.
  /// </summary>
  private const int MaximumParentDepth = 32;

  /// <summary>
  /// Binds parent and name reads to the service's property lookups, and uses the connection's root
  /// folder as the point where the inventory path stops. The datastore name comes from the
  /// CvDatastore when set, otherwise from the server, and is read before any walk begins.
  /// </summary>
  internal static VsphereDsPlacement ResolveTarget(
      ServiceUtil serviceUtil,
      Vim25Api.ManagedObjectReference targetHostMor,
      CvDatastore targetDatastore)
    {
      if (serviceUtil == null)
        throw new ArgumentNullException("serviceUtil");
      if (targetDatastore == null)
        throw new ArgumentNullException("targetDatastore");

      return ResolveTarget(
          serviceUtil.m_bvCenter,
          targetHostMor,
          targetDatastore.m_datastoreMor,
          ReadDatastoreName(serviceUtil, targetDatastore),
          serviceUtil.GetSrvConnection()._sic.rootFolder,
          current => ReadParent(serviceUtil, current),
          current => ReadName(serviceUtil, current));
    }

  /// <summary>
  /// Same resolution with no host and validateTargetHost false, so no Datacenter comparison is made
  /// even on a vCenter.
  /// </summary>
  internal static VsphereDsPlacement ResolveDatastore(
      ServiceUtil serviceUtil,
      CvDatastore datastore)
    {
      if (serviceUtil == null)
        throw new ArgumentNullException("serviceUtil");
      if (datastore == null)
        throw new ArgumentNullException("datastore");

      return Resolve(
          serviceUtil.m_bvCenter,
          null,
          datastore.m_datastoreMor,
          ReadDatastoreName(serviceUtil, datastore),
          serviceUtil.GetSrvConnection()._sic.rootFolder,
          current => ReadParent(serviceUtil, current),
          current => ReadName(serviceUtil, current),
          validateTargetHost: false);
    }

  /// <summary>
  /// Core entry with host validation on: on a vCenter a null targetHostMor is rejected, while on a
  /// standalone host it is ignored.
  /// </summary>
  internal static VsphereDsPlacement ResolveTarget(
      bool isVCenter,
      Vim25Api.ManagedObjectReference targetHostMor,
      Vim25Api.ManagedObjectReference datastoreMor,
      string datastoreName,
      Vim25Api.ManagedObjectReference rootFolder,
      Func<Vim25Api.ManagedObjectReference, Vim25Api.ManagedObjectReference> readParent,
      Func<Vim25Api.ManagedObjectReference, string> readName)
    {
      return Resolve(
          isVCenter,
          targetHostMor,
          datastoreMor,
          datastoreName,
          rootFolder,
          readParent,
          readName,
          validateTargetHost: true);
    }

  /// <summary>
  /// The inventory path is built on every call, so even when isVCenter is false the datastore must
  /// reach a Datacenter and that Datacenter must reach rootFolder within the depth limit, or this
  /// throws.
  /// </summary>
  private static VsphereDsPlacement Resolve(
      bool isVCenter,
      Vim25Api.ManagedObjectReference targetHostMor,
      Vim25Api.ManagedObjectReference datastoreMor,
      string datastoreName,
      Vim25Api.ManagedObjectReference rootFolder,
      Func<Vim25Api.ManagedObjectReference, Vim25Api.ManagedObjectReference> readParent,
      Func<Vim25Api.ManagedObjectReference, string> readName,
      bool validateTargetHost)
    {
      if (datastoreMor == null)
        throw new ArgumentNullException("datastoreMor");
      if (rootFolder == null)
        throw new ArgumentNullException("rootFolder");
      if (readParent == null)
        throw new ArgumentNullException("readParent");
      if (readName == null)
        throw new ArgumentNullException("readName");

      Vim25Api.ManagedObjectReference datastoreDatacenter = ResolveOwningDatacenter(
          datastoreMor,
          readParent);

      if (isVCenter && validateTargetHost)
      {
        if (targetHostMor == null)
          throw new ArgumentNullException("targetHostMor");

        Vim25Api.ManagedObjectReference hostDatacenter = ResolveOwningDatacenter(
            targetHostMor,
            readParent);
        // The comparison is by type and Value, so two distinct reference objects naming the same
        // Datacenter match.
        if (!IsSameManagedObject(hostDatacenter, datastoreDatacenter))
        {
          throw new InvalidOperationException(
              "target-host-datastore-datacenter-mismatch: host=" +
              Identity(hostDatacenter) +
              ", datastore=" +
              Identity(datastoreDatacenter));
        }
      }

      string inventoryPath = BuildDatacenterInventoryPath(
          datastoreDatacenter,
          rootFolder,
          readParent,
          readName);
      // Only a vCenter placement carries the Datacenter reference; for a standalone host it is
      // null, although the inventory path is still filled in.
      return new VsphereDsPlacement(
          isVCenter,
          datastoreMor,
          isVCenter ? datastoreDatacenter : null,
          datastoreName,
          inventoryPath);
    }

  /// <summary>
  /// Returns the first object on the parent chain, starting with the object itself, whose type is
  /// exactly "Datacenter". For example, Datastore:ds-1, then Folder:group-s5, then Datacenter:dc-2
  /// returns dc-2 on the third step. A null parent and the depth limit both end in
  /// owning-datacenter-not-found.
  /// </summary>
  internal static Vim25Api.ManagedObjectReference ResolveOwningDatacenter(
      Vim25Api.ManagedObjectReference inventoryObject,
      Func<Vim25Api.ManagedObjectReference, Vim25Api.ManagedObjectReference> readParent)
    {
      if (inventoryObject == null)
        throw new ArgumentNullException("inventoryObject");
      if (readParent == null)
        throw new ArgumentNullException("readParent");

      // Keys are "type:Value" strings, so meeting the same object twice is reported as a cycle
      // instead of looping until the depth limit.
      var visited = new HashSet<string>(StringComparer.Ordinal);
      Vim25Api.ManagedObjectReference current = inventoryObject;
      for (int depth = 0; current != null && depth < MaximumParentDepth; depth++)
      {
        string identity = Identity(current);
        if (!visited.Add(identity))
          throw new InvalidOperationException("inventory-parent-cycle: " + identity);

        if (string.Equals(current.type, "Datacenter", StringComparison.Ordinal))
          return current;

        current = readParent(current);
      }

      throw new InvalidOperationException(
          "owning-datacenter-not-found: " + Identity(inventoryObject));
    }

  /// <summary>
  /// Two nulls count as the same object, and one null never matches; otherwise type and Value must
  /// both match, compared ordinally and case-sensitively.
  /// </summary>
  internal static bool IsSameManagedObject(
      Vim25Api.ManagedObjectReference left,
      Vim25Api.ManagedObjectReference right)
    {
      if (left == null || right == null)
        return left == right;

      return string.Equals(left.type, right.type, StringComparison.Ordinal) &&
          string.Equals(left.Value, right.Value, StringComparison.Ordinal);
    }

  /// <summary>
  /// A null datastoreMor matches only a placement whose own DatastoreMor is null.
  /// </summary>
  internal static void ValidateDatastore(
      VsphereDsPlacement placement,
      Vim25Api.ManagedObjectReference datastoreMor)
    {
      if (placement == null)
        throw new ArgumentNullException("placement");

      if (!IsSameManagedObject(placement.DatastoreMor, datastoreMor))
      {
        throw new InvalidOperationException(
            "target-placement-datastore-mismatch: placement=" +
            Identity(placement.DatastoreMor) +
            ", actual=" +
            Identity(datastoreMor));
      }
    }

  /// <summary>
  /// Picks the one datastore whose m_strDevName equals the bracketed name, ignoring case; null
  /// entries are skipped. For "[ds1] vm/vm.vmx" the name is "ds1", and both zero matches and two or
  /// more matches throw the same error.
  /// </summary>
  internal static CvDatastore ResolveDatastorePath(
      IEnumerable<CvDatastore> datastores,
      string datastorePath)
    {
      if (datastores == null)
        throw new ArgumentNullException("datastores");

      string datastoreName = ReadBracketDatastoreName(datastorePath);
      var matches = datastores
          .Where(datastore =>
              datastore != null &&
              string.Equals(
                  datastore.m_strDevName,
                  datastoreName,
                  StringComparison.OrdinalIgnoreCase))
          .ToList();
      if (matches.Count != 1)
      {
        throw new InvalidOperationException(
            "target-datastore-unavailable-or-ambiguous: " + datastoreName);
      }

      return matches[0];
    }

  /// <summary>
  /// Wraps only the Datastore entries whose name matches, each expected as an object array of
  /// reference then name; the list overload then requires exactly one.
  /// </summary>
  internal static CvDatastore ResolveDatastorePath(
      ServiceUtil serviceUtil,
      string datastorePath)
    {
      if (serviceUtil == null)
        throw new ArgumentNullException("serviceUtil");

      string datastoreName = ReadBracketDatastoreName(datastorePath);
      var configuredDatastores = serviceUtil.GetDecendentMoRefs(null, "Datastore");
      var datastores = new List<CvDatastore>();
      foreach (object value in configuredDatastores)
      {
        var pair = value as object[];
        // Malformed entries are skipped rather than failing the whole lookup.
        if (pair == null || pair.Length < 2)
          continue;

        var mor = pair[0] as Vim25Api.ManagedObjectReference;
        var name = pair[1] as string;
        if (mor == null || !string.Equals(name, datastoreName,
                StringComparison.OrdinalIgnoreCase))
        {
          continue;
        }

        datastores.Add(new CvDatastore(mor, serviceUtil) { m_strDevName = name });
      }

      return ResolveDatastorePath(datastores, datastorePath);
    }

  /// <summary>
  /// Also skips datastores with no reference, and throws VsphereDsResolutionException carrying the
  /// match count (0 when none, the actual count when several), so callers can tell unavailable from
  /// ambiguous.
  /// </summary>
  internal static CvDatastore ResolveVirtualMachineDatastore(
      IEnumerable<CvDatastore> vmDatastores,
      string datastorePath)
    {
      if (vmDatastores == null)
        throw new ArgumentNullException("vmDatastores");

      string datastoreName = ReadBracketDatastoreName(datastorePath);
      var matches = vmDatastores
          .Where(datastore =>
              datastore != null &&
              datastore.m_datastoreMor != null &&
              string.Equals(datastore.m_strDevName, datastoreName,
                  StringComparison.OrdinalIgnoreCase))
          .ToList();
      if (matches.Count == 0)
      {
        throw new VsphereDsResolutionException(
            "source-vm-datastore-unavailable",
            datastoreName,
            0);
      }
      if (matches.Count > 1)
      {
        throw new VsphereDsResolutionException(
            "source-vm-datastore-ambiguous",
            datastoreName,
            matches.Count);
      }

      return matches[0];
    }

  internal static CvDatastore ResolveVirtualMachineDatastore(
      ServiceUtil serviceUtil,
      Vim25Api.ManagedObjectReference vmMor,
      string datastorePath)
    {
      if (serviceUtil == null)
        throw new ArgumentNullException("serviceUtil");
      if (vmMor == null)
        throw new ArgumentNullException("vmMor");

      // If the VM's datastore property is absent or not a reference array, the candidate list is
      // empty and the lookup fails as unavailable.
      var registeredDatastores =
          serviceUtil.GetDynamicProperty(vmMor, "datastore")
              as Vim25Api.ManagedObjectReference[];
      // The projection is lazy, so each datastore's name is read from the server while the
      // overload enumerates it, once per datastore.
      var datastores = (registeredDatastores ??
              new Vim25Api.ManagedObjectReference[0])
          .Where(mor => mor != null)
          .Select(mor => new CvDatastore(mor, serviceUtil)
          {
            m_strDevName = ReadName(serviceUtil, mor)
          });
      return ResolveVirtualMachineDatastore(datastores, datastorePath);
    }

  /// <summary>
  /// Collects names from the Datacenter upward until it reaches rootFolder, which is not named,
  /// then reverses them. A Datacenter "DC1" in folder "Prod" under the root gives names [DC1, Prod]
  /// and the result "Prod/DC1". A Datacenter that is itself rootFolder yields an empty string.
  /// </summary>
  private static string BuildDatacenterInventoryPath(
      Vim25Api.ManagedObjectReference datacenter,
      Vim25Api.ManagedObjectReference rootFolder,
      Func<Vim25Api.ManagedObjectReference, Vim25Api.ManagedObjectReference> readParent,
      Func<Vim25Api.ManagedObjectReference, string> readName)
    {
      var names = new List<string>();
      var visited = new HashSet<string>(StringComparer.Ordinal);
      Vim25Api.ManagedObjectReference current = datacenter;

      for (int depth = 0; current != null && depth < MaximumParentDepth; depth++)
      {
        // The root check runs before the cycle check, so the root folder is never recorded or
        // named.
        if (IsSameManagedObject(current, rootFolder))
        {
          names.Reverse();
          return string.Join("/", names.ToArray());
        }

        string identity = Identity(current);
        if (!visited.Add(identity))
          throw new InvalidOperationException("inventory-parent-cycle: " + identity);

        string name = readName(current);
        // Any object without a readable name aborts the build, so the path never has an empty
        // segment.
        if (string.IsNullOrWhiteSpace(name))
        {
          throw new InvalidOperationException(
              "inventory-object-name-missing: " + identity);
        }
        names.Add(name);

        current = readParent(current);
      }

      throw new InvalidOperationException(
          "datacenter-inventory-path-not-found: " + Identity(datacenter));
    }

  /// <summary>
  /// A parent value that is not a reference reads as null, which ends an upward walk.
  /// </summary>
  private static Vim25Api.ManagedObjectReference ReadParent(
      ServiceUtil serviceUtil,
      Vim25Api.ManagedObjectReference current)
    {
      return serviceUtil.GetDynamicProperty(current, "parent")
          as Vim25Api.ManagedObjectReference;
    }

  private static string ReadName(
      ServiceUtil serviceUtil,
      Vim25Api.ManagedObjectReference current)
    {
      return serviceUtil.GetDynamicProperty(current, "name") as string;
    }

  /// <summary>
  /// Reads the server's name property only when the cached device name is null or whitespace.
  /// </summary>
  private static string ReadDatastoreName(
      ServiceUtil serviceUtil,
      CvDatastore datastore)
    {
      return string.IsNullOrWhiteSpace(datastore.m_strDevName)
          ? ReadName(serviceUtil, datastore.m_datastoreMor)
          : datastore.m_strDevName;
    }

  /// <summary>
  /// Returns the text between the leading '[' and the first ']'. "[ds1] a.vmx" yields "ds1". "[]a"
  /// (']' at index 1) and a string with no ']' (index -1) both throw, so the name always has at
  /// least one character.
  /// </summary>
  private static string ReadBracketDatastoreName(string datastorePath)
    {
      if (string.IsNullOrWhiteSpace(datastorePath) || datastorePath[0] != '[')
        throw new ArgumentException("Datastore path must begin with [datastore].",
            "datastorePath");

      int end = datastorePath.IndexOf(']');
      if (end <= 1)
        throw new ArgumentException("Datastore path is invalid.", "datastorePath");

      return datastorePath.Substring(1, end - 1);
    }

  /// <summary>
  /// A null part becomes empty, and a null reference becomes an empty string.
  /// </summary>
  private static string Identity(Vim25Api.ManagedObjectReference value)
    {
      return value == null
          ? string.Empty
          : (value.type ?? string.Empty) + ":" + (value.Value ?? string.Empty);
    }
}
}
