/*
 * Classifies SSH command output by a case-insensitive "Error:" prefix; general commands also fail
 * on null or empty output, disk attach only on the prefix.
 */
using System;

namespace VMHelper.Relocate
{
    internal static class RelocateSshCommandPolicy
    {
        internal static bool IsCommandFailure(string result)
        {
            return string.IsNullOrEmpty(result) || result.StartsWith("Error:", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsDiskAttachFailure(string result)
        {
            return result != null && result.StartsWith("Error:", StringComparison.OrdinalIgnoreCase);
        }
    }
}
