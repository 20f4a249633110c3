// Stand-in for PowerShell's records and small types (System.Management.Automation): ErrorRecord,
// ProgressRecord, RuntimeException, PSCredential, ScriptBlock, the invocation state and
// Language.CodeGeneration, as the pwsh process reports them.
using System.Security;

namespace System.Management.Automation
{
    public enum ErrorCategory
    {
        NotSpecified, OpenError, CloseError, DeviceError, DeadlockDetected, InvalidArgument, InvalidData, InvalidOperation,
        InvalidResult, InvalidType, MetadataError, NotImplemented, NotInstalled, ObjectNotFound, OperationStopped,
        OperationTimeout, SyntaxError, ParserError, PermissionDenied, ResourceBusy, ResourceExists, ResourceUnavailable,
        ReadError, WriteError, FromStdErr, SecurityError, ProtocolError, ConnectionError, AuthenticationError,
        LimitsExceeded, QuotaExceeded, NotEnabled
    }

    public class ErrorCategoryInfo
    {
        internal ErrorCategoryInfo(ErrorCategory category) { Category = category; }
        public ErrorCategory Category { get; private set; }
        /// <summary>
        /// Gives only the category name, unlike PowerShell, which builds a longer message that also
        /// shows the target, activity and reason.
        /// </summary>
        public override string ToString() { return Category.ToString(); }
    }

    public class ErrorRecord
    {
        private readonly string text;

        /// <summary>
        /// A null exception is kept as null here, unlike PowerShell, whose ErrorRecord constructor
        /// throws ArgumentNullException for it.
        /// </summary>
        public ErrorRecord(Exception exception, string errorId, ErrorCategory errorCategory, object targetObject)
        {
            Exception = exception;
            FullyQualifiedErrorId = errorId;
            CategoryInfo = new ErrorCategoryInfo(errorCategory);
            TargetObject = targetObject;
        }

        internal ErrorRecord(Exception exception, string errorId, ErrorCategory errorCategory, object targetObject, string text)
            : this(exception, errorId, errorCategory, targetObject)
        {
            this.text = text;
        }

        public Exception Exception { get; private set; }
        public string FullyQualifiedErrorId { get; private set; }
        public ErrorCategoryInfo CategoryInfo { get; private set; }
        public object TargetObject { get; private set; }

        public override string ToString()
        {
            return text ?? (Exception != null ? Exception.Message : FullyQualifiedErrorId);
        }
    }

    public class RuntimeException : SystemException
    {
        public RuntimeException() { }
        public RuntimeException(string message) : base(message) { }
        public RuntimeException(string message, Exception innerException) : base(message, innerException) { }

        internal RuntimeException(string message, string typeName) : base(message)
        {
            RemoteTypeName = typeName;
        }

        /// <summary>Full name of the exception type that pwsh raised.</summary>
        internal string RemoteTypeName { get; private set; }

        public ErrorRecord ErrorRecord { get; internal set; }
    }

    public class PipelineStoppedException : RuntimeException
    {
        public PipelineStoppedException() : base("The pipeline has been stopped.") { }
    }

    public class InvalidRunspaceStateException : SystemException
    {
        public InvalidRunspaceStateException(string message) : base(message) { }
    }

    public enum ProgressRecordType { Processing, Completed }

    public class ProgressRecord
    {
        /// <summary>
        /// No argument is checked here, unlike PowerShell, which throws for a negative activity id
        /// and for a null or empty activity or status description.
        /// </summary>
        public ProgressRecord(int activityId, string activity, string statusDescription)
        {
            ActivityId = activityId;
            Activity = activity;
            StatusDescription = statusDescription;
            PercentComplete = -1;
            SecondsRemaining = -1;
            ParentActivityId = -1;
        }

        public int ActivityId { get; private set; }
        public string Activity { get; set; }
        public string StatusDescription { get; set; }
        public string CurrentOperation { get; set; }
        public int PercentComplete { get; set; }
        public int SecondsRemaining { get; set; }
        public int ParentActivityId { get; set; }
        public ProgressRecordType RecordType { get; set; }
    }

    public enum PSInvocationState { NotStarted, Running, Stopping, Stopped, Completed, Failed, Disconnected }

    public sealed class PSInvocationStateInfo
    {
        internal PSInvocationStateInfo(PSInvocationState state, Exception reason)
        {
            State = state;
            Reason = reason;
        }

        public PSInvocationState State { get; private set; }
        public Exception Reason { get; private set; }
    }

    public sealed class PSCredential
    {
        /// <summary>
        /// A null user name or password is stored as given, unlike PowerShell, which throws
        /// ArgumentNullException for either.
        /// </summary>
        public PSCredential(string userName, SecureString password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; private set; }
        public SecureString Password { get; private set; }
    }

    /// <summary>A script block travels to pwsh as its text.</summary>
    public class ScriptBlock
    {
        private readonly string script;

        private ScriptBlock(string script) { this.script = script; }

        /// <summary>
        /// The text is stored without being parsed, so a syntax error does not show up here, unlike
        /// PowerShell, which parses the script and throws on errors.
        /// </summary>
        public static ScriptBlock Create(string script) { return new ScriptBlock(script); }

        public override string ToString() { return script; }
    }
}

namespace System.Management.Automation.Language
{
    public static class CodeGeneration
    {
        /// <summary>Doubles every single-quote character (PowerShell also treats the typographic quotes as quotes).</summary>
        public static string EscapeSingleQuotedStringContent(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var sb = new Text.StringBuilder(value.Length);
            foreach (char c in value)
            {
                sb.Append(c);
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201a' || c == '\u201b') sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
