/*
 * Result types for ESXi SSH operations. A base result holds a success flag, a stage and error
 * details, and every string is turned from null to empty. Subclasses add a CBT state, or a
 * command's exit status and output. Instances come only from the static factories, and their
 * properties have private setters.
 */
namespace VMHelper.Backup
{
    public class EsxiBackupSshResult
    {
        /// <summary>
        /// Nulls become empty strings, so callers can compare and log values without null checks.
        /// </summary>
        protected EsxiBackupSshResult(bool success, string stage, string errorType, string errorMessage)
        {
            Success = success;
            Stage = stage ?? string.Empty;
            ErrorType = errorType ?? string.Empty;
            ErrorMessage = errorMessage ?? string.Empty;
        }

        public bool Success { get; private set; }
        public string Stage { get; private set; }
        public string ErrorType { get; private set; }
        public string ErrorMessage { get; private set; }

        public static EsxiBackupSshResult Succeeded(string stage)
        {
            return new EsxiBackupSshResult(true, stage, string.Empty, string.Empty);
        }

        public static EsxiBackupSshResult Failed(string stage, string errorType, string errorMessage)
        {
            return new EsxiBackupSshResult(false, stage, errorType, errorMessage);
        }
    }

    public sealed class EsxiBackupSshCbtStateResult : EsxiBackupSshResult
    {
        private EsxiBackupSshCbtStateResult(
            bool success,
            string stage,
            string errorType,
            string errorMessage,
            EsxiBackupSshCbtState state)
            : base(success, stage, errorType, errorMessage)
        {
            State = state;
        }

        public EsxiBackupSshCbtState State { get; private set; }

        public static EsxiBackupSshCbtStateResult Succeeded(EsxiBackupSshCbtState state)
        {
            // A successful state result always has stage "cbt" and no error text.
            return new EsxiBackupSshCbtStateResult(true, "cbt", string.Empty, string.Empty, state);
        }

        /// <summary>
        /// Hides the base Failed so calls on this type return the derived type; a failed read
        /// reports state Unknown.
        /// </summary>
        public static new EsxiBackupSshCbtStateResult Failed(string stage, string errorType, string errorMessage)
        {
            return new EsxiBackupSshCbtStateResult(
                false,
                stage,
                errorType,
                errorMessage,
                EsxiBackupSshCbtState.Unknown);
        }
    }

    public sealed class EsxiBackupSshCommandResult : EsxiBackupSshResult
    {
        private EsxiBackupSshCommandResult(
            bool success,
            string stage,
            string errorType,
            string errorMessage,
            int exitStatus,
            string output,
            string errorOutput)
            : base(success, stage, errorType, errorMessage)
        {
            ExitStatus = exitStatus;
            Output = output ?? string.Empty;
            ErrorOutput = errorOutput ?? string.Empty;
        }

        public int ExitStatus { get; private set; }
        public string Output { get; private set; }
        public string ErrorOutput { get; private set; }

        public static EsxiBackupSshCommandResult Succeeded(string output)
        {
            // Success implies exit status 0, stage "command" and empty ErrorOutput.
            return new EsxiBackupSshCommandResult(true, "command", string.Empty, string.Empty, 0, output, string.Empty);
        }

        /// <summary>
        /// The error message is copied into ErrorOutput, and Output is always empty on failure.
        /// </summary>
        public static EsxiBackupSshCommandResult Failed(string stage, string errorType, string errorMessage, int exitStatus)
        {
            return new EsxiBackupSshCommandResult(
                false,
                stage,
                errorType,
                errorMessage,
                exitStatus,
                string.Empty,
                errorMessage);
        }
    }
}
