/*
 * Builds validated, single-line V3 log entries keyed by execution step and renders them as text.
 * The Backup and Restore factories, and CompletedKnownStep, all go through the same path. The step
 * and optional stage are checked against the V3LogSteps/V3LogStages catalogs, and the operation
 * must name a concrete API. Extension fields must be non-null and unique, and the message is
 * redacted, escaped and capped before the immutable V3StructuredLogEntry is created. ToString then
 * emits "[step]" followed by comma-separated key=value pairs in a fixed order, with identity
 * fields before duration and other fields after it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace VMHelper.Logging
{
    /// <summary>A typed stable V3 log entry.</summary>
    public sealed class V3StructuredLogEntry
    {
        internal V3StructuredLogEntry(string step, string stage, string operation,
            string state, string result, int code, long? durationMs,
            IEnumerable<V3LogField> extensionFields, string message)
        {
            Step = step;
            Stage = stage;
            Operation = operation;
            State = state;
            Result = result;
            Code = code;
            DurationMs = durationMs;
            // Null fields become an empty read-only list. The factories pass an already checked
            // list, whereas FromLegacy passes the legacy entry's list unchecked.
            ExtensionFields = (extensionFields ?? Enumerable.Empty<V3LogField>()).ToList().AsReadOnly();
            Message = message;
        }

        public string Step { get; private set; }
        public string Stage { get; private set; }
        public string Operation { get; private set; }
        public string State { get; private set; }
        public string Result { get; private set; }
        public int Code { get; private set; }
        public long? DurationMs { get; private set; }
        public IList<V3LogField> ExtensionFields { get; private set; }
        public string Message { get; private set; }

        /// <summary>
        /// Started entries carry state "started" and no result, so they print no code. Completed
        /// entries have a null state and print result plus hex code. For example: "[vm-start]
        /// stage=vm-execution, result=success, code=0x00000000".
        /// </summary>
        public override string ToString()
        {
            List<string> fields = new List<string>();
            if (Stage != null) fields.Add("stage=" + Stage);
            if (Operation != null) fields.Add("operation=" + Operation);
            if (State != null) fields.Add("state=" + State);
            if (Result != null) { fields.Add("result=" + Result); fields.Add("code=0x" + ((uint)Code).ToString("X8", CultureInfo.InvariantCulture)); }
            AddIdentityFields(fields);
            if (DurationMs.HasValue) fields.Add("durationMs=" + DurationMs.Value.ToString(CultureInfo.InvariantCulture));
            AddBusinessFields(fields);
            // The message is always quoted. Escaping in EscapeMessage stops an embedded quote or
            // newline from ending the value or the line early.
            if (Message != null) fields.Add("message=\"" + Message + "\"");
            return "[" + Step + "] " + string.Join(", ", fields);
        }

        private void AddIdentityFields(ICollection<string> fields)
        {
            foreach (string name in V3StructuredLog.IdentityFieldOrder)
                foreach (V3LogField field in ExtensionFields)
                    if (string.Equals(field.Name, name, StringComparison.Ordinal))
                        fields.Add(field.Name + "=" + field.ValueText);
        }

        private void AddBusinessFields(ICollection<string> fields)
        {
            foreach (V3LogField field in ExtensionFields)
                if (!V3StructuredLog.IdentityFieldOrder.Contains(field.Name, StringComparer.Ordinal))
                    fields.Add(field.Name + "=" + field.ValueText);
        }
    }

    /// <summary>Formatter for V3 stable step entries.</summary>
    public static class V3StructuredLog
    {
        private const int MaximumMessageLength = 1024;
        /// <summary>
        /// Fields with these names print between code and durationMs, in this order. Any other
        /// extension field prints after durationMs in insertion order.
        /// </summary>
        internal static readonly string[] IdentityFieldOrder = { "schemaVersion", "runId", "vmUuid", "sourceVmUuid", "caseId", "buildId", "componentSetId", "sourceFingerprint", "environmentFingerprint", "planFingerprint", "failureSignature" };
        /// <summary>
        /// Case-insensitive, so V3LogField.Value refuses any spelling of these keys and no
        /// extension field can shadow a built-in key.
        /// </summary>
        private static readonly HashSet<string> StructuralFields = new HashSet<string>(new[] { "step", "stage", "operation", "state", "result", "code", "durationMs", "message" }, StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Results = new HashSet<string>(new[] { "success", "failed", "skipped", "warning", "cancelled", "interrupted" }, StringComparer.Ordinal);
        /// <summary>
        /// Generic operation names that are refused. Only the "operation."-prefixed forms match
        /// OperationPattern; this set is what rejects them, case-insensitively.
        /// </summary>
        private static readonly HashSet<string> OperationAliases = new HashSet<string>(new[] { "execute", "start-transfer", "backup virtual disk", "operation.execute", "operation.start-transfer", "operation.backup virtual disk" }, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Requires two or more identifiers joined by "." or "::", e.g. "Snapshot.Create" or
        /// "Vix::Open". A single word like "execute" fails.
        /// </summary>
        private static readonly Regex OperationPattern = new Regex("^[A-Za-z_][A-Za-z0-9_]*(?:(?:\\.|::)[A-Za-z_][A-Za-z0-9_]*)+$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Key words are matched anywhere, including inside longer words. The value is the run of
        /// characters up to whitespace, comma or semicolon: "authtoken: abc; x" becomes "authtoken:
        /// *; x".
        /// </summary>
        private static readonly Regex SensitiveValuePattern = new Regex("(?<key>password|passwd|pwd|token|thumbprint|command)(?<separator>\\s*[:=]\\s*)[^\\s,;]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Typed backup-domain V3 step factories.
        /// </summary>
        public static class Backup
        {
            public static V3StructuredLogEntry Started(string step, string stage = null, string operation = null, IEnumerable<V3LogField> fields = null, string message = null)
            {
                // Passes the backup step and stage predicates, so a restore-only step such as
                // "route-select" throws ArgumentException here.
                return CreateStarted(step, stage, operation, fields, message, V3LogSteps.IsBackup, V3LogStages.IsBackup);
            }

            public static V3StructuredLogEntry Completed(string step, string result, int code, string stage = null,
                string operation = null, long? durationMs = null, IEnumerable<V3LogField> fields = null, string message = null)
            {
                return CreateCompleted(step, result, code, stage, operation, durationMs, fields, message, V3LogSteps.IsBackup, V3LogStages.IsBackup);
            }
        }

        /// <summary>
        /// Typed restore-domain V3 step factories.
        /// </summary>
        public static class Restore
        {
            public static V3StructuredLogEntry Started(string step, string stage = null, string operation = null, IEnumerable<V3LogField> fields = null, string message = null)
            {
                return CreateStarted(step, stage, operation, fields, message, V3LogSteps.IsRestore, V3LogStages.IsRestore);
            }

            public static V3StructuredLogEntry Completed(string step, string result, int code, string stage = null,
                string operation = null, long? durationMs = null, IEnumerable<V3LogField> fields = null, string message = null)
            {
                return CreateCompleted(step, result, code, stage, operation, durationMs, fields, message, V3LogSteps.IsRestore, V3LogStages.IsRestore);
            }
        }

        /// <summary>
        /// Creates a typed known-step terminal entry.
        /// </summary>
        public static V3StructuredLogEntry CompletedKnownStep(string step, string result, int code,
            string operation = null, long? durationMs = null, IEnumerable<V3LogField> fields = null, string message = null)
        {
            // The stage is fixed to null, so the always-false stage predicate is never called. The
            // step only needs to be in either catalog.
            return CreateCompleted(step, result, code, null, operation, durationMs, fields, message, V3LogSteps.IsKnown, ignored => false);
        }

        [Obsolete("Use Backup.Completed or Restore.Completed.")]
        public static V3StructuredLogEntry FromLegacy(V3StageLogEntry legacyEntry)
        {
            if (legacyEntry == null)
                throw new ArgumentNullException("legacyEntry");
            // When the legacy entry has no step, its stage stands in as the step. Nothing is
            // checked against the catalogs, and the message is copied without redaction or
            // escaping.
            return new V3StructuredLogEntry(legacyEntry.Step ?? legacyEntry.Stage, legacyEntry.Stage,
                legacyEntry.Operation, legacyEntry.State, legacyEntry.Result, legacyEntry.Code, legacyEntry.DurationMs,
                legacyEntry.ExtensionFields, legacyEntry.Message);
        }

        internal static bool IsStructuralField(string name)
        {
            return StructuralFields.Contains(name);
        }

        /// <summary>
        /// Booleans become lowercase "true"/"false" instead of "True"/"False". IFormattable values
        /// use invariant culture, so 1.5 renders as "1.5" in every locale. Null becomes an empty
        /// value after "=".
        /// </summary>
        internal static string FormatValue(object value)
        {
            if (value == null)
                return string.Empty;
            if (value is bool)
                return (bool)value ? "true" : "false";
            IFormattable formattable = value as IFormattable;
            if (formattable != null)
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static V3StructuredLogEntry CreateStarted(string step, string stage, string operation,
            IEnumerable<V3LogField> fields, string message, Func<string, bool> acceptsStep,
            Func<string, bool> acceptsStage)
        {
            // Catalog, operation, field and message checks all run before construction, so an
            // invalid call throws and creates no entry.
            ValidateCatalog(step, stage, acceptsStep, acceptsStage);
            ValidateOperation(operation);
            return new V3StructuredLogEntry(step, stage, operation, "started", null, 0, null,
                ValidateFields(fields), EscapeMessage(message));
        }

        private static V3StructuredLogEntry CreateCompleted(string step, string result, int code,
            string stage, string operation, long? durationMs, IEnumerable<V3LogField> fields,
            string message, Func<string, bool> acceptsStep, Func<string, bool> acceptsStage)
        {
            ValidateCatalog(step, stage, acceptsStep, acceptsStage);
            ValidateOperation(operation);
            // A null result also fails this lookup and throws ArgumentException. The match is
            // case-sensitive, so "Success" is rejected.
            if (!Results.Contains(result))
                throw new ArgumentException("Unknown V3 log result.", "result");
            // Zero is allowed; only negative durations throw.
            if (durationMs.HasValue && durationMs.Value < 0)
                throw new ArgumentOutOfRangeException("durationMs");
            return new V3StructuredLogEntry(step, stage, operation, null, result, code, durationMs,
                ValidateFields(fields), EscapeMessage(message));
        }

        private static void ValidateCatalog(string step, string stage,
            Func<string, bool> acceptsStep, Func<string, bool> acceptsStage)
        {
            if (!acceptsStep(step))
                throw new ArgumentException("Unknown V3 log step.", "step");
            // A null stage skips the check entirely and the entry prints no stage key.
            if (stage != null && !acceptsStage(stage))
                throw new ArgumentException("Unknown V3 log stage.", "stage");
        }

        private static void ValidateOperation(string operation)
        {
            if (operation != null && (!OperationPattern.IsMatch(operation) || OperationAliases.Contains(operation)))
                throw new ArgumentException("V3 log operation must name a concrete API.", "operation");
        }

        private static IList<V3LogField> ValidateFields(IEnumerable<V3LogField> fields)
        {
            List<V3LogField> values = (fields ?? Enumerable.Empty<V3LogField>()).ToList();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (V3LogField field in values)
            {
                if (field == null)
                    throw new ArgumentException("V3 log field cannot be null.", "fields");
                // Names are compared ordinally, so "runId" twice throws. "runId" and "RunID" are
                // both accepted.
                if (!seen.Add(field.Name))
                    throw new ArgumentException("Duplicate V3 log field: " + field.Name, "fields");
            }
            // Copies the input into a list before checking, so a lazily evaluated sequence is
            // enumerated only once.
            return values.AsReadOnly();
        }

        private static string EscapeMessage(string message)
        {
            if (message == null)
                return null;
            // Redaction runs before escaping and before the length cap, so a secret is masked even
            // if it sits beyond the cut-off point.
            string redacted = SensitiveValuePattern.Replace(message, match =>
                match.Groups["key"].Value + match.Groups["separator"].Value + "*");
            StringBuilder escaped = new StringBuilder(Math.Min(redacted.Length, MaximumMessageLength));
            foreach (char value in redacted)
            {
                // The cap counts escaped output characters, not input characters. It is checked
                // before each append, so a two-character escape written at length 1023 can leave
                // the result at 1025.
                if (escaped.Length >= MaximumMessageLength)
                    break;
                switch (value)
                {
                    case '\\': escaped.Append("\\\\"); break;
                    case '"': escaped.Append("\\\""); break;
                    case '\r': escaped.Append("\\r"); break;
                    case '\n': escaped.Append("\\n"); break;
                    case '\t': escaped.Append("\\t"); break;
                    // Any other control character becomes a space, so the rendered entry stays on
                    // one line.
                    default: escaped.Append(char.IsControl(value) ? ' ' : value); break;
                }
            }
            return escaped.ToString();
        }
    }
}
