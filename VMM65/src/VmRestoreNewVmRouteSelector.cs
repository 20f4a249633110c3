/*
 * Picks the route for restoring into a new VM. Free ESXi always gets PlannedFreeSsh without
 * reading configuredMode; otherwise the paid-mode parser chooses between Legacy and Planned.
 */
namespace VMM65
{
    public static class VmRestoreNewVmRouteSelector
    {
        public static bool TrySelect(
            bool isFreeEsxi,
            string configuredMode,
            out VmRestoreNewVmRoute route,
            out string error)
        {
            if (isFreeEsxi)
            {
                route = VmRestoreNewVmRoute.PlannedFreeSsh;
                error = string.Empty;
                return true;
            }

            PaidRestoreVmConfigMode mode;
            // When parsing fails, route is still set to PlannedPaidSdk, the parser's error message
            // is passed out, and the method returns false.
            if (!PaidRestoreVmConfigModeParser.TryParse(configuredMode, out mode, out error))
            {
                route = VmRestoreNewVmRoute.PlannedPaidSdk;
                return false;
            }

            route = mode == PaidRestoreVmConfigMode.Legacy
                ? VmRestoreNewVmRoute.PaidSdkLegacy
                : VmRestoreNewVmRoute.PlannedPaidSdk;
            return true;
        }
    }
}
