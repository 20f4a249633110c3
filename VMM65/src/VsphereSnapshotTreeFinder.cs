/*
 * Searches a vSphere snapshot tree depth-first for the node whose snapshot reference matches the
 * given one.
 */
using System;
using Vim25Api;

namespace VMM65
{
    internal static class VsphereSnapshotTreeFinder
    {
        internal static bool TryFind(
            VirtualMachineSnapshotTree[] roots,
            ManagedObjectReference snapshotMor,
            out VirtualMachineSnapshotTree snapshot)
        {
            snapshot = null;
            if (roots == null || snapshotMor == null)
                return false;

            foreach (VirtualMachineSnapshotTree node in roots)
            {
                if (node == null)
                    continue;
                // References match by Value, ordinal and case-insensitive; null nodes and nodes
                // with no reference are skipped.
                if (node.snapshot != null
                    && string.Equals(node.snapshot.Value, snapshotMor.Value, StringComparison.OrdinalIgnoreCase))
                {
                    snapshot = node;
                    return true;
                }
                // Pre-order, so a parent is checked before its children and the first match wins.
                // On a miss, the out value ends up null.
                if (TryFind(node.childSnapshotList, snapshotMor, out snapshot))
                    return true;
            }
            return false;
        }
    }
}
