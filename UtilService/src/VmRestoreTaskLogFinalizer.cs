using System;
using System.Collections.Generic;
using System.Globalization;
using VMHelper.Logging;
using VMHelper.Restore;

namespace UtilService
{
    /// <summary>
    /// The end of one RestoreExecV3 task's log: its failure signature and its terminal line, then the flush of
    /// the failure chain, the clear-up of the thread's log and the release of the task's resources.
    /// </summary>
    internal static class VmRestoreTaskLogFinalizer
    {
        /// <summary>
        /// The signature hashes the failure's stage, step, operation, product code and fault type (the step's own
        /// stage and step first, else the task's); input is the text of those facts. Without a stage, a step or
        /// a positive code there is no signature.
        /// </summary>
        public static bool TryComputeFailureSignature(V3StructuredLogEntry failureStep, string taskStage, string taskStep,
            int code, string failureType, out string signature, out string input)
        {
            string stage = failureStep == null || string.IsNullOrWhiteSpace(failureStep.Stage) ? taskStage : failureStep.Stage;
            string step = failureStep == null || string.IsNullOrWhiteSpace(failureStep.Step) ? taskStep : failureStep.Step;
            string operation = failureStep == null ? null : failureStep.Operation;
            string productCode = "0x" + code.ToString("X8", CultureInfo.InvariantCulture);
            input = string.Format("failureStage={0}, failureStep={1}, operation={2}, productErrorCode={3}, faultType={4}",
                stage, step, operation, productCode, failureType);
            signature = null;
            if (string.IsNullOrWhiteSpace(stage) || string.IsNullOrWhiteSpace(step) || code <= 0)
            {
                return false;
            }

            signature = RestoreV3IdentityHasher.ComputeFingerprint("restore-failure-v1", new[]
            {
                new KeyValuePair<string, string>("failureStage", stage.Trim().ToLowerInvariant()),
                new KeyValuePair<string, string>("failureStep", step.Trim().ToLowerInvariant()),
                new KeyValuePair<string, string>("operation", (operation ?? "").Trim().ToLowerInvariant()),
                new KeyValuePair<string, string>("productErrorCode", productCode),
                new KeyValuePair<string, string>("faultType", (failureType ?? "").Trim().ToLowerInvariant())
            });
            return true;
        }

        /// <summary>
        /// Writes the task's terminal line through log, then runs flush (may be null), clearUp and dispose; the
        /// later actions run even when an earlier one throws.
        /// </summary>
        public static void Complete(bool workerCompleted, RestoreV3TaskOutcome outcome, bool itemCallbackSent,
            bool taskCallbackSent, RestoreV3LogContext context, long elapsedMs, Action<string> log, Action flush,
            Action clearUp, Action dispose)
        {
            try
            {
                var fields = new List<V3LogField>();
                if (context != null && context.TaskId.HasValue) fields.Add(V3LogField.Value("task", context.TaskId.Value));
                if (context != null && context.RunIdentity != null) fields.Add(V3LogField.Value("runId", context.RunIdentity.Snapshot().RunId));
                if (context != null && !string.IsNullOrWhiteSpace(context.Provider)) fields.Add(V3LogField.Value("provider", context.Provider));
                fields.Add(V3LogField.Value("workerCompleted", workerCompleted));
                fields.Add(V3LogField.Value("itemCallbackSent", itemCallbackSent));
                fields.Add(V3LogField.Value("taskCallbackSent", taskCallbackSent));
                fields.Add(V3LogField.Value("notification", outcome.Notification));
                fields.Add(V3LogField.Value("callbackResult", outcome.CallbackResult));
                if (!string.IsNullOrWhiteSpace(outcome.Signature)) fields.Add(V3LogField.Value("failureSignature", outcome.Signature));
                if (!string.IsNullOrWhiteSpace(outcome.Step)) fields.Add(V3LogField.Value("failureStep", outcome.Step));
                log(V3StructuredLog.Restore.Completed("task-terminal", outcome.Result, outcome.Code, string.IsNullOrWhiteSpace(outcome.Stage) ? "task-finalize" : outcome.Stage,
                    null, elapsedMs, fields, null).ToString());
                if (flush != null) flush();
            }
            finally
            {
                try
                {
                    clearUp();
                }
                finally
                {
                    dispose();
                }
            }
        }
    }
}
