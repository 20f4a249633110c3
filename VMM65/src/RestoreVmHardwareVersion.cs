/*
 * Decides which hardware version an existing VM ends up with after a restore. Both version strings
 * are parsed with VmHardwareVersion.Parse, and a negative result is treated as unrecognized and
 * fails. The decision never lowers the current version: it keeps it when it is at least the source
 * version and otherwise upgrades to the source version. Versions are returned in the "vmx-N" form.
 */
using System;

namespace VMM65
{
    internal sealed class OriginalVmHardwareVersionDecision
    {
        internal bool Success { get; set; }
        internal string SourceVersion { get; set; }
        internal string CurrentVersion { get; set; }
        internal string EffectiveVersion { get; set; }
        internal OriginalVmHardwareVersionAction Action { get; set; }
        internal string ErrorCode { get; set; }
        internal string ErrorMessage { get; set; }
    }

    internal static class OriginalVmHardwareVersionPolicy
    {
        internal static OriginalVmHardwareVersionDecision Resolve(
            string sourceVersion,
            string currentVersion)
        {
            var source = VmHardwareVersion.Parse(sourceVersion);
            var current = VmHardwareVersion.Parse(currentVersion);
            // The source is checked first, so when both are unrecognized only the source error is
            // reported.
            if (source < 0)
            {
                return Failed(
                    "source-hardware-version-unrecognized",
                    "The restore-point hardware version is unrecognized.");
            }

            if (current < 0)
            {
                return Failed(
                    "current-hardware-version-unrecognized",
                    "The current VM hardware version is unrecognized.");
            }

            // Example: source 11 and current 13 give effective vmx-13 with PreserveCurrent, while
            // source 14 and current 10 give vmx-14 with UpgradeToSource; equal versions keep the
            // current one.
            return current >= source
                ? Succeeded(source, current, current, OriginalVmHardwareVersionAction.PreserveCurrent)
                : Succeeded(source, current, source, OriginalVmHardwareVersionAction.UpgradeToSource);
        }

        private static OriginalVmHardwareVersionDecision Succeeded(
            int sourceVersion,
            int currentVersion,
            int effectiveVersion,
            OriginalVmHardwareVersionAction action)
        {
            return new OriginalVmHardwareVersionDecision
            {
                Success = true,
                SourceVersion = Format(sourceVersion),
                CurrentVersion = Format(currentVersion),
                EffectiveVersion = Format(effectiveVersion),
                Action = action,
                ErrorCode = string.Empty,
                ErrorMessage = string.Empty
            };
        }

        private static OriginalVmHardwareVersionDecision Failed(
            string errorCode,
            string errorMessage)
        {
            return new OriginalVmHardwareVersionDecision
            {
                Success = false,
                SourceVersion = string.Empty,
                CurrentVersion = string.Empty,
                EffectiveVersion = string.Empty,
                Action = OriginalVmHardwareVersionAction.PreserveCurrent,
                ErrorCode = errorCode,
                ErrorMessage = errorMessage
            };
        }

        private static string Format(int version)
        {
            // Output is always built from the parsed number: 13 becomes "vmx-13", whatever
            // spelling the input used.
            return "vmx-" + version;
        }
    }
}
