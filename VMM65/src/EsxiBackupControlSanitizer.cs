/*
 * Prepares a message for results and logs by replacing line breaks with spaces, masking password
 * assignments and URL credentials with ***, and cutting it to 512 characters; null becomes empty.
 */
namespace VMM65
{
    internal static class EsxiBackupControlSanitizer
    {
        internal static string Sanitize(string message)
        {
            string sanitized = message ?? string.Empty;
            sanitized = sanitized.Replace('\r', ' ').Replace('\n', ' ');
            // For example, "pwd: abc123" becomes "pwd=***".
            sanitized = System.Text.RegularExpressions.Regex.Replace(
                sanitized,
                @"\b(password|passwd|pwd)\s*[:=]\s*[^\s,;]+",
                "$1=***",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            sanitized = System.Text.RegularExpressions.Regex.Replace(
                sanitized,
                @"(https?://[^:/\s]+:)[^@\s]+@",
                "$1***@",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            return sanitized.Length > 512
                ? sanitized.Substring(0, 512)
                : sanitized;
        }
    }
}
