/*
 * Runs a CBT preparation step with cancellation checks before and after it. When preparation ends
 * in a fallback without CBT, it restores both error records.
 */
using System;

namespace VMM65
{
    internal static class EsxiCbtPreparationPolicy
    {
        internal static EsxiCbtOperationResult Execute(
            string provider,
            CErrorInfo taskError,
            CErrorInfo vmError,
            Func<EsxiCbtOperationResult> prepare,
            Func<bool> cancelled)
        {
            // Both CErrorInfo objects must be non-null; their values are captured before prepare
            // runs so they can be put back.
            int taskCode = taskError.GetErrorCode();
            int taskType = taskError.GetErrorType();
            string taskInfo = taskError.GetErrorInfo();
            int vmCode = vmError.GetErrorCode();
            int vmType = vmError.GetErrorType();
            string vmInfo = vmError.GetErrorInfo();
            EsxiCbtOperationResult result = cancelled() ? null : prepare();

            // && binds tighter than ||, so this is true when cancellation is signalled now or the
            // result reports Cancelled; both cases give the same cancellation failure.
            if (cancelled() || result != null && result.FailureKind ==
                EsxiCbtFailureKind.Cancelled)
            {
                return EsxiCbtOperationResult.Failed(
                    provider,
                    EsxiCbtState.Unknown,
                    VmBackupCancellationPolicyV3.ResolveTransferError(true, 0),
                    "Backup cancelled during CBT preparation.",
                    false,
                    EsxiCbtFailureKind.Cancelled);
            }
            if (result != null && result.CanContinueWithoutCbt)
            {
                vmError.SetErrorInfo(vmCode, vmType, vmInfo);
                taskError.SetErrorInfo(taskCode, taskType, taskInfo);
            }
            // Any other outcome, including a null from prepare, is returned as is and leaves the
            // error records as prepare set them.
            return result;
        }
    }
}
