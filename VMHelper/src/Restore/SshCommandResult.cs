/*
 * Result types for SSH restore steps. The base type carries success, stage, message and the
 * canceled and timed-out flags; subclasses add downloaded bytes or a command's exit status and
 * output. Properties have private setters, and instances are created outside these types only
 * through the static factories. Subclasses hide the base factories with new, so a call such as
 * RestoreSshCommandResult.Cancelled returns the derived type.
 */
namespace VMHelper.Restore
{
    public class RestoreSshResult
    {
        protected RestoreSshResult(bool success, RestoreSshStage stage, string message, bool canceled, bool timedOut)
        {
            Success = success;
            Stage = stage;
            // A null message becomes empty, so callers can concatenate Message or test its Length
            // without null checks, as the rollback message building does.
            Message = message ?? string.Empty;
            Canceled = canceled;
            TimedOut = timedOut;
        }

        public bool Success { get; private set; }
        public RestoreSshStage Stage { get; private set; }
        public string Message { get; private set; }
        public bool Canceled { get; private set; }
        public bool TimedOut { get; private set; }

        public static RestoreSshResult Succeeded(RestoreSshStage stage)
        {
            return new RestoreSshResult(true, stage, string.Empty, false, false);
        }

        public static RestoreSshResult Failed(RestoreSshStage stage, string message)
        {
            return new RestoreSshResult(false, stage, message, false, false);
        }

        public static RestoreSshResult Cancelled(RestoreSshStage stage)
        {
            return new RestoreSshResult(false, stage, "operation canceled", true, false);
        }

        public static RestoreSshResult Timeout(RestoreSshStage stage)
        {
            return new RestoreSshResult(false, stage, "operation timed out", false, true);
        }
    }

    public sealed class RestoreSshContentResult : RestoreSshResult
    {
        private RestoreSshContentResult(bool success, RestoreSshStage stage, byte[] content, string message, bool canceled, bool timedOut)
            : base(success, stage, message, canceled, timedOut)
        {
            // The array is cloned on construction, so later changes to the caller's array do not
            // show up here; null becomes an empty array.
            Content = content == null ? new byte[0] : (byte[])content.Clone();
        }

        public byte[] Content { get; private set; }

        public static RestoreSshContentResult Succeeded(RestoreSshStage stage, byte[] content)
        {
            return new RestoreSshContentResult(true, stage, content, string.Empty, false, false);
        }

        /// <summary>
        /// Hides the base Failed so calls through this type return a content result with empty
        /// Content.
        /// </summary>
        public static new RestoreSshContentResult Failed(RestoreSshStage stage, string message)
        {
            return new RestoreSshContentResult(false, stage, null, message, false, false);
        }

        public static new RestoreSshContentResult Cancelled(RestoreSshStage stage)
        {
            return new RestoreSshContentResult(false, stage, null, "operation canceled", true, false);
        }

        public static new RestoreSshContentResult Timeout(RestoreSshStage stage)
        {
            return new RestoreSshContentResult(false, stage, null, "operation timed out", false, true);
        }
    }

    public sealed class RestoreSshCommandResult : RestoreSshResult
    {
        private RestoreSshCommandResult(
            bool success,
            RestoreSshStage stage,
            int exitStatus,
            string standardOutput,
            string standardError,
            string message,
            bool canceled,
            bool timedOut)
            : base(success, stage, message, canceled, timedOut)
        {
            ExitStatus = exitStatus;
            StandardOutput = standardOutput ?? string.Empty;
            StandardError = standardError ?? string.Empty;
        }

        public int ExitStatus { get; private set; }
        public string StandardOutput { get; private set; }
        public string StandardError { get; private set; }

        /// <summary>
        /// A successful command always records exit status 0 and an empty message.
        /// </summary>
        public static RestoreSshCommandResult Succeeded(RestoreSshStage stage, string standardOutput, string standardError = "")
        {
            return new RestoreSshCommandResult(true, stage, 0, standardOutput, standardError, string.Empty, false, false);
        }

        /// <summary>
        /// The message is standard error when it is not blank, otherwise generated text such as
        /// "SSH command failed with exit status 2". Success stays false even when the given exit
        /// status is 0.
        /// </summary>
        public static RestoreSshCommandResult Failed(RestoreSshStage stage, int exitStatus, string standardOutput, string standardError)
        {
            var message = string.IsNullOrWhiteSpace(standardError)
                ? "SSH command failed with exit status " + exitStatus
                : standardError;
            return new RestoreSshCommandResult(false, stage, exitStatus, standardOutput, standardError, message, false, false);
        }

        public static new RestoreSshCommandResult Cancelled(RestoreSshStage stage)
        {
            // Cancelled and Timeout record exit status -1 and empty output, which is why a
            // timed-out command maps to failure code "-1" in the rollback trace.
            return new RestoreSshCommandResult(false, stage, -1, string.Empty, string.Empty, "operation canceled", true, false);
        }

        public static new RestoreSshCommandResult Timeout(RestoreSshStage stage)
        {
            return new RestoreSshCommandResult(false, stage, -1, string.Empty, string.Empty, "operation timed out", false, true);
        }
    }
}
