/*
 * Embeds a restore origin record as a delimited key=value block at the end of a free-text
 * annotation, and reads it back. Append removes any existing block through TryParse before writing
 * the new one, so an annotation carries at most one block. TryParse requires exactly one block at
 * the very end of the text, exactly nine expected keys, schema 1 and a round-trip timestamp. It
 * also returns the user text that comes before the block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VMM65
{
    internal static class PaidSdkRestoreOriginCodec
    {
        private const string Begin = "[ACB-RESTORE]";
        private const string End = "[/ACB-RESTORE]";

        internal static string Append(string baseAnnotation, PaidSdkRestoreOrigin origin)
        {
            if (origin == null) throw new ArgumentNullException("origin");
            // A null base annotation is treated as empty.
            string userText = baseAnnotation ?? string.Empty;
            // If either delimiter appears but the block does not parse, this throws instead of
            // stacking a second block. On success, userText is replaced with the text before the
            // old block.
            if (userText.IndexOf(Begin, StringComparison.Ordinal) >= 0 || userText.IndexOf(End, StringComparison.Ordinal) >= 0)
            {
                PaidSdkRestoreOrigin existing;
                if (!TryParse(userText, out existing, out userText)) throw new ArgumentException("Existing restore origin marker is invalid.", "baseAnnotation");
            }
            // Lines are joined with Environment.NewLine. createdAtUtc uses the round-trip "o"
            // format so that TryParse reads back the exact value. Field values are written as
            // given.
            string marker = string.Join(Environment.NewLine, new[] {
                Begin,
                "schema=" + origin.SchemaVersion.ToString(CultureInfo.InvariantCulture),
                "provider=" + origin.Provider,
                "restoreKind=" + origin.RestoreKind,
                "caseId=" + origin.CaseId,
                "runId=" + origin.RunId,
                "buildId=" + origin.BuildId,
                "sourceVmUuid=" + origin.SourceVmUuid,
                "targetFingerprint=" + origin.TargetFingerprint,
                "createdAtUtc=" + origin.CreatedAtUtc.ToString("o", CultureInfo.InvariantCulture),
                End });
            // Empty user text gives the block alone, and TryParse then returns an empty user
            // annotation.
            return userText.Length == 0 ? marker : userText + Environment.NewLine + marker;
        }

        internal static bool TryParse(string annotation, out PaidSdkRestoreOrigin origin, out string userAnnotation)
        {
            origin = null;
            // On failure the caller gets the annotation unchanged, with null turned into empty,
            // and a null origin.
            userAnnotation = annotation ?? string.Empty;
            if (string.IsNullOrEmpty(annotation)) return false;

            int start = annotation.IndexOf(Begin, StringComparison.Ordinal);
            int end = annotation.IndexOf(End, StringComparison.Ordinal);
            // Rejects a missing Begin, an End before Begin, and a second Begin or End anywhere
            // later.
            if (start < 0 || end < start || annotation.IndexOf(Begin, start + Begin.Length, StringComparison.Ordinal) >= 0 ||
                annotation.IndexOf(End, end + End.Length, StringComparison.Ordinal) >= 0) return false;
            int trailingStart = end + End.Length;
            // The block must end the annotation, so even one newline after End makes parsing fail.
            if (trailingStart != annotation.Length) return false;

            int contentStart = start + Begin.Length;
            // Only CR and LF around the block body are trimmed, so a blank line inside the body
            // still fails in TryReadFields.
            string content = annotation.Substring(contentStart, end - contentStart).Trim('\r', '\n');
            Dictionary<string, string> fields;
            if (!TryReadFields(content, out fields)) return false;

            int schemaVersion;
            DateTime createdAt;
            if (!TryReadSchema(fields, out schemaVersion) ||
                !DateTime.TryParseExact(Read(fields, "createdAtUtc"), "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out createdAt)) return false;

            // The origin constructor may reject field values with ArgumentException. That is
            // reported as a failed parse instead of being thrown.
            try
            {
                origin = new PaidSdkRestoreOrigin(schemaVersion,
                    Read(fields, "provider"), Read(fields, "restoreKind"),
                    Read(fields, "caseId"), Read(fields, "runId"), Read(fields, "buildId"),
                    Read(fields, "sourceVmUuid"), Read(fields, "targetFingerprint"), createdAt);
            }
            catch (ArgumentException)
            {
                return false;
            }

            // One trailing Environment.NewLine, the separator Append adds, is removed. Example:
            // "notes", a newline, then a valid block gives "notes".
            userAnnotation = annotation.Substring(0, start);
            if (userAnnotation.EndsWith(Environment.NewLine, StringComparison.Ordinal))
                userAnnotation = userAnnotation.Substring(0, userAnnotation.Length - Environment.NewLine.Length);
            return true;
        }

        private static bool TryReadFields(string content, out Dictionary<string, string> fields)
        {
            fields = new Dictionary<string, string>(StringComparer.Ordinal);
            // Splitting on both CRLF and LF lets a block written with either line ending parse.
            string[] lines = content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            foreach (string line in lines)
            {
                int separator = line.IndexOf('=');
                // A line with no '=' or with an empty key fails. The key ends at the first '=', so
                // a value may itself contain '='.
                if (separator <= 0) return false;
                string key = line.Substring(0, separator);
                string value = line.Substring(separator + 1);
                if (fields.ContainsKey(key)) return false;
                fields.Add(key, value);
            }
            string[] required = { "schema", "provider", "restoreKind",
                "caseId", "runId", "buildId", "sourceVmUuid", "targetFingerprint", "createdAtUtc" };
            // Checking the count and then each name rejects both extra keys and missing keys.
            if (fields.Count != required.Length) return false;
            foreach (string name in required)
            {
                if (!fields.ContainsKey(name)) return false;
            }
            return true;
        }

        private static bool TryReadSchema(IDictionary<string, string> fields, out int schema)
        {
            // NumberStyles.None rejects signs and spaces such as "+1" or " 1". Only schema 1 is
            // accepted.
            return int.TryParse(Read(fields, "schema"), NumberStyles.None, CultureInfo.InvariantCulture, out schema) && schema == 1;
        }

        private static string Read(IDictionary<string, string> fields, string key)
        {
            string value;
            // A missing key reads as empty. After TryReadFields succeeds, every required key is
            // present.
            return fields.TryGetValue(key, out value) ? value : string.Empty;
        }
    }
}
