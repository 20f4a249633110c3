namespace VMHelper.Restore
{
    using System;
    using VMHelper.Logging;

    /// <summary>
    /// The task, provider and run identity that every restore log line of one run is tied to.
    /// The run identity may be null when a context is built from the provider alone.
    /// </summary>
    public sealed class RestoreV3LogContext
    {
        public RestoreV3LogContext(int? taskId, string provider)
            : this(taskId, provider, null)
        {
        }

        public RestoreV3LogContext(int? taskId, string provider, RestoreV3RunIdentity runIdentity)
        {
            TaskId = taskId;
            Provider = provider;
            RunIdentity = runIdentity;
        }

        public int? TaskId { get; private set; }
        public string Provider { get; private set; }
        public RestoreV3RunIdentity RunIdentity { get; private set; }

        /// <summary>
        /// Returns a context for the same task and run with the provider tag set; a null provider
        /// keeps the current one.
        /// </summary>
        public RestoreV3LogContext WithProvider(string provider)
        {
            return provider == null ? this : new RestoreV3LogContext(TaskId, provider, RunIdentity);
        }
    }

    /// <summary>
    /// Names one restore event (its legacy event name) within a task, with an optional attempt.
    /// </summary>
    public sealed class RestoreV3EventContext
    {
        public RestoreV3EventContext(int? taskId, string eventName, int? attempt = null)
        {
            TaskId = taskId;
            EventName = eventName;
            Attempt = attempt;
        }

        public int? TaskId { get; private set; }
        public string EventName { get; private set; }
        public int? Attempt { get; private set; }
    }

    /// <summary>
    /// One name=value pair of a restore event message.
    /// </summary>
    public sealed class RestoreV3LogField
    {
        internal RestoreV3LogField(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    public static class RestoreV3Log
    {
        /// <summary>
        /// The value is turned into text as V3 log fields are: invariant culture, lower-case
        /// booleans, null as empty.
        /// </summary>
        public static RestoreV3LogField Field(string name, object value)
        {
            return new RestoreV3LogField(name, V3StructuredLog.FormatValue(value));
        }
    }

    /// <summary>
    /// The terminal facts of one restore task, handed to the task log finalizer.
    /// </summary>
    public sealed class RestoreV3TaskOutcome
    {
        public RestoreV3TaskOutcome(string result, int code, string signature, string notification,
            string callbackResult, string stage, string step)
        {
            Result = result;
            Code = code;
            Signature = signature;
            Notification = notification;
            CallbackResult = callbackResult;
            Stage = stage;
            Step = step;
        }

        public string Result { get; private set; }
        public int Code { get; private set; }
        public string Signature { get; private set; }
        public string Notification { get; private set; }
        public string CallbackResult { get; private set; }
        public string Stage { get; private set; }
        public string Step { get; private set; }
    }

    /// <summary>
    /// Restore V3 product error codes: 4300 is the task-cancelled code used throughout the restore
    /// flow, 4223 the code of a failed VM provisioning step.
    /// </summary>
    public enum VmRestoreV3ErrorCode
    {
        PostExecutionFailed = 4223,
        Canceled = 4300
    }
}
