/*
 * Carries two flags telling whether the source and destination use the legacy free management
 * path. Resolve is the only way to build one, since the constructor is private, and it copies both
 * inputs unchanged into properties that cannot be changed from outside.
 */
namespace VMHelper.Relocate
{
    public sealed class RelocateSnapshotManagementRoute
    {
        private RelocateSnapshotManagementRoute(
            bool sourceUsesLegacyFreeManagement,
            bool destinationUsesLegacyFreeManagement)
        {
            SourceUsesLegacyFreeManagement = sourceUsesLegacyFreeManagement;
            DestinationUsesLegacyFreeManagement = destinationUsesLegacyFreeManagement;
        }

        public bool SourceUsesLegacyFreeManagement { get; private set; }

        public bool DestinationUsesLegacyFreeManagement { get; private set; }

        public static RelocateSnapshotManagementRoute Resolve(
            bool sourceIsFree,
            bool destinationIsFree)
        {
            return new RelocateSnapshotManagementRoute(sourceIsFree, destinationIsFree);
        }
    }
}
