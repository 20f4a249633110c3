/*
 * Parses one restore log line into a structured record and accepts two layouts. The step-first
 * layout puts a recognised restore step in brackets followed by key=value fields and is checked as
 * schema 2. The legacy layout places a bracketed area from a fixed list directly before "step="
 * and is checked as schema 1. Parse detects the layout and strips a trailing source-location
 * suffix, then ParseFields tokenizes and validates the fields and builds the record. Lines
 * matching neither layout return NotRestoreRecord, not an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace VMHelper.Logging
{
    public sealed class RestoreLogRecord
    {
        /// <summary>
        /// Taken from a leading bracketed UTC timestamp; null when the line does not start with
        /// one.
        /// </summary>
        public DateTimeOffset? Timestamp { get; internal set; }
        public string Stage { get; internal set; }
        /// <summary>
        /// Reads and writes through Area reach the same value as Stage.
        /// </summary>
        [Obsolete("Use Stage.")]
        public string Area { get { return Stage; } internal set { Stage = value; } }
        public string Step { get; internal set; }
        public string Operation { get; internal set; }
        public string State { get; internal set; }
        public string Result { get; internal set; }
        public int? Code { get; internal set; }
        /// <summary>
        /// Holds all parsed fields, keyed case-sensitively, including step, stage and message. It
        /// is null on the bare records returned with non-Parsed statuses.
        /// </summary>
        public IDictionary<string, string> Fields { get; internal set; }
        public string Message { get; internal set; }
        public string FilePath { get; internal set; }
        public int LineNumber { get; internal set; }
        public string RawLine { get; internal set; }
    }

    public sealed class RestoreLogParseResult
    {
        internal RestoreLogParseResult(
            RestoreLogParseStatus status,
            RestoreLogRecord record,
            string error)
        {
            Status = status;
            Record = record;
            // Error is never null; it is empty for Parsed and NotRestoreRecord results.
            Error = error ?? string.Empty;
        }

        public RestoreLogParseStatus Status { get; private set; }
        public RestoreLogRecord Record { get; private set; }
        public string Error { get; private set; }
    }

    public static class RestoreLogParser
    {
        /// <summary>
        /// Matches a trailing bracket of the form name:number preceded by whitespace, e.g. "
        /// [Restore.cs:42]", which is removed before the fields are parsed.
        /// </summary>
        private static readonly Regex SourceSuffix =
            new Regex(@"\s+\[[^\]]+:\d+\]\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matched exactly and case-sensitively against the legacy bracketed area.
        /// </summary>
        private static readonly HashSet<string> LegacyRestoreAreas =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "restore-execution", "restore-point-mount", "restore-config", "original-restore",
                "vm-provision", "disk-binding", "disk-restore", "device-reconcile",
                "resource-cleanup", "validation", "worker-wait"
            };

        public static RestoreLogParseResult Parse(string line, string filePath, int lineNumber)
        {
            string raw = line ?? string.Empty;
            // This bare record, carrying only location and raw text, is what every non-Parsed
            // result returns.
            RestoreLogRecord diagnostic = new RestoreLogRecord
            {
                FilePath = filePath ?? string.Empty,
                LineNumber = lineNumber,
                RawLine = raw
            };

            string stepFirstStep;
            int stepFirstClosingBracket;
            // The step-first layout is tried first, so a line with a bracketed known step is
            // schema 2 even if it also contains "] step=".
            if (TryFindStepFirst(raw, out stepFirstStep, out stepFirstClosingBracket))
            {
                string stepFirstPayload = GetStepFirstPayload(raw, stepFirstClosingBracket);
                return ParseFields(raw, filePath, lineNumber, diagnostic, stepFirstStep, stepFirstPayload, true, null);
            }

            // Example: "[disk-restore] step=attach, result=ok [Disk.cs:12]" gives area
            // disk-restore and payload "step=attach, result=ok"; the area is the text between the
            // last '[' before the marker and the marker.
            int messageMarker = raw.IndexOf("] step=", StringComparison.Ordinal);
            if (messageMarker < 0)
            {
                return Result(RestoreLogParseStatus.NotRestoreRecord, diagnostic, null);
            }
            int areaStart = raw.LastIndexOf('[', messageMarker);
            // Rejects an empty area such as "[] step=" and a marker with no '[' before it.
            if (areaStart < 0 || messageMarker <= areaStart + 1)
            {
                return Result(RestoreLogParseStatus.NotRestoreRecord, diagnostic, null);
            }
            string legacyArea = raw.Substring(areaStart + 1, messageMarker - areaStart - 1);
            if (!IsRestoreArea(legacyArea))
            {
                return Result(RestoreLogParseStatus.NotRestoreRecord, diagnostic, null);
            }
            string payload = SourceSuffix.Replace(raw.Substring(messageMarker + 2).Trim(), string.Empty);
            return ParseFields(raw, filePath, lineNumber, diagnostic, null, payload, false, legacyArea);
        }

        /// <summary>
        /// Checks run in this order: field syntax, schemaVersion, step, the run-created schema
        /// rule, stage, then code. The first failure decides the status and returns
        /// diagnosticRecord.
        /// </summary>
        private static RestoreLogParseResult ParseFields(
            string raw,
            string filePath,
            int lineNumber,
            RestoreLogRecord diagnosticRecord,
            string stepFirstStep,
            string payload,
            bool schema2,
            string legacyArea)
        {
            Dictionary<string, string> fields;
            string error;
            if (!TryParseFields(payload, out fields, out error))
            {
                return Result(RestoreLogParseStatus.Malformed, diagnosticRecord, error);
            }
            string schemaVersion;
            // schemaVersion may be omitted, but when present it must match the layout, so a legacy
            // line with schemaVersion=2 is UnsupportedSchema.
            if (fields.TryGetValue("schemaVersion", out schemaVersion) &&
                schemaVersion != (schema2 ? "2" : "1"))
            {
                return Result(RestoreLogParseStatus.UnsupportedSchema, diagnosticRecord, "unsupported schemaVersion=" + schemaVersion);
            }

            // In the step-first layout the bracketed step wins, and any step field stays only in
            // Fields.
            string step = schema2 ? stepFirstStep : Get(fields, "step");
            if (string.IsNullOrWhiteSpace(step))
            {
                return Result(RestoreLogParseStatus.Malformed, diagnosticRecord, "step is required");
            }
            // run-created must declare its schema even though other steps may omit it.
            if (!fields.ContainsKey("schemaVersion") && step == "run-created")
            {
                return Result(RestoreLogParseStatus.Malformed, diagnosticRecord,
                    "schemaVersion is required on run-created");
            }
            string stage = schema2 ? Get(fields, "stage") : legacyArea;
            // An absent or empty stage is allowed in schema 2; a present stage must be a restore
            // stage.
            if (schema2 && !string.IsNullOrEmpty(stage) && !V3LogStages.IsRestore(stage))
            {
                return Result(RestoreLogParseStatus.Malformed, diagnosticRecord, "unknown stage=" + stage);
            }

            int codeValue;
            int? code = null;
            string codeText;
            // code is optional, but a present value must parse as decimal or 0x-prefixed hex.
            if (fields.TryGetValue("code", out codeText))
            {
                if (!TryParseCode(codeText, out codeValue))
                {
                    return Result(RestoreLogParseStatus.Malformed, diagnosticRecord, "invalid code");
                }
                code = codeValue;
            }

            // Get turns a missing operation, state, result or message into an empty string, not
            // null.
            RestoreLogRecord record = new RestoreLogRecord
            {
                Timestamp = ParseTimestamp(raw),
                Stage = stage,
                Step = step,
                Operation = Get(fields, "operation"),
                State = Get(fields, "state"),
                Result = Get(fields, "result"),
                Code = code,
                Fields = fields,
                Message = Get(fields, "message"),
                FilePath = filePath ?? string.Empty,
                LineNumber = lineNumber,
                RawLine = raw
            };
            return Result(RestoreLogParseStatus.Parsed, record, null);
        }

        /// <summary>
        /// Returns the first bracket pair, left to right, whose trimmed content is a restore step.
        /// After a pair that does not match, the search resumes past its ']'.
        /// </summary>
        private static bool TryFindStepFirst(string raw, out string step, out int closingBracket)
        {
            int search = 0;
            while (search < raw.Length)
            {
                int open = raw.IndexOf('[', search);
                if (open < 0)
                {
                    break;
                }
                int close = raw.IndexOf(']', open + 1);
                if (close < 0)
                {
                    break;
                }
                string candidate = raw.Substring(open + 1, close - open - 1).Trim();
                if (V3LogSteps.IsRestore(candidate))
                {
                    step = candidate;
                    closingBracket = close;
                    return true;
                }
                search = close + 1;
            }
            step = null;
            closingBracket = -1;
            return false;
        }

        private static string GetStepFirstPayload(string raw, int closingBracket)
        {
            return SourceSuffix.Replace(raw.Substring(closingBracket + 1).Trim(), string.Empty);
        }

        /// <summary>
        /// Names are letters, digits, '-' or '_', followed by '='. Values are quoted, or raw text
        /// up to the next comma, trimmed. Parsing fails on a missing name or '=', a duplicate name,
        /// an unterminated quote, text after a quoted value, or any field after message.
        /// </summary>
        private static bool TryParseFields(
            string payload,
            out Dictionary<string, string> fields,
            out string error)
        {
            fields = new Dictionary<string, string>(StringComparer.Ordinal);
            error = string.Empty;
            int index = 0;
            bool messageSeen = false;
            while (index < payload.Length)
            {
                SkipSpaces(payload, ref index);
                int nameStart = index;
                while (index < payload.Length &&
                    (char.IsLetterOrDigit(payload[index]) || payload[index] == '-' || payload[index] == '_'))
                {
                    index++;
                }
                if (index == nameStart || index >= payload.Length || payload[index] != '=')
                {
                    error = "invalid field";
                    return false;
                }
                string name = payload.Substring(nameStart, index - nameStart);
                if (fields.ContainsKey(name))
                {
                    error = "duplicate field " + name;
                    return false;
                }
                if (messageSeen)
                {
                    error = "message must be the final field";
                    return false;
                }
                index++;
                string value;
                if (index < payload.Length && payload[index] == '"')
                {
                    if (!TryReadQuoted(payload, ref index, out value))
                    {
                        error = "unterminated quoted value";
                        return false;
                    }
                }
                else
                {
                    int valueStart = index;
                    while (index < payload.Length && payload[index] != ',')
                    {
                        index++;
                    }
                    // Raw values may hold spaces and '=' but not commas: "message=hello, world"
                    // stores hello and then fails because a field follows message.
                    value = payload.Substring(valueStart, index - valueStart).Trim();
                }
                fields.Add(name, value);
                messageSeen = name == "message";
                SkipSpaces(payload, ref index);
                // A comma as the very last character leaves index at the end, so "a=1," is
                // accepted; a comma followed by spaces fails as an invalid field.
                if (index == payload.Length)
                {
                    break;
                }
                // After a quoted value only spaces may come before the comma, so message="a"b
                // fails as expected field separator.
                if (payload[index] != ',')
                {
                    error = "expected field separator";
                    return false;
                }
                index++;
                if (messageSeen)
                {
                    error = "message must be the final field";
                    return false;
                }
            }
            // An empty or all-space payload adds no fields and fails with an empty error.
            return fields.Count != 0;
        }

        /// <summary>
        /// Enters with index on the opening quote and leaves it just past the closing one. \r, \n,
        /// \t, \" and \\ are decoded, and any other escaped character loses its backslash, so \q
        /// reads as q. A backslash as the last character is kept and the value counts as
        /// unterminated.
        /// </summary>
        private static bool TryReadQuoted(string text, ref int index, out string value)
        {
            StringBuilder builder = new StringBuilder();
            index++;
            while (index < text.Length)
            {
                char current = text[index++];
                if (current == '"')
                {
                    value = builder.ToString();
                    return true;
                }
                if (current == '\\' && index < text.Length)
                {
                    char escaped = text[index++];
                    switch (escaped)
                    {
                        case 'r': builder.Append('\r'); break;
                        case 'n': builder.Append('\n'); break;
                        case 't': builder.Append('\t'); break;
                        case '"': builder.Append('"'); break;
                        case '\\': builder.Append('\\'); break;
                        default: builder.Append(escaped); break;
                    }
                }
                else
                {
                    builder.Append(current);
                }
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Hex is read as unsigned 32-bit and reinterpreted bit for bit, so "0xFFFFFFFF" gives -1.
        /// Decimal uses the invariant culture and may carry a sign.
        /// </summary>
        private static bool TryParseCode(string text, out int value)
        {
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                uint unsigned;
                bool parsed = uint.TryParse(text.Substring(2), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out unsigned);
                value = unchecked((int)unsigned);
                return parsed;
            }
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Only a bracket at position 0 holding exactly yyyyMMddTHHmmssZ yields a UTC value. Any
        /// other shape gives null, as on a legacy line whose first bracket is the area.
        /// </summary>
        private static DateTimeOffset? ParseTimestamp(string line)
        {
            int start = line.IndexOf('[');
            int end = start < 0 ? -1 : line.IndexOf(']', start + 1);
            if (start != 0 || end < 0)
            {
                return null;
            }
            string value = line.Substring(1, end - 1);
            DateTimeOffset parsed;
            return DateTimeOffset.TryParseExact(value, "yyyyMMdd'T'HHmmss'Z'",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed)
                ? (DateTimeOffset?)parsed : null;
        }

        private static bool IsRestoreArea(string area)
        {
            return LegacyRestoreAreas.Contains(area);
        }

        /// <summary>
        /// Missing fields read as empty strings.
        /// </summary>
        private static string Get(IDictionary<string, string> fields, string name)
        {
            string value;
            return fields.TryGetValue(name, out value) ? value : string.Empty;
        }

        private static void SkipSpaces(string value, ref int index)
        {
            while (index < value.Length && char.IsWhiteSpace(value[index]))
            {
                index++;
            }
        }

        private static RestoreLogParseResult Result(
            RestoreLogParseStatus status, RestoreLogRecord record, string error)
        {
            return new RestoreLogParseResult(status, record, error);
        }
    }
}
