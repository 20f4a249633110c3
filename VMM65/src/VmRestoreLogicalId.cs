/*
 * Builds string identities for restore devices: source-derived ones as "kind:source:key" and
 * generated target controllers as "controller:target:ordinal". The middle segment keeps the two
 * forms from ever producing the same string.
 */
using System;

namespace VMM65
{
    /// <summary>Stable source-bound identities.</summary>
    internal static class VmRestoreLogicalId
    {
        internal static string ControllerFromSourceKey(int sourceDeviceKey) { return Source("controller", sourceDeviceKey); }
        internal static string DiskFromSourceKey(int sourceDeviceKey) { return Source("disk", sourceDeviceKey); }
        internal static string NetworkFromSourceKey(int sourceDeviceKey) { return Source("network", sourceDeviceKey); }
        internal static string CdromFromSourceKey(int sourceDeviceKey) { return Source("cdrom", sourceDeviceKey); }
        internal static string OptionalFromSourceKey(int sourceDeviceKey) { return Source("optional", sourceDeviceKey); }
        internal static string GeneratedTargetController(int ordinal)
        {
            if (ordinal < 0) throw new ArgumentOutOfRangeException("ordinal");
            return "controller:target:" + ordinal;
        }

        /// <summary>
        /// Device keys must be positive, so key 0 throws, whereas GeneratedTargetController accepts
        /// ordinal 0. Example: disk key 2000 gives "disk:source:2000".
        /// </summary>
        private static string Source(string kind, int sourceDeviceKey)
        {
            if (sourceDeviceKey <= 0) throw new ArgumentOutOfRangeException("sourceDeviceKey");
            return kind + ":source:" + sourceDeviceKey;
        }
    }
}
