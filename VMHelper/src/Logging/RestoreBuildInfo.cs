/*
 * Records which restore binaries are deployed in a directory and condenses them into a build id
 * and a content-derived component set id. Capture checks a fixed list of component files and
 * records each file's version and SHA-256 hash. Missing or unreadable files and blank build
 * metadata become diagnostics rather than exceptions. The result is a RestoreBuildIdentity whose
 * lists are read-only copies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace VMHelper.Logging
{
    public sealed class RestoreBuildComponent
    {
        internal RestoreBuildComponent(string name, string fileVersion, string contentHash)
        {
            Name = name;
            FileVersion = fileVersion;
            ContentHash = contentHash;
        }

        public string Name { get; private set; }

        public string FileVersion { get; private set; }

        public string ContentHash { get; private set; }
    }

    public sealed class RestoreBuildDiagnostic
    {
        internal RestoreBuildDiagnostic(string code, string componentName, string message)
        {
            Code = code;
            ComponentName = componentName;
            Message = message;
        }

        public string Code { get; private set; }

        public string ComponentName { get; private set; }

        public string Message { get; private set; }
    }

    public sealed class RestoreBuildIdentity
    {
        internal RestoreBuildIdentity(string buildId, string componentSetId, IList<RestoreBuildComponent> components, IList<RestoreBuildDiagnostic> diagnostics)
        {
            BuildId = buildId;
            ComponentSetId = componentSetId;
            // Both lists are copied into read-only wrappers, so later changes to the caller's
            // lists do not reach this identity.
            Components = new List<RestoreBuildComponent>(components).AsReadOnly();
            Diagnostics = new List<RestoreBuildDiagnostic>(diagnostics).AsReadOnly();
        }

        public string BuildId { get; private set; }

        public string ComponentSetId { get; private set; }

        public IList<RestoreBuildComponent> Components { get; private set; }

        public IList<RestoreBuildDiagnostic> Diagnostics { get; private set; }
    }

    public static class RestoreBuildInfo
    {
        /// <summary>
        /// Diagnostics follow this order. The set id sorts names itself, so this order does not
        /// affect it.
        /// </summary>
        private static readonly string[] ComponentNames = new[]
        {
            "UtilService.exe", "VMM6.5.dll", "VMHelper.dll", "VMDiskCore.exe", "VDDKWrapper.dll"
        };

        /// <summary>
        /// Throws only for a blank base directory. A directory without the files yields one
        /// component-missing diagnostic per name and an empty component list.
        /// </summary>
        public static RestoreBuildIdentity Capture(string baseDirectory, string productVersion, string buildNumber, string gitCommit)
        {
            if (string.IsNullOrWhiteSpace(baseDirectory))
            {
                throw new ArgumentException("Component base directory is required.", "baseDirectory");
            }
            List<RestoreBuildComponent> components = new List<RestoreBuildComponent>();
            List<RestoreBuildDiagnostic> diagnostics = new List<RestoreBuildDiagnostic>();
            foreach (string componentName in ComponentNames)
            {
                string path = Path.Combine(baseDirectory, componentName);
                // A missing file adds no component entry, so it is absent from the set id rather
                // than encoded as missing.
                if (!File.Exists(path))
                {
                    diagnostics.Add(new RestoreBuildDiagnostic("component-missing", componentName, "Restore component is not deployed."));
                    continue;
                }

                string contentHash;
                // An unreadable file is still listed, with hash text UNAVAILABLE and a diagnostic,
                // so its name and version still shape the set id.
                if (!TryComputeFileHash(path, out contentHash))
                {
                    contentHash = "UNAVAILABLE";
                    diagnostics.Add(new RestoreBuildDiagnostic("component-unreadable", componentName, "Restore component could not be read for hashing."));
                }
                components.Add(new RestoreBuildComponent(componentName, ReadFileVersion(path), contentHash));
            }

            string normalizedProduct = NormalizeBuildPart(productVersion);
            string normalizedNumber = NormalizeBuildPart(buildNumber);
            string normalizedCommit = NormalizeBuildPart(gitCommit);
            if (normalizedProduct == "unknown" || normalizedNumber == "unknown" || normalizedCommit == "unknown")
            {
                diagnostics.Add(new RestoreBuildDiagnostic("build-identity-incomplete", null, "Build metadata contains an unknown value."));
            }

            // Example: product "6.5", build " 120 " and an empty commit give "6.5.120+unknown"
            // plus a build-identity-incomplete diagnostic.
            string buildId = normalizedProduct + "." + normalizedNumber + "+" + normalizedCommit;
            string componentSetId = ComputeComponentSetId(components);
            return new RestoreBuildIdentity(buildId, componentSetId, components, diagnostics);
        }

        /// <summary>
        /// Components are sorted by name, ignoring case. Each lowercase name, version and hash is
        /// appended as a length:value piece, and the UTF-8 text is hashed with SHA-256. The base
        /// directory is not encoded, so identical files give the same id in any location.
        /// </summary>
        private static string ComputeComponentSetId(IEnumerable<RestoreBuildComponent> components)
        {
            StringBuilder encoded = new StringBuilder();
            foreach (RestoreBuildComponent component in components.OrderBy(value => value.Name, StringComparer.OrdinalIgnoreCase))
            {
                AppendLengthPrefixed(encoded, component.Name.ToLowerInvariant());
                AppendLengthPrefixed(encoded, component.FileVersion);
                AppendLengthPrefixed(encoded, component.ContentHash);
            }
            return ComputeHash(Encoding.UTF8.GetBytes(encoded.ToString()));
        }

        private static string ReadFileVersion(string path)
        {
            // Any exception, or a file without version info, yields an empty version.
            try { return FileVersionInfo.GetVersionInfo(path).FileVersion ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Streams the whole file through SHA-256. Any exception, such as an access or sharing
        /// error, returns false with a null hash.
        /// </summary>
        private static bool TryComputeFileHash(string path, out string contentHash)
        {
            try
            {
                using (FileStream stream = File.OpenRead(path))
                using (SHA256 hash = SHA256.Create())
                {
                    contentHash = ToHex(hash.ComputeHash(stream));
                }
                return true;
            }
            catch
            {
                contentHash = null;
                return false;
            }
        }

        private static string ComputeHash(byte[] bytes)
        {
            using (SHA256 hash = SHA256.Create())
            {
                return ToHex(hash.ComputeHash(bytes));
            }
        }

        /// <summary>
        /// The length prefix makes piece boundaries unambiguous: "VMHelper.dll" is encoded as
        /// "12:vmhelper.dll", so text shifting between a version and a hash changes the encoding.
        /// </summary>
        private static void AppendLengthPrefixed(StringBuilder builder, string value)
        {
            string normalized = value ?? "<null>";
            builder.Append(normalized.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(normalized);
        }

        private static string NormalizeBuildPart(string value)
        {
            // Blank or null parts become "unknown", which Capture checks to raise the
            // incomplete-metadata diagnostic; other parts are trimmed.
            return string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();
        }

        private static string ToHex(byte[] bytes)
        {
            // Produces two uppercase hex digits per byte, so a SHA-256 digest becomes 64
            // characters.
            StringBuilder builder = new StringBuilder(bytes.Length * 2);
            foreach (byte value in bytes)
            {
                builder.Append(value.ToString("X2", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }
    }
}
