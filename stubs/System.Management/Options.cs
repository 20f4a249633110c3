// Stand-in for WMI's scope, path, query and option types (System.Management), as the code builds them.
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum AuthenticationLevel { Default = 0, None = 1, Connect = 2, Call = 3, Packet = 4, PacketIntegrity = 5, PacketPrivacy = 6, Unchanged = -1 }

    public enum ImpersonationLevel { Default = 0, Anonymous = 1, Identify = 2, Impersonate = 3, Delegate = 4 }

    public enum ManagementStatus
    {
        NoError = 0,
        Failed = unchecked((int)0x80041001),
        NotFound = unchecked((int)0x80041002),
        InvalidParameter = unchecked((int)0x80041008),
        InvalidClass = unchecked((int)0x80041010),
        InvalidQuery = unchecked((int)0x80041017),
        InvalidMethod = unchecked((int)0x8004102E)
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : this(ManagementStatus.Failed, message) { }

        internal ManagementException(ManagementStatus errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ManagementStatus ErrorCode { get; private set; }
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Authority { get; set; }
        public AuthenticationLevel Authentication { get; set; } = AuthenticationLevel.Unchanged;
        public ImpersonationLevel Impersonation { get; set; } = ImpersonationLevel.Impersonate;
        public bool EnablePrivileges { get; set; }
        public TimeSpan Timeout { get; set; } = TimeSpan.MaxValue;
    }

    public class ObjectGetOptions
    {
        public ObjectGetOptions() : this(null, TimeSpan.MaxValue, false) { }

        /// <summary>
        /// The context argument is dropped, unlike WMI, which keeps it as the Context property.
        /// </summary>
        public ObjectGetOptions(object context, TimeSpan timeout, bool useAmendedQualifiers)
        {
            Timeout = timeout;
            UseAmendedQualifiers = useAmendedQualifiers;
        }

        public TimeSpan Timeout { get; set; }
        public bool UseAmendedQualifiers { get; set; }
    }

    public class InvokeMethodOptions
    {
        public TimeSpan Timeout { get; set; } = TimeSpan.MaxValue;
    }

    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; } = TimeSpan.MaxValue;
    }

    /// <summary>A WMI object path: [\\server\]namespace[:Class[.Key=value,...]] or a bare Class[.Key=value].</summary>
    public class ManagementPath
    {
        private static readonly Regex Shape = new Regex(@"^(?:\\\\(?<server>[^\\]+)\\?)?(?<rest>.*)$", RegexOptions.Singleline);

        public ManagementPath() : this(null) { }

        public ManagementPath(string path)
        {
            Path = path ?? string.Empty;
        }

        public string Path
        {
            get
            {
                string p = NamespacePath;
                if (!string.IsNullOrEmpty(RelativePath)) p = string.IsNullOrEmpty(p) ? RelativePath : p + ":" + RelativePath;
                return string.IsNullOrEmpty(Server) ? p : @"\\" + Server + @"\" + p;
            }
            set
            {
                // No path is rejected here, because any text matches the pattern, unlike WMI,
                // whose ManagementPath throws ArgumentException for a malformed path.
                Match m = Shape.Match(value ?? string.Empty);
                Server = m.Groups["server"].Success ? m.Groups["server"].Value : string.Empty;
                string rest = m.Groups["rest"].Value;
                // The namespace ends at the first colon ahead of the class's key part (key values may hold colons).
                int colon = rest.IndexOf(':');
                if (colon >= 0 && rest.IndexOfAny(new[] { '.', '=', '"', '\'' }) is int key && (key < 0 || colon < key))
                {
                    NamespacePath = rest.Substring(0, colon);
                    RelativePath = rest.Substring(colon + 1);
                }
                else if (Server.Length > 0 || rest.Contains(@"\"))
                {
                    NamespacePath = rest;
                    RelativePath = string.Empty;
                }
                else
                {
                    NamespacePath = string.Empty;
                    RelativePath = rest;
                }
            }
        }

        public string Server { get; set; }
        public string NamespacePath { get; set; }
        public string RelativePath { get; set; }

        public string ClassName
        {
            get
            {
                int end = RelativePath.IndexOfAny(new[] { '.', '=' });
                return end < 0 ? RelativePath : RelativePath.Substring(0, end);
            }
        }

        public bool IsClass { get { return RelativePath.Length > 0 && RelativePath == ClassName; } }
        public bool IsInstance { get { return RelativePath.Length > 0 && RelativePath != ClassName; } }

        public override string ToString() { return Path; }
    }

    public class ManagementScope
    {
        public ManagementScope() : this(new ManagementPath(@"root\cimv2"), null) { }
        public ManagementScope(string path) : this(new ManagementPath(path), null) { }
        public ManagementScope(string path, ConnectionOptions options) : this(new ManagementPath(path), options) { }
        public ManagementScope(ManagementPath path) : this(path, null) { }

        public ManagementScope(ManagementPath path, ConnectionOptions options)
        {
            Path = path;
            Options = options ?? new ConnectionOptions();
        }

        public ManagementPath Path { get; set; }
        public ConnectionOptions Options { get; set; }
        public bool IsConnected { get; private set; }

        /// <summary>The namespace queries go to (root\cimv2 when the path names none).</summary>
        internal string Namespace
        {
            get { return string.IsNullOrEmpty(Path.NamespacePath) ? @"root\cimv2" : Path.NamespacePath; }
        }

        public void Connect()
        {
            // Only the flag is set: no connection is made and the options are not checked, unlike
            // WMI, where Connect contacts the namespace and throws when it fails.
            IsConnected = true;
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery() : this(null) { }
        public ObjectQuery(string query) { QueryString = query; }
        public virtual string QueryString { get; set; }
        public virtual string QueryLanguage { get { return "WQL"; } }
    }

    public class WqlObjectQuery : ObjectQuery
    {
        public WqlObjectQuery() { }
        public WqlObjectQuery(string query) : base(query) { }
    }

    public class RelatedObjectQuery : WqlObjectQuery
    {
        public RelatedObjectQuery() { }
        /// <summary>
        /// The string is always stored as query text, unlike WMI, which treats a string that is not
        /// an ASSOCIATORS OF query as a source object path and builds the query from it.
        /// </summary>
        public RelatedObjectQuery(string queryOrSourceObject) : base(queryOrSourceObject) { }
    }
}
