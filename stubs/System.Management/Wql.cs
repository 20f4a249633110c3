// Stand-in for the WMI query engine (System.Management): parses the WQL the code writes,
// SELECT <props|*> FROM <class> [WHERE ...] and ASSOCIATORS OF {path} [WHERE ResultClass=... AssocClass=...],
// gets the instances from the Hyper-V stand-in module and applies WHERE and projection here.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal static class Wql
    {
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<cls>\w+)\s*(?:WHERE\s+(?<where>.*?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Associators = new Regex(@"^\s*ASSOCIATORS\s+OF\s+\{(?<path>.*?)\}\s*(?:WHERE\s+(?<where>.*?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Token = new Regex(@"\s*(?:(?<s>'(?:[^'\\]|\\.)*'|""(?:[^""\\]|\\.)*"")|(?<n>-?\d+(?:\.\d+)?)|(?<op><>|!=|<=|>=|=|<|>|\(|\))|(?<id>[\w.]+))", RegexOptions.Singleline);

        internal static IEnumerable<ManagementBaseObject> Run(ManagementScope scope, string query)
        {
            Match m = Select.Match(query ?? string.Empty);
            if (m.Success)
            {
                List<string> tokens = Tokenize(m.Groups["where"].Value);
                var parser = new Condition(tokens);
                Func<ManagementBaseObject, bool> where = tokens.Count == 0 ? (o => true) : parser.Parse();
                string[] props = m.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToArray();
                return WmiHost.GetInstances(scope, scope.Namespace, m.Groups["cls"].Value).Where(where).Select(o => Project(o, props)).ToList();
            }
            m = Associators.Match(query ?? string.Empty);
            if (m.Success)
            {
                string resultClass = null, assocClass = null;
                List<string> tokens = Tokenize(m.Groups["where"].Value);
                for (int i = 0; i < tokens.Count; i++)
                {
                    string keyword = tokens[i];
                    // ClassDefsOnly and SchemaOnly are skipped here, so instances come back as
                    // usual; WMI instead answers ClassDefsOnly with the class definitions of the
                    // associated instances.
                    if (keyword.Equals("ClassDefsOnly", StringComparison.OrdinalIgnoreCase) || keyword.Equals("SchemaOnly", StringComparison.OrdinalIgnoreCase)) continue;
                    if (i + 2 >= tokens.Count || tokens[i + 1] != "=") throw Invalid(query);
                    string value = tokens[i + 2];
                    i += 2;
                    if (keyword.Equals("ResultClass", StringComparison.OrdinalIgnoreCase)) resultClass = value;
                    else if (keyword.Equals("AssocClass", StringComparison.OrdinalIgnoreCase)) assocClass = value;
                    else if (!Regex.IsMatch(keyword, "^(ResultRole|Role|RequiredQualifier|RequiredAssocQualifier)$", RegexOptions.IgnoreCase)) throw Invalid(query);
                }
                ManagementObject source = WmiHost.GetInstance(scope.Namespace, m.Groups["path"].Value.Trim());
                return WmiHost.GetRelated(scope, scope.Namespace, source.HostPath, resultClass, assocClass).ToList();
            }
            // REFERENCES OF and any other query form get InvalidQuery from this stub, while WMI
            // also answers REFERENCES OF queries.
            throw Invalid(query);
        }

        private static ManagementException Invalid(string query)
        {
            return new ManagementException(ManagementStatus.InvalidQuery, "Invalid query");
        }

        private static List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            int at = 0;
            while (at < text.Length)
            {
                Match t = Token.Match(text, at);
                if (!t.Success || t.Index != at)
                {
                    if (text.Substring(at).Trim().Length == 0) break;
                    throw Invalid(text);
                }
                tokens.Add(t.Value.Trim());
                at += t.Length;
            }
            return tokens;
        }

        private static ManagementBaseObject Project(ManagementBaseObject o, string[] props)
        {
            if (props.Length == 1 && props[0] == "*") return o;
            var projected = new ManagementObject(((ManagementObject)o).Scope,
                o.values.Where(kv => kv.Key.StartsWith("__", StringComparison.Ordinal) || props.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
                    .ToDictionary(kv => kv.Key, kv => kv.Value));
            return projected;
        }

        /// <summary>WHERE: comparisons (= <> != < > <= >= LIKE, IS [NOT] NULL) joined by AND, OR, NOT and parentheses.</summary>
        private sealed class Condition
        {
            private readonly List<string> tokens;
            private int at;

            internal Condition(List<string> tokens) { this.tokens = tokens; }

            private string Peek { get { return at < tokens.Count ? tokens[at] : null; } }
            private bool Is(string word) { return Peek != null && Peek.Equals(word, StringComparison.OrdinalIgnoreCase); }
            private string Next() { if (Peek == null) throw Invalid(""); return tokens[at++]; }

            internal Func<ManagementBaseObject, bool> Parse()
            {
                var f = Or();
                if (Peek != null) throw Invalid("");
                return f;
            }

            private Func<ManagementBaseObject, bool> Or()
            {
                var left = And();
                while (Is("OR")) { at++; var l = left; var r = And(); left = o => l(o) || r(o); }
                return left;
            }

            private Func<ManagementBaseObject, bool> And()
            {
                var left = Not();
                while (Is("AND")) { at++; var l = left; var r = Not(); left = o => l(o) && r(o); }
                return left;
            }

            private Func<ManagementBaseObject, bool> Not()
            {
                if (Is("NOT")) { at++; var inner = Not(); return o => !inner(o); }
                if (Is("("))
                {
                    at++;
                    var inner = Or();
                    if (Next() != ")") throw Invalid("");
                    return inner;
                }
                Func<ManagementBaseObject, object> left = Operand();
                string op = Next().ToUpperInvariant();
                if (op == "IS")
                {
                    bool negate = Is("NOT");
                    if (negate) at++;
                    if (!Next().Equals("NULL", StringComparison.OrdinalIgnoreCase)) throw Invalid("");
                    return o => (left(o) == null) != negate;
                }
                bool not = false;
                if (op == "NOT") { not = true; op = Next().ToUpperInvariant(); }
                Func<ManagementBaseObject, object> right = Operand();
                if (op == "LIKE")
                {
                    return o =>
                    {
                        object v = left(o), p = right(o);
                        if (v == null || p == null) return false;
                        string pattern = "^" + Regex.Replace(p.ToString(), @"%|_|\[[^\]]*\]|[^%_\[]+", t => t.Value == "%" ? ".*" : t.Value == "_" ? "." : t.Value[0] == '[' ? t.Value : Regex.Escape(t.Value)) + "$";
                        return Regex.IsMatch(v.ToString(), pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline) != not;
                    };
                }
                return o =>
                {
                    int? c = Compare(left(o), right(o));
                    switch (op)
                    {
                        case "=": return c == 0;
                        case "<>": case "!=": return c != null && c != 0;
                        case "<": return c < 0;
                        case ">": return c > 0;
                        case "<=": return c <= 0;
                        case ">=": return c >= 0;
                        default: throw Invalid("");
                    }
                };
            }

            private Func<ManagementBaseObject, object> Operand()
            {
                string t = Next();
                if (t[0] == '\'' || t[0] == '"')
                {
                    string s = Regex.Replace(t.Substring(1, t.Length - 2), @"\\(.)", "$1");
                    return o => s;
                }
                if (char.IsDigit(t[0]) || t[0] == '-')
                {
                    decimal d = decimal.Parse(t, CultureInfo.InvariantCulture);
                    return o => d;
                }
                if (t.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return o => true;
                if (t.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return o => false;
                if (t.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return o => null;
                return o => o.values.TryGetValue(t, out object v) ? v : null;
            }

            private static int? Compare(object a, object b)
            {
                if (a == null || b == null) return null;
                if (a is bool || b is bool)
                    return Convert.ToBoolean(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToBoolean(b, CultureInfo.InvariantCulture));
                if (IsNumber(a) && IsNumber(b) || IsNumber(a) && b is string || a is string && IsNumber(b))
                {
                    if (decimal.TryParse(Convert.ToString(a, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal x) &&
                        decimal.TryParse(Convert.ToString(b, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal y))
                        return x.CompareTo(y);
                }
                return string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            }

            private static bool IsNumber(object v)
            {
                return v is sbyte || v is byte || v is short || v is ushort || v is int || v is uint || v is long || v is ulong || v is float || v is double || v is decimal;
            }
        }
    }
}
