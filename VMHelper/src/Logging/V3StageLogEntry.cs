/*
 * Represents an older-style V3 log entry whose text line begins with the bracketed stage. All
 * values are set once by the internal constructor and rendered by ToString in a fixed key order.
 * Extension fields are printed in two passes: first the names listed in
 * V3StageLog.IdentityFieldOrder, in that list's order, then every other field in insertion order.
 * The constructor does no validation; V3StructuredLog.FromLegacy can turn an entry into the
 * structured form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VMHelper.Logging
{
    /// <summary>
    /// A legacy stage-keyed V3 log entry.
    /// </summary>
    public sealed class V3StageLogEntry
    {
        internal V3StageLogEntry(string stage, string state, string result, int code,
            string step, string operation, long? durationMs, IEnumerable<V3LogField> extensionFields,
            string message, bool quoteMessage)
        {
            Stage = stage;
            Step = step;
            Operation = operation;
            State = state;
            Result = result;
            Code = code;
            DurationMs = durationMs;
            // A null sequence becomes an empty list, and the copy is read-only so callers cannot
            // change the fields after construction.
            ExtensionFields = (extensionFields ?? Enumerable.Empty<V3LogField>()).ToList().AsReadOnly();
            Message = message;
            QuoteMessage = quoteMessage;
        }

        public string Stage { get; private set; }
        public string Step { get; private set; }
        public string Operation { get; private set; }
        public string State { get; private set; }
        public string Result { get; private set; }
        public int Code { get; private set; }
        public long? DurationMs { get; private set; }
        public IList<V3LogField> ExtensionFields { get; private set; }
        public string Message { get; private set; }
        private bool QuoteMessage { get; set; }

        public override string ToString()
        {
            List<string> fields = new List<string>();
            if (Step != null) fields.Add("step=" + Step);
            if (Operation != null) fields.Add("operation=" + Operation);
            if (State != null) fields.Add("state=" + State);
            // Code only appears alongside a result and is shown as unsigned 8-digit hex: 5 becomes
            // "0x00000005" and -1 becomes "0xFFFFFFFF".
            if (Result != null) { fields.Add("result=" + Result); fields.Add("code=0x" + ((uint)Code).ToString("X8", CultureInfo.InvariantCulture)); }
            AddExtensionFields(fields);
            if (DurationMs.HasValue) fields.Add("durationMs=" + DurationMs.Value.ToString(CultureInfo.InvariantCulture));
            AddBusinessFields(fields);
            // The message is neither escaped nor redacted here. QuoteMessage only decides whether
            // it is wrapped in double quotes.
            if (Message != null) fields.Add("message=" + (QuoteMessage ? "\"" + Message + "\"" : Message));
            return "[" + Stage + "] " + string.Join(", ", fields);
        }

        private void AddExtensionFields(ICollection<string> fields)
        {
            // The outer loop sets the order by identity name rather than by insertion. A name
            // present twice in ExtensionFields would be printed twice, because nothing here
            // removes duplicates.
            foreach (string name in V3StageLog.IdentityFieldOrder)
                foreach (V3LogField field in ExtensionFields)
                    if (string.Equals(field.Name, name, StringComparison.Ordinal))
                        fields.Add(field.Name + "=" + field.ValueText);
        }

        private void AddBusinessFields(ICollection<string> fields)
        {
            foreach (V3LogField field in ExtensionFields)
                if (!V3StageLog.IdentityFieldOrder.Contains(field.Name, StringComparer.Ordinal))
                    fields.Add(field.Name + "=" + field.ValueText);
        }
    }
}
