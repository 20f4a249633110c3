/*
 * Decides whether an ESXi host has a free or a paid edition from its license list and an optional
 * licensed-edition string. Free evidence wins: the loop returns Free at the first license whose
 * edition key is esxBasic or whose name contains Hypervisor, and an esxBasic licensed edition also
 * yields Free. Otherwise the first license with a key or a name, and failing that a non-blank
 * licensed edition, gives NonFree; with none of these the result is Unknown.
 */
using System;

namespace VMM65
{
    internal static class EsxiLicenseClassifier
    {
        internal static EsxiLicenseDetectionResult Classify(
            Vim25Api.LicenseManagerLicenseInfo[] licenses,
            string licensedEdition)
        {
            Vim25Api.LicenseManagerLicenseInfo firstMeaningfulLicense = null;
            if (licenses != null)
            {
                foreach (var license in licenses)
                {
                    if (license == null)
                    {
                        continue;
                    }

                    string editionKey = Normalize(license.editionKey);
                    string displayName = Normalize(license.name);

                    // A free entry anywhere in the list wins, even after a paid entry has already
                    // been remembered.
                    if (IsFreeEdition(editionKey) || IsHypervisorName(displayName))
                    {
                        return EsxiLicenseDetectionResult.Create(
                            EsxiLicenseKind.Free,
                            editionKey,
                            displayName,
                            null);
                    }

                    // Entries with a blank key and a blank name are ignored, so an all-blank list
                    // still falls through to the edition checks.
                    if (firstMeaningfulLicense == null
                        && (!string.IsNullOrEmpty(editionKey)
                            || !string.IsNullOrEmpty(displayName)))
                    {
                        firstMeaningfulLicense = license;
                    }
                }
            }

            string normalizedLicensedEdition = Normalize(licensedEdition);
            if (IsFreeEdition(normalizedLicensedEdition))
            {
                return EsxiLicenseDetectionResult.Create(
                    EsxiLicenseKind.Free,
                    normalizedLicensedEdition,
                    null,
                    null);
            }

            if (firstMeaningfulLicense != null)
            {
                // The raw, untrimmed fields are passed on; Create trims them.
                return EsxiLicenseDetectionResult.Create(
                    EsxiLicenseKind.NonFree,
                    firstMeaningfulLicense.editionKey,
                    firstMeaningfulLicense.name,
                    null);
            }

            if (!string.IsNullOrEmpty(normalizedLicensedEdition))
            {
                return EsxiLicenseDetectionResult.Create(
                    EsxiLicenseKind.NonFree,
                    normalizedLicensedEdition,
                    null,
                    null);
            }

            return EsxiLicenseDetectionResult.Unknown("license information unavailable");
        }

        private static bool IsFreeEdition(string edition)
        {
            return string.Equals(
                edition,
                "esxBasic",
                StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsHypervisorName(string name)
        {
            // Normalize has already turned null into empty, so the call here always has a string
            // to search.
            return name.IndexOf("Hypervisor", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string Normalize(string value)
        {
            // Null or whitespace becomes empty, so the emptiness checks in Classify treat it as
            // missing.
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }
    }
}
