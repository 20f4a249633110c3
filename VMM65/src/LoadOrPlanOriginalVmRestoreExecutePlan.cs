/*
 * Two parsers turn a configured text value into a restore mode enum. Each trims the input and
 * compares it without regard to case. A null, empty or whitespace value yields the first (default)
 * mode. An unrecognized value also sets that default mode, but returns false with an error
 * message, so callers must check the return value and not rely on mode alone.
 */
using System;
using VMHelper.Restore;

namespace VMM65
{
    internal static class FreeRestoreVmCreationModeParser
    {
        internal static bool TryParse(
            string configuredValue,
            out RestoreSshVmCreationMode mode,
            out string error)
        {
            // Null and whitespace-only settings both end up empty here, so "  " parses as
            // DirectVmx with no error.
            var text = (configuredValue ?? string.Empty).Trim();
            if (text.Length == 0 || text.Equals(
                    "DirectVmx",
                    StringComparison.OrdinalIgnoreCase))
            {
                mode = RestoreSshVmCreationMode.DirectVmx;
                error = string.Empty;
                return true;
            }

            if (text.Equals(
                "LegacyDummyVm",
                StringComparison.OrdinalIgnoreCase))
            {
                mode = RestoreSshVmCreationMode.LegacyDummyVm;
                error = string.Empty;
                return true;
            }

            // The out parameter must still be assigned, so the default is set even though parsing
            // failed.
            mode = RestoreSshVmCreationMode.DirectVmx;
            error = "FreeRestoreVmCreationMode must be DirectVmx or LegacyDummyVm";
            return false;
        }
    }

    internal static class PaidRestoreVmConfigModeParser
    {
        internal static bool TryParse(
            string configuredValue,
            out PaidRestoreVmConfigMode mode,
            out string error)
        {
            // Same normalization as the free-mode parser: for example " planned " matches Planned
            // after trimming.
            var value = (configuredValue ?? string.Empty).Trim();
            if (value.Length == 0 || value.Equals(
                    "Planned",
                    StringComparison.OrdinalIgnoreCase))
            {
                mode = PaidRestoreVmConfigMode.Planned;
                error = string.Empty;
                return true;
            }

            if (value.Equals(
                "Legacy",
                StringComparison.OrdinalIgnoreCase))
            {
                mode = PaidRestoreVmConfigMode.Legacy;
                error = string.Empty;
                return true;
            }

            // A near miss such as "Plan" lands here: the default mode is set, the message is
            // filled and the method returns false.
            mode = PaidRestoreVmConfigMode.Planned;
            error = "PaidRestoreVmConfigMode must be Planned or Legacy";
            return false;
        }
    }
}
