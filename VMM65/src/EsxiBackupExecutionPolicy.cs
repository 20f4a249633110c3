/*
 * Picks one of three snapshot routes for an ESXi backup from two flags, and keeps that choice
 * together with two matching booleans that only the private constructor assigns, so callers must
 * go through Create.
 */
namespace VMM65
{
    internal sealed class EsxiBackupExecutionPolicy
    {
        private EsxiBackupExecutionPolicy(
            bool usesV3Control,
            bool usesLegacyFreeManagement,
            EsxiBackupSnapshotRoute snapshotRoute)
        {
            UsesV3Control = usesV3Control;
            UsesLegacyFreeManagement = usesLegacyFreeManagement;
            SnapshotRoute = snapshotRoute;
        }

        internal bool UsesV3Control { get; private set; }
        internal bool UsesLegacyFreeManagement { get; private set; }
        internal EsxiBackupSnapshotRoute SnapshotRoute { get; private set; }

        /// <summary>
        /// The V3 session route wins over the free-ESXi flag. The legacy free route applies only
        /// when there is no V3 session.
        /// </summary>
        internal static EsxiBackupExecutionPolicy Create(
            bool hasV3ControlSession,
            bool isFreeEsxi)
        {
            // For example, no V3 session with free ESXi gives LegacyFreeSsh, and false for both
            // gives EnterpriseSoap; once a V3 session exists, isFreeEsxi is ignored.
            EsxiBackupSnapshotRoute route = hasV3ControlSession
                ? EsxiBackupSnapshotRoute.V3Provider
                : isFreeEsxi
                ? EsxiBackupSnapshotRoute.LegacyFreeSsh
                : EsxiBackupSnapshotRoute.EnterpriseSoap;
            // The second argument is true exactly when the route is LegacyFreeSsh, so
            // UsesV3Control and UsesLegacyFreeManagement are never both true.
            return new EsxiBackupExecutionPolicy(
                hasV3ControlSession,
                !hasV3ControlSession && isFreeEsxi,
                route);
        }
    }
}
