/*
 * Turns event names and step names into canonical restore step names and builds structured
 * completion entries through V3StructuredLog.Restore.Completed, returned either as entries or as
 * strings. Create, Format and Completed take a fallback step and a legacy step, preferring the
 * mapped legacy step and using the fallback only when the mapping falls to the catch-all
 * "restore-operation". FormatReturn, FormatDiagnostic and FormatEvent all go through
 * FormatTerminal, which derives the step and operation from the event name and folds the extra
 * fields and any non-numeric code into one message string. Result strings are narrowed to a fixed
 * set, and codes are parsed as decimal or 0x-prefixed hex.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using VMHelper.Logging;

namespace VMHelper.Restore
{
    public static class RestoreStageLog
    {
        public static RestoreV3LogField Field(string name, object value)
        {
            return RestoreV3Log.Field(name, value);
        }

        public static V3StructuredLogEntry Create(
            string fallbackStep,
            string result,
            int code,
            string step = null,
            string operation = null,
            string message = null)
        {
            string canonicalStep = ResolveStep(fallbackStep, step);
            return V3StructuredLog.Restore.Completed(
                canonicalStep,
                NormalizeResult(result),
                code,
                null,
                operation,
                null,
                null,
                LegacyStepMessage(canonicalStep, step, message));
        }

        public static string Format(
            string fallbackStep,
            string result,
            int code,
            string step = null,
            string operation = null,
            string message = null)
        {
            return Create(fallbackStep, result, code, step, operation, message).ToString();
        }

        public static V3StructuredLogEntry Completed(
            string fallbackStep,
            string step,
            string operation,
            string result,
            int code,
            long? durationMs,
            IEnumerable<V3LogField> fields,
            string message = null)
        {
            string canonicalStep = ResolveStep(fallbackStep, step);
            return V3StructuredLog.Restore.Completed(
                canonicalStep,
                NormalizeResult(result),
                code,
                null,
                operation,
                durationMs,
                fields,
                LegacyStepMessage(canonicalStep, step, message));
        }

        public static string FormatCall(
            string functionName,
            RestoreV3LogContext context,
            RestoreV3EventContext eventContext,
            params RestoreV3LogField[] fields)
        {
            return null;
        }

        public static string FormatReturn(
            string functionName,
            RestoreV3LogContext context,
            RestoreV3EventContext eventContext,
            object returnValue,
            string result,
            string code,
            params RestoreV3LogField[] fields)
        {
            // A blank result returns null, and RestoreSshCommandGateway relies on this to suppress
            // the inner trace of each command.
            if (string.IsNullOrWhiteSpace(result))
            {
                return null;
            }

            // Numeric codes are logged only as the integer; a code such as "E_LOCK" becomes 1 plus
            // diagnostic-code=E_LOCK in the message. "0xZZ" counts as numeric yet parses to 1, so
            // its text is dropped.
            return FormatTerminal(eventContext, NormalizeResult(result), ParseCode(code), IsNumericCode(code) ? null : code, fields);
        }

        public static string FormatDiagnostic(
            string functionName,
            RestoreV3LogContext context,
            RestoreV3EventContext eventContext,
            string code,
            params RestoreV3LogField[] fields)
        {
            // Code 0 or blank is "success" and any other code is "warning", e.g. "abc" parses to 1
            // and logs as warning with diagnostic-code=abc.
            int numeric = ParseCode(code);
            return FormatTerminal(eventContext, numeric == 0 ? "success" : "warning", numeric, IsNumericCode(code) ? null : code, fields);
        }

        public static string FormatEvent(
            string functionName,
            RestoreV3LogContext context,
            RestoreV3EventContext eventContext,
            string action,
            string result,
            string code,
            params RestoreV3LogField[] fields)
        {
            return FormatTerminal(eventContext, NormalizeResult(result), ParseCode(code), IsNumericCode(code) ? null : code, fields);
        }

        /// <summary>
        /// A null event context is treated as the "transaction" event. Duration and structured
        /// fields are passed as null; the fields are written only as text inside the message.
        /// </summary>
        private static string FormatTerminal(RestoreV3EventContext eventContext, string result, int code, string diagnosticCode, IEnumerable<RestoreV3LogField> fields)
        {
            string eventName = eventContext == null ? "transaction" : eventContext.EventName;
            // Only the names from RestoreSshCommandGateway.EventName get the transport operation
            // name; all other events have none.
            string operation = IsSshEvent(eventName) ? "IRestoreSshTransport.Execute" : null;
            string step = Step(eventName);
            // The event name is added to the message only when it maps to the catch-all step, so
            // an unknown event is still identifiable.
            string message = Message(diagnosticCode, fields, step == "restore-operation" ? eventName : null);
            return V3StructuredLog.Restore.Completed(step, result, code, null, operation, null, null, string.IsNullOrWhiteSpace(message) ? null : message).ToString();
        }

        private static string Step(string eventName)
        {
            // Names that are already canonical restore steps pass through unchanged before any
            // alias is tried.
            if (V3LogSteps.IsRestore(eventName))
            {
                return eventName;
            }

            switch (eventName)
            {
                case "transaction":
                case "transaction-commit":
                    return "restore-commit";
                case "vm-provisioning":
                case "direct-vmx-registration":
                case "legacy-dummy-vm-creation":
                // Both VM creation and registration events share one step, so the log does not
                // tell them apart by step alone.
                case "vm-create":
                case "vm-register":
                    return "vm-create-or-register";
                case "vm-directory-create":
                    return "vm-directory-create";
                case "restore-work":
                    return "disk-transfer";
                case "capabilities-read":
                    return "capabilities-read";
                case "datastore-discovery":
                    return "datastore-discovery";
                case "datastore-select":
                    return "datastore-select";
                case "restore-point-mount":
                case "local-workspace":
                case "volume-ready":
                    return "restore-point-mount";
                case "source-config-read":
                case "config-read":
                    return "source-config-read";
                case "source-snapshot-load":
                case "source-load":
                    return "source-snapshot-load";
                case "case-identified":
                    return "case-identified";
                case "current-vm-config-read":
                    return "current-vm-config-read";
                case "power-off":
                    return "vm-power-off";
                case "snapshot-cleanup":
                    return "snapshot-cleanup";
                case "hardware-plan-build":
                case "hardware-version-refresh":
                case "hardware-version-upgrade":
                    return "hardware-version-decision";
                case "target-spec-build":
                    return "target-spec-build";
                case "execution-plan-build":
                case "restore-plan-build":
                    return "execution-plan-build";
                case "execution-plan-resolve":
                    return "execution-plan-resolve";
                case "provider-config":
                    return "configuration-compile";
                case "nvram-decision":
                    return "nvram-decision";
                case "nvram-upload":
                    return "nvram-restore";
                case "virtual-disk-create":
                case "virtual-disk-verify":
                case "capacity-check":
                case "transfer-plan":
                case "disk-preparation":
                    return "disk-prepare";
                case "disk-binding":
                    return "disk-binding";
                case "disk-transfer":
                    return "disk-transfer";
                case "configuration-validate":
                    return "configuration-validate";
                case "cbt-disable":
                case "cbt-reset":
                    return "cbt-disable";
                case "virtual-disk-attach":
                    return "disk-binding";
                case "vm-reload":
                case "default-disk-remove":
                    return "device-reconcile";
                // Example: "ssh-connect" from Connect logs under "target-connect", and
                // "vmx-upload" logs under "configuration-compile".
                case "ssh-connect":
                    return "target-connect";
                case "vmx-download":
                    return "source-config-read";
                case "vmx-upload":
                    return "configuration-compile";
                case "provisioning-rollback":
                case "rollback":
                    return "provisioning-rollback";
                case "restore-point-unmount":
                    return "restore-point-unmount";
                case "rollback-resource":
                case "directory-delete":
                case "local-cleanup":
                case "manual-cleanup":
                case "virtual-disk-delete":
                    return "resource-cleanup";
                // Any unlisted name, including "ssh-command", lands here, which makes ResolveStep
                // and FormatTerminal fall back.
                default:
                    return "restore-operation";
            }
        }

        /// <summary>
        /// Example: fallback "disk-transfer" with legacy name "my-step" maps to
        /// "restore-operation", so "disk-transfer" is used if it is a known restore step.
        /// </summary>
        private static string ResolveStep(string fallbackStep, string legacyEventName)
        {
            string candidate = Step(legacyEventName);
            if (candidate == "restore-operation" && V3LogSteps.IsRestore(fallbackStep))
            {
                return fallbackStep;
            }

            return candidate;
        }

        private static bool IsSshEvent(string eventName)
        {
            return eventName == "ssh-connect"
                || eventName == "vmx-download"
                || eventName == "vmx-upload"
                || eventName == "vm-directory-create"
                || eventName == "vm-create"
                || eventName == "virtual-disk-create"
                || eventName == "virtual-disk-attach"
                || eventName == "vm-register"
                || eventName == "vm-reload"
                || eventName == "default-disk-remove"
                || eventName == "virtual-disk-delete"
                || eventName == "virtual-disk-verify"
                || eventName == "ssh-command";
        }

        /// <summary>
        /// The legacy step is kept in the message only when it did not map to a real step; commas
        /// become underscores because fields in the message are separated by ", ".
        /// </summary>
        private static string LegacyStepMessage(string canonicalStep, string legacyStep, string message)
        {
            if (canonicalStep != "restore-operation" || string.IsNullOrWhiteSpace(legacyStep))
            {
                return message;
            }

            return "legacy-step=" + legacyStep.Replace(',', '_') + (string.IsNullOrWhiteSpace(message) ? string.Empty : ", " + message);
        }

        /// <summary>
        /// The comparison is case-sensitive, so "Success", null or any other word becomes
        /// "warning".
        /// </summary>
        private static string NormalizeResult(string result)
        {
            if (result == "success" || result == "failed" || result == "canceled" || result == "skipped" || result == "warning")
            {
                return result;
            }

            return "warning";
        }

        /// <summary>
        /// Blank gives 0, "42" gives 42, "0xFF" gives 255, and "0xFFFFFFFF" gives -1 because hex
        /// parsing fills all 32 bits; anything else gives 1.
        /// </summary>
        private static int ParseCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return 0;
            }

            int parsed;
            if (int.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                return parsed;
            }

            if (code.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(code.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsed))
            {
                return parsed;
            }

            return 1;
        }

        /// <summary>
        /// Blank counts as numeric, and any "0x" prefix counts even when the digits after it are
        /// not valid hex.
        /// </summary>
        private static bool IsNumericCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return true;
            }

            int parsed;
            return int.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)
                || code.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parts are joined with ", " in a fixed order: legacy event, diagnostic code, then each
        /// field as name=value, e.g. "sizeBytes=1024, durationMs=12".
        /// </summary>
        private static string Message(string diagnosticCode, IEnumerable<RestoreV3LogField> fields, string legacyEventName)
        {
            StringBuilder message = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(legacyEventName))
            {
                message.Append("legacy-event=").Append(legacyEventName.Replace(',', '_'));
            }

            if (!string.IsNullOrWhiteSpace(diagnosticCode))
            {
                if (message.Length > 0)
                {
                    message.Append(", ");
                }

                message.Append("diagnostic-code=").Append(diagnosticCode);
            }

            foreach (RestoreV3LogField field in fields ?? new RestoreV3LogField[0])
            {
                // Null fields and fields with a blank value are skipped, so an unset value adds
                // nothing to the message.
                if (field == null || string.IsNullOrWhiteSpace(field.Value))
                {
                    continue;
                }

                if (message.Length > 0)
                {
                    message.Append(", ");
                }

                message.Append(field.Name).Append('=').Append(field.Value);
            }

            return message.ToString();
        }
    }
}
