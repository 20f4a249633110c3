/*
 * Queries an ESXi host's license manager through the Vim25 API and turns the answer into a
 * detection result. Detect first reads the licenses property and classifies it alone; only if that
 * is Unknown does it read licensedEdition and classify it together with the licenses already read.
 * Each property read is guarded, so a value of the wrong type or an exception becomes a warning
 * instead of a failure, and the warnings are joined into the reason of the final Unknown result.
 */
using System;
using System.Collections.Generic;
using VMHelper.Logging;

namespace VMM65
{
    internal static class EsxiLicenseDetector
    {
        internal static EsxiLicenseDetectionResult Detect(ServiceUtil serviceUtil)
        {
            // A break anywhere in the chain to the license manager reference gives Unknown before
            // any remote call.
            if (serviceUtil == null
                || serviceUtil.GetSrvConnection() == null
                || serviceUtil.GetSrvConnection()._sic == null
                || serviceUtil.GetSrvConnection()._sic.licenseManager == null)
            {
                return EsxiLicenseDetectionResult.Unknown("license manager unavailable");
            }

            Vim25Api.ManagedObjectReference licenseManager =
                serviceUtil.GetSrvConnection()._sic.licenseManager;
            List<string> warnings = new List<string>();

            Vim25Api.LicenseManagerLicenseInfo[] licenses = null;
            try
            {
                object licensesValue = ReadProperty(
                    serviceUtil,
                    licenseManager,
                    "licenses");
                // A value of the wrong type is noted by its type name and licenses stays null for
                // the second pass; a null value goes on to classification and comes back Unknown.
                if (licensesValue != null
                    && !(licensesValue is Vim25Api.LicenseManagerLicenseInfo[]))
                {
                    warnings.Add("licenses returned " + licensesValue.GetType().FullName);
                }
                else
                {
                    licenses = licensesValue as Vim25Api.LicenseManagerLicenseInfo[];
                    EsxiLicenseDetectionResult licensesResult =
                        EsxiLicenseClassifier.Classify(licenses, null);
                    // Unknown here means no entry had a key or a name, so licensedEdition is read
                    // next.
                    if (licensesResult.Kind != EsxiLicenseKind.Unknown)
                    {
                        return licensesResult;
                    }
                }
            }
            catch (Exception ex)
            {
                warnings.Add(Describe(ex));
            }

            try
            {
                object editionValue = ReadProperty(
                    serviceUtil,
                    licenseManager,
                    "licensedEdition");
                if (editionValue != null && !(editionValue is string))
                {
                    warnings.Add("licensedEdition returned " + editionValue.GetType().FullName);
                }
                else
                {
                    // With the first pass Unknown, the edition string decides: esxBasic gives
                    // Free, other non-blank text NonFree, null or blank Unknown.
                    EsxiLicenseDetectionResult editionResult = EsxiLicenseClassifier.Classify(
                        licenses,
                        editionValue as string);
                    if (editionResult.Kind != EsxiLicenseKind.Unknown)
                    {
                        return editionResult;
                    }
                }
            }
            catch (Exception ex)
            {
                warnings.Add(Describe(ex));
            }

            // Example: if reading licenses threw and licensedEdition came back as an int, the
            // reason is the exception description followed by "; licensedEdition returned
            // System.Int32".
            return EsxiLicenseDetectionResult.Unknown(
                warnings.Count == 0
                    ? "license information unavailable"
                    : string.Join("; ", warnings));
        }

        /// <summary>
        /// Returns the value of the first property whose name matches exactly, skipping null
        /// entries, or null when nothing matches; exceptions from the query reach the catch blocks
        /// in Detect.
        /// </summary>
        private static object ReadProperty(
            ServiceUtil serviceUtil,
            Vim25Api.ManagedObjectReference manager,
            string propertyName)
        {
            Vim25Api.ObjectContent[] properties = serviceUtil.GetObjectProperties(
                null,
                manager,
                new string[] { propertyName });
            if (properties == null)
            {
                return null;
            }

            foreach (Vim25Api.ObjectContent property in properties)
            {
                if (property == null || property.propSet == null)
                {
                    continue;
                }

                foreach (Vim25Api.DynamicProperty value in property.propSet)
                {
                    if (value != null && string.Equals(
                        value.name,
                        propertyName,
                        StringComparison.Ordinal))
                    {
                        return value.val;
                    }
                }
            }

            return null;
        }

        private static string Describe(Exception exception)
        {
            string description = exception.GetType().FullName
                + ", hresult:"
                + exception.HResult
                + ", message:"
                + exception.Message;
            // Capped at 384 characters so one long message does not bloat the joined reason.
            return description.Length <= 384
                ? description
                : description.Substring(0, 384);
        }
    }
}
