/*
 * Holds the outcome of license detection: a kind plus edition key, display name and reason,
 * settable only inside the class and built through Create or Unknown.
 */
using System;
using VMHelper.Logging;

namespace VMM65
{
    internal sealed class EsxiLicenseDetectionResult
    {
        private EsxiLicenseDetectionResult()
        {
        }

        internal EsxiLicenseKind Kind { get; private set; }
        internal string EditionKey { get; private set; }
        internal string DisplayName { get; private set; }
        internal string Reason { get; private set; }

        internal static EsxiLicenseDetectionResult Create(
            EsxiLicenseKind kind,
            string editionKey,
            string displayName,
            string reason)
        {
            // Each text field is trimmed and null or blank becomes empty, so readers never get
            // null.
            return new EsxiLicenseDetectionResult
            {
                Kind = kind,
                EditionKey = Normalize(editionKey),
                DisplayName = Normalize(displayName),
                Reason = Normalize(reason),
            };
        }

        internal static EsxiLicenseDetectionResult Unknown(string reason)
        {
            // Unknown results carry only a reason; key and name are empty.
            return Create(EsxiLicenseKind.Unknown, null, null, reason);
        }

        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }
    }
}
