/*
 * Decides how a snapshot should be taken for a requested consistency level.
 * VddkRuntimeCapabilities checks whether the disk library plugin file exists under the
 * application's bin folder. SnapshotConsistencyResolver combines that answer with the request into
 * an immutable SnapshotConsistencyResolution. The resolution records whether quiesce was
 * requested, whether the first attempt should quiesce, and whether a fallback already applies
 * before any attempt is made.
 */
using System;
using System.IO;

namespace VMM65
{
    /// <summary>
    /// Immutable outcome of a resolution. A null fallback reason is stored as an empty string, so
    /// readers of FallbackReason never get null.
    /// </summary>
    internal sealed class SnapshotConsistencyResolution
    {
        internal SnapshotConsistencyResolution(SnapshotConsistency requestedConsistency,
            bool requestedQuiesce, bool initialAttemptQuiesce, bool fallbackUsed,
            string fallbackReason)
        {
            RequestedConsistency = requestedConsistency;
            RequestedQuiesce = requestedQuiesce;
            InitialAttemptQuiesce = initialAttemptQuiesce;
            FallbackUsed = fallbackUsed;
            FallbackReason = fallbackReason ?? string.Empty;
        }

        internal SnapshotConsistency RequestedConsistency { get; private set; }
        internal bool RequestedQuiesce { get; private set; }
        internal bool InitialAttemptQuiesce { get; private set; }
        internal bool FallbackUsed { get; private set; }
        internal string FallbackReason { get; private set; }
    }

    internal static class SnapshotConsistencyResolver
    {
        internal static SnapshotConsistencyResolution Resolve(
            SnapshotConsistency requestedConsistency, bool diskLibPluginAvailable)
        {
            switch (requestedConsistency)
            {
                // Application consistency always records quiesce as requested, but the first
                // attempt quiesces only when the plugin is present. Without the plugin, the
                // fallback is marked up front with reason VddkPluginUnavailable and the snapshot
                // is taken unquiesced.
                case SnapshotConsistency.ApplicationConsistent:
                    return new SnapshotConsistencyResolution(requestedConsistency, true,
                        diskLibPluginAvailable, !diskLibPluginAvailable,
                        diskLibPluginAvailable ? string.Empty : "VddkPluginUnavailable");
                case SnapshotConsistency.CrashConsistent:
                    return new SnapshotConsistencyResolution(requestedConsistency, false, false, false,
                        string.Empty);
                // Any other value, including Unknown, is rejected.
                default:
                    throw new ArgumentOutOfRangeException("requestedConsistency");
            }
        }
    }

    internal static class VddkRuntimeCapabilities
    {
        internal static bool IsDiskLibPluginAvailable(string applicationBaseDirectory)
        {
            // A null base directory becomes empty, so the check then looks for the bin path
            // relative to the current working directory.
            return File.Exists(Path.Combine(applicationBaseDirectory ?? string.Empty,
                "bin", "diskLibPlugin.dll"));
        }
    }
}
