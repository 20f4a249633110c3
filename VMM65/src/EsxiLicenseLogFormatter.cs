/*
 * Builds single-line host-discovery log entries for ESXi and vCenter targets: a comma-separated
 * key=value summary is wrapped in a V3StructuredLog completed step and the rendered text is cut to
 * 768 characters. Free-text values pass through Sanitize, which flattens line breaks and masks
 * password-like pairs.
 */
using System;
using System.Text.RegularExpressions;

namespace VMM65
{
    internal static class EsxiLicenseLogFormatter
    {
        private const int MaxLogLength = 768;

        internal static string FormatEsxi(
            string ip,
            int port,
            string version,
            EsxiLicenseDetectionResult result)
        {
            // A null result is logged as Unknown rather than skipped.
            EsxiLicenseDetectionResult detectionResult = result
                ?? EsxiLicenseDetectionResult.Unknown("license detection returned no result");
            string log = "target=ESXi"
                + ", ip=" + Sanitize(ip)
                + ", port=" + port
                + ", version=" + Sanitize(version)
                + ", license=" + detectionResult.Kind;
            // Optional fields appear only when non-empty after sanitizing; a NonFree result with
            // only an edition key ends in ", license=NonFree, edition=<key>".
            AppendField(ref log, "edition", detectionResult.EditionKey);
            AppendField(ref log, "name", detectionResult.DisplayName);
            AppendField(ref log, "reason", detectionResult.Reason);
            // An Unknown kind marks the step as a warning, any other kind as success.
            return Bound(VMHelper.Logging.V3StructuredLog.CompletedKnownStep(
                "host-discovery",
                detectionResult.Kind == EsxiLicenseKind.Unknown ? "warning" : "success",
                0,
                "EsxiLicenseDetector.Detect",
                default(long?),
                null,
                log).ToString());
        }

        internal static string FormatVCenter(string ip, int port, string version)
        {
            return Bound(VMHelper.Logging.V3StructuredLog.CompletedKnownStep(
                "host-discovery",
                "success",
                0,
                null,
                default(long?),
                null,
                "target=vCenter"
                + ", ip=" + Sanitize(ip)
                + ", port=" + port
                + ", version=" + Sanitize(version)
                + ", license=not-applicable").ToString());
        }

        private static void AppendField(ref string log, string name, string value)
        {
            string sanitized = Sanitize(value);
            if (!string.IsNullOrEmpty(sanitized))
            {
                log += ", " + name + "=" + sanitized;
            }
        }

        private static string Sanitize(string value)
        {
            string sanitized = (value ?? string.Empty)
                .Replace("\r", " ")
                .Replace("\n", " ");
            // Example: "PWD: secret" becomes "PWD=***", keeping the keyword's case; the masked
            // value ends at whitespace, a comma or a semicolon.
            sanitized = Regex.Replace(
                sanitized,
                @"\b(password|passwd|pwd)\s*[:=]\s*[^\s,;]+",
                "$1=***",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return sanitized.Trim();
        }

        private static string Bound(string value)
        {
            // Cuts the end of the rendered string, whatever part of it falls past the limit.
            return value.Length <= MaxLogLength ? value : value.Substring(0, MaxLogLength);
        }
    }
}
