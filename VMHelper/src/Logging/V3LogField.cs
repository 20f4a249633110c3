/*
 * Defines a single named extension field for V3 log entries. The value is turned into invariant
 * text once, when the field is built, so entries only ever carry the rendered string. Value is the
 * sole way to build one: it rejects malformed names and names that collide with the fixed
 * structural keys.
 */
using System;
using System.Text.RegularExpressions;

namespace VMHelper.Logging
{
    /// <summary>
    /// One non-structural field in a V3 stage log entry.
    /// </summary>
    public sealed class V3LogField
    {
        /// <summary>
        /// Matches a leading ASCII letter followed by ASCII letters or digits only, so "runId" and
        /// "RunId" pass while "run_id", "run-id" or "1run" fail.
        /// </summary>
        private static readonly Regex NamePattern = new Regex("^[A-Za-z][A-Za-z0-9]*$", RegexOptions.CultureInvariant);
        private V3LogField(string name, string value)
        {
            Name = name;
            ValueText = value;
        }

        public string Name { get; private set; }
        internal string ValueText { get; private set; }

        public static V3LogField Value(string name, object value)
        {
            // The null/whitespace test comes first so a null name throws ArgumentException here
            // rather than reaching IsMatch.
            if (string.IsNullOrWhiteSpace(name) || !NamePattern.IsMatch(name))
                throw new ArgumentException("V3 log field name must be camel-case alphanumeric text.", "name");
            // The structural check ignores case, so "Message" or "STEP" is refused as well as
            // "message".
            if (V3StructuredLog.IsStructuralField(name))
                throw new ArgumentException("V3 log structural field cannot be extended: " + name, "name");
            return new V3LogField(name, V3StructuredLog.FormatValue(value));
        }
    }
}
