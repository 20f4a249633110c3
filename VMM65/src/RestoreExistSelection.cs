/*
 * Two helpers for restoring into an existing VM: one picks one .vmx file among candidate paths,
 * and the other works out the guestOS value for a VMX. Both return result objects with a success
 * flag, a value, an error code and a message, instead of throwing. The selector removes duplicate
 * full paths and prefers the single candidate whose file name matches the source VM path;
 * otherwise it accepts a candidate only when exactly one exists. The guestOS resolver reads
 * guestOS from the source VMX file first and falls back to mapping the guest ID through a fixed
 * table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VMM65
{
    internal sealed class BackupVmxSelectionResult
    {
        internal bool Success { get; set; }
        internal string Path { get; set; }
        internal string ErrorCode { get; set; }
        internal string ErrorMessage { get; set; }
    }

    internal static class BackupVmxSelector
    {
        internal static BackupVmxSelectionResult Select(
            IEnumerable<string> candidates,
            string sourceVmPathName)
        {
            // Paths are compared without regard to case, so two spellings that differ only in case
            // count as one candidate.
            var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in candidates ?? new string[0])
            {
                // Blank entries and names not ending in .vmx are skipped silently and never cause
                // a failure.
                if (string.IsNullOrWhiteSpace(candidate) ||
                    !candidate.EndsWith(".vmx", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    // GetFullPath turns relative or differently written paths into one form before
                    // the duplicate check. Any exception fails the whole selection instead of
                    // skipping that candidate.
                    unique.Add(Path.GetFullPath(candidate));
                }
                catch (Exception)
                {
                    return Failed(
                        "backup-vmx-path-invalid",
                        "A backup VMX candidate path is invalid.");
                }
            }

            // Sorting gives a stable order for the ambiguity message and for the name match below.
            var values = unique.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList();
            if (values.Count == 0)
            {
                return Failed(
                    "backup-vmx-missing",
                    "No backup VMX candidate was found.");
            }

            // For example, a source path "[ds1] vm/app.vmx" gives "app.vmx". If exactly one
            // candidate has that name, it wins even when others exist; two matches fall through to
            // the count check.
            var sourceFileName = FileName(sourceVmPathName);
            if (!string.IsNullOrWhiteSpace(sourceFileName))
            {
                var sameFileName = values
                    .Where(path => string.Equals(
                        FileName(path),
                        sourceFileName,
                        StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (sameFileName.Count == 1)
                {
                    return Succeeded(sameFileName[0]);
                }
            }

            // Without a unique name match, a lone candidate is accepted even if its name differs
            // from the source.
            if (values.Count == 1)
            {
                return Succeeded(values[0]);
            }

            return Failed(
                "backup-vmx-ambiguous",
                "Backup VMX selection is ambiguous: " +
                    string.Join(", ", values.Select(FileName).ToArray()));
        }

        /// <summary>
        /// Both '/' and '\' count as separators and the result is trimmed: "a/b/c.vmx " gives
        /// "c.vmx", and a value without separators is returned trimmed.
        /// </summary>
        private static string FileName(string value)
        {
            var normalized = (value ?? string.Empty).Replace('/', '\\');
            var index = normalized.LastIndexOf('\\');
            return index < 0 ? normalized.Trim() : normalized.Substring(index + 1).Trim();
        }

        private static BackupVmxSelectionResult Succeeded(string path)
        {
            return new BackupVmxSelectionResult
            {
                Success = true,
                Path = path,
                ErrorCode = string.Empty,
                ErrorMessage = string.Empty
            };
        }

        private static BackupVmxSelectionResult Failed(string code, string message)
        {
            return new BackupVmxSelectionResult
            {
                Success = false,
                Path = string.Empty,
                ErrorCode = code,
                ErrorMessage = message
            };
        }
    }

    internal sealed class VmxGuestOsResolution
    {
        internal bool Success { get; set; }
        internal string VmxGuestOs { get; set; }
        internal string ErrorCode { get; set; }
        internal string ErrorMessage { get; set; }
    }

    internal static class VmxGuestOsResolver
    {
        /// <summary>
        /// Keys are compared without regard to case. Both the "windows9_64Guest" and
        /// "windows9-64Guest" spellings map to the same VMX value.
        /// </summary>
        private static readonly IDictionary<string, string> KnownSdkToVmx =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "windows7Guest", "windows7" },
                { "windows7_64Guest", "windows7-64" },
                { "windows7Server64Guest", "windows7srv-64" },
                { "windows8Guest", "windows8" },
                { "windows8_64Guest", "windows8-64" },
                { "windows9Guest", "windows9" },
                { "windows9_64Guest", "windows9-64" },
                { "windows9-64Guest", "windows9-64" },
                { "windows2012srv_64Guest", "windows8srv-64" },
                { "windows2016srv_64Guest", "windows9srv-64" }
            };

        internal static VmxGuestOsResolution Resolve(string sourceVmxPath, string guestId)
        {
            // The source VMX file takes precedence: guestId is consulted only when the file is
            // missing or has no guestOS line.
            var source = ReadGuestOs(sourceVmxPath);
            if (source.Conflict)
            {
                return Failed(
                    "vmx-guest-os-conflict",
                    "Source VMX contains conflicting guestOS values.");
            }

            if (source.Found)
            {
                var value = source.Value;
                if (string.IsNullOrWhiteSpace(value))
                {
                    // A guestOS line with an empty value is a failure; it does not fall back to
                    // guestId.
                    return Failed(value);
                }

                string mapped;
                // A file value that is itself a guest ID in the table is translated to its VMX
                // form.
                if (KnownSdkToVmx.TryGetValue(value, out mapped))
                {
                    return Succeeded(mapped);
                }

                // Values not ending in "Guest" are returned unchanged, for example "ubuntu-64". An
                // unmapped value such as "fooGuest" fails below.
                if (!LooksLikeSdkGuestId(value))
                {
                    return Succeeded(value);
                }

                return Failed(value);
            }

            string vmxGuestOs;
            // A null guestId becomes empty, which has no table entry, so the failure message ends
            // with an empty value.
            if (KnownSdkToVmx.TryGetValue(guestId ?? string.Empty, out vmxGuestOs))
            {
                return Succeeded(vmxGuestOs);
            }

            return Failed(guestId);
        }

        private static SourceGuestOsReadResult ReadGuestOs(string path)
        {
            var result = new SourceGuestOsReadResult();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return result;
            }

            // The whole file is read; after trimming, lines starting with '#' are skipped.
            foreach (var line in File.ReadAllLines(path))
            {
                var value = (line ?? string.Empty).Trim();
                if (value.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                int index = value.IndexOf('=');
                // An index of 0 or less skips lines with no '=' and lines that start with '='. The
                // key is trimmed and matched without regard to case.
                if (index <= 0 || !string.Equals(
                    value.Substring(0, index).Trim(),
                    "guestOS",
                    StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Surrounding quotes are removed: guestOS = "windows9-64" yields windows9-64.
                var parsed = value.Substring(index + 1).Trim().Trim('"');
                // Repeated guestOS lines are allowed when they agree without regard to case; the
                // first differing value sets Conflict and stops reading.
                if (result.Found && !string.Equals(
                    result.Value,
                    parsed,
                    StringComparison.OrdinalIgnoreCase))
                {
                    result.Conflict = true;
                    return result;
                }
                result.Found = true;
                result.Value = parsed;
            }

            return result;
        }

        private static bool LooksLikeSdkGuestId(string value)
        {
            return (value ?? string.Empty).EndsWith("Guest", StringComparison.OrdinalIgnoreCase);
        }

        private static VmxGuestOsResolution Succeeded(string value)
        {
            return new VmxGuestOsResolution
            {
                Success = true,
                VmxGuestOs = value,
                ErrorCode = string.Empty,
                ErrorMessage = string.Empty
            };
        }

        private static VmxGuestOsResolution Failed(string value)
        {
            return Failed(
                "vmx-guest-os-unrecognized",
                "VMX guestOS cannot be safely resolved from guest ID: " + (value ?? string.Empty));
        }

        private static VmxGuestOsResolution Failed(string code, string message)
        {
            return new VmxGuestOsResolution
            {
                Success = false,
                VmxGuestOs = string.Empty,
                ErrorCode = code,
                ErrorMessage = message
            };
        }

        private sealed class SourceGuestOsReadResult
        {
            internal bool Found { get; set; }
            internal bool Conflict { get; set; }
            internal string Value { get; set; }
        }
    }
}
