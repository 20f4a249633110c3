/*
 * Holds the outcome of a CBT change on a VM: success flag, provider, final CBT state, error code
 * and message, whether the state was verified, and a failure kind. Callers cannot modify it, and
 * it is created only through Succeeded and Failed.
 */
namespace VMM65
{
    internal sealed class EsxiCbtOperationResult
    {
        private EsxiCbtOperationResult(
            bool success,
            string provider,
            EsxiCbtState finalState,
            int errorCode,
            string errorMessage,
            bool verified)
        {
            Success = success;
            Provider = provider ?? string.Empty;
            FinalState = finalState;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage ?? string.Empty;
            Verified = verified;
        }

        internal bool Success { get; private set; }
        internal string Provider { get; private set; }
        internal EsxiCbtState FinalState { get; private set; }
        internal int ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }
        internal bool Verified { get; private set; }
        /// <summary>
        /// Set only by Failed; Succeeded leaves it at the enum's default value.
        /// </summary>
        internal EsxiCbtFailureKind FailureKind { get; private set; }
        /// <summary>
        /// True only for an Unavailable failure; EsxiBackupControlSession uses it to continue the
        /// backup without CBT.
        /// </summary>
        internal bool CanContinueWithoutCbt =>
            !Success && FailureKind == EsxiCbtFailureKind.Unavailable;

        internal static EsxiCbtOperationResult Succeeded(
            string provider,
            EsxiCbtState finalState)
        {
            return new EsxiCbtOperationResult(
                true, provider, finalState, 0, string.Empty, true);
        }

        internal static EsxiCbtOperationResult Failed(
            string provider,
            EsxiCbtState finalState,
            int errorCode,
            string errorMessage,
            bool verified,
            EsxiCbtFailureKind failureKind = EsxiCbtFailureKind.Fatal)
        {
            return new EsxiCbtOperationResult(
                    false,
                    provider,
                    finalState,
                    errorCode,
                    EsxiBackupControlSanitizer.Sanitize(errorMessage),
                    verified)
            {
                FailureKind = failureKind
            };
        }
    }
}
