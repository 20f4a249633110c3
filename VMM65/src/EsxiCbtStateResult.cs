/*
 * Read-only result of reading a VM's CBT state, created through Succeeded or Failed.
 * EsxiBackupControlSession.PrepareCbt uses its Success, State and FailureKind to decide whether to
 * enable CBT.
 */
namespace VMM65
{
    internal sealed class EsxiCbtStateResult
    {
        private EsxiCbtStateResult(
            bool success,
            string provider,
            EsxiCbtState state,
            int errorCode,
            string errorMessage,
            bool verified)
        {
            Success = success;
            Provider = provider ?? string.Empty;
            State = state;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage ?? string.Empty;
            Verified = verified;
        }

        internal bool Success { get; private set; }
        internal string Provider { get; private set; }
        internal EsxiCbtState State { get; private set; }
        internal int ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }
        internal bool Verified { get; private set; }
        internal EsxiCbtFailureKind FailureKind { get; private set; }

        internal static EsxiCbtStateResult Succeeded(
            string provider,
            EsxiCbtState state)
        {
            // A successful read is marked verified, with code 0 and an empty message.
            return new EsxiCbtStateResult(
                true, provider, state, 0, string.Empty, true);
        }

        internal static EsxiCbtStateResult Failed(
            string provider,
            int errorCode,
            string errorMessage,
            EsxiCbtFailureKind failureKind = EsxiCbtFailureKind.Fatal)
        {
            // A failed read reports state Unknown and is unverified, with a sanitized message; its
            // failure kind defaults to Fatal.
            return new EsxiCbtStateResult(
                false, provider, EsxiCbtState.Unknown, errorCode,
                EsxiBackupControlSanitizer.Sanitize(errorMessage), false)
            {
                FailureKind = failureKind
            };
        }
    }
}
