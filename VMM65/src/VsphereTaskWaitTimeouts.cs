/*
 * Fixed wait limits in seconds for vSphere task kinds, with PollSeconds kept apart from the
 * per-task totals.
 */
namespace VMM65
{
    internal static class VsphereTaskWaitTimeouts
    {
        internal const int PollSeconds = 30;
        internal const int DefaultTaskSeconds = 1200;
        internal const int CreateVmSeconds = 1200;
        internal const int RegisterVmSeconds = 1200;
        internal const int ReconfigureVmSeconds = 1200;
        internal const int UpgradeVmSeconds = 1200;
        internal const int DestroyVmSeconds = 1200;
        internal const int PowerVmSeconds = 600;
        internal const int SnapshotCreateSeconds = 900;
        /// <summary>
        /// 10800 seconds is three hours, nine times the 1200-second default.
        /// </summary>
        internal const int SnapshotRemovalSeconds = 10800;
        internal const int LongRunningStorageSeconds = 10800;
    }
}
