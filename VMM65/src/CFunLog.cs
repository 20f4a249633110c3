/*
 * Collects the nonzero-return calls made during one asynchronous flow into a failure chain and
 * writes that chain once, when the task is reported as failed. BeginContext installs a
 * FailureChainContext in an AsyncLocal slot. In Failure mode, RecordFailure and RecordReturn
 * append frames to it, and SetFailureStep or SetFailureStage attach the failing step. Capture
 * copies the step, stage and frames under the context lock. Flush then marks the context flushed,
 * clears it and, only for a failed task, writes the step or stage, a "stack:" line and one
 * formatted line per frame. Call lines go through Sanitize, and output goes to CLog unless a test
 * writer is set for the flow.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using VMHelper.Logging;

namespace VMM65
{
    public static class CFunLog
    {
        /// <summary>
        /// Length cap for a function name and for each formatted argument.
        /// </summary>
        private const int MaxArgumentLength = 260;
        /// <summary>
        /// Length cap for system descriptions and SDK error texts.
        /// </summary>
        private const int MaxErrorLength = 1024;
        /// <summary>
        /// Each asynchronous flow sees its own context. A value set inside a child flow does not
        /// flow back to the caller.
        /// </summary>
        private static readonly AsyncLocal<FailureChainContext> CurrentContext = new AsyncLocal<FailureChainContext>();
        private static readonly AsyncLocal<Action<string>> TestWriter = new AsyncLocal<Action<string>>();

        /// <summary>
        /// Matches a whole-word key, any case, followed by ':' or '=' and the rest up to a comma or
        /// semicolon. Sanitize keeps the key and separator and replaces the value, so "user=a,
        /// password = secret;x" becomes "user=a, password=*;x".
        /// </summary>
        private static readonly Regex SensitiveValue = new Regex(
            @"(?i)\b(password|passwd|pwd|token|thumbprint|command)\s*([:=])\s*[^,;]*",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Sentinel compared by reference: passing it as an argument prints "*" instead of a value.
        /// </summary>
        public static readonly object Mask = new object();

        /// <summary>
        /// Puts back the value that was current before a Begin/Use call. Nested scopes restore
        /// correctly only when they are disposed innermost first.
        /// </summary>
        private sealed class RestoreValueScope<T> : IDisposable
        {
            private readonly T _previous;
            private readonly Action<T> _restore;
            private bool _disposed;

            internal RestoreValueScope(T previous, Action<T> restore)
            {
                _previous = previous;
                _restore = restore;
            }

            public void Dispose()
            {
                // A second Dispose must not overwrite whatever value was set after the first one.
                if (_disposed) return;
                _disposed = true;
                _restore(_previous);
            }
        }

        /// <summary>
        /// With params, Args(null) binds null as the array itself and gets an empty array back.
        /// Args((object)null) gives a one-element array holding null.
        /// </summary>
        public static object[] Args(params object[] arguments)
        {
            return arguments ?? new object[0];
        }

        /// <summary>
        /// Any value other than "Legacy" (compared without case), including null, selects Failure
        /// mode.
        /// </summary>
        public static LogMode ParseMode(string value)
        {
            return string.Equals(value, LogMode.Legacy.ToString(), StringComparison.OrdinalIgnoreCase)
                ? LogMode.Legacy
                : LogMode.Failure;
        }

        public static LogMode ReadConfiguredMode()
        {
            // A missing FunLogMode setting comes back as null and therefore means Failure mode.
            return ParseMode(System.Configuration.ConfigurationManager.AppSettings["FunLogMode"]);
        }

        public static FailureChainContext CreateContext(LogMode mode)
        {
            return new FailureChainContext(mode);
        }

        /// <summary>
        /// The returned scope should be disposed, for example with using, so that the previous
        /// context is restored for the flow.
        /// </summary>
        public static IDisposable BeginContext(FailureChainContext context)
        {
            var previous = CurrentContext.Value;
            CurrentContext.Value = context;

            return new RestoreValueScope<FailureChainContext>(
                previous,
                value => CurrentContext.Value = value);
        }

        /// <summary>
        /// Records a detailed frame whose line includes "failed," and the sanitized system and SDK
        /// texts.
        /// </summary>
        public static void RecordFailure(
            string functionName,
            int returnCode,
            string systemDescription,
            string sdkError,
            object[] arguments)
        {
            Record(functionName, returnCode, arguments, true, systemDescription, sdkError);
        }

        /// <summary>
        /// Records a plain frame; its line shows only the name, arguments and return code.
        /// </summary>
        public static void RecordReturn(string functionName, int returnCode, object[] arguments)
        {
            Record(functionName, returnCode, arguments, false, null, null);
        }

        /// <summary>
        /// Discards the frames and failure step collected so far. A flushed context is left
        /// untouched.
        /// </summary>
        public static void Reset(FailureChainContext context)
        {
            if (context == null) return;

            lock (context.SyncRoot)
            {
                if (context.Flushed) return;

                context.Frames.Clear();
                context.FailureStep = null;
                context.LegacyFailureStage = null;
            }
        }

        public static void Reset()
        {
            Reset(CurrentContext.Value);
        }

        /// <summary>
        /// The step is validated before the context is checked, so a wrong result throws even with
        /// no context. Only the first step is kept until Reset. Without a context, or in Legacy
        /// mode, the step is dropped.
        /// </summary>
        public static void SetFailureStep(V3StructuredLogEntry step)
        {
            if (step == null) throw new ArgumentNullException("step");
            if (!string.Equals(step.Result, "failed", StringComparison.Ordinal))
            {
                throw new ArgumentException("The final failure Step must use result=failed.", "step");
            }

            var context = CurrentContext.Value;
            if (context == null || context.Mode != LogMode.Failure) return;

            lock (context.SyncRoot)
            {
                if (!context.Flushed && context.FailureStep == null)
                {
                    context.FailureStep = step;
                }
            }
        }

        /// <summary>
        /// Also keeps the original legacy stage, so that Flush prints the legacy text instead of
        /// the converted step.
        /// </summary>
        [Obsolete("Use SetFailureStep.")]
        public static void SetFailureStage(V3StageLogEntry stage)
        {
            if (stage == null) throw new ArgumentNullException("stage");
            if (!string.Equals(stage.Result, "failed", StringComparison.Ordinal))
            {
                throw new ArgumentException("The final failure stage must use result=failed.", "stage");
            }

            var context = CurrentContext.Value;
            if (context == null || context.Mode != LogMode.Failure) return;

            lock (context.SyncRoot)
            {
                if (!context.Flushed && context.FailureStep == null)
                {
                    context.FailureStep = V3StructuredLog.FromLegacy(stage);
                    context.LegacyFailureStage = stage;
                }
            }
        }

        /// <summary>
        /// Returns null when there is no context, the mode is not Failure, the context is already
        /// flushed, or no step is available. The fallback is type-checked even when a step was
        /// already set, but it is used only when none was. The stage passed along belongs to
        /// whichever step won. ToArray copies the frames, so later records cannot change the
        /// snapshot.
        /// </summary>
        public static FailureChainSnapshot Capture(FailureChainContext context, object fallbackFailure = null)
        {
            if (context == null || context.Mode != LogMode.Failure) return null;

            lock (context.SyncRoot)
            {
                if (context.Flushed) return null;

                V3StructuredLogEntry fallbackStep = null;
                var fallbackStage = fallbackFailure as V3StageLogEntry;
                if (fallbackFailure is V3StructuredLogEntry)
                {
                    fallbackStep = (V3StructuredLogEntry)fallbackFailure;
                }
                else if (fallbackStage != null)
                {
                    fallbackStep = V3StructuredLog.FromLegacy(fallbackStage);
                }
                else if (fallbackFailure != null)
                {
                    throw new ArgumentException(
                        "Fallback failure must be a V3 structured or legacy entry.",
                        "fallbackFailure");
                }

                var failureStep = context.FailureStep ?? fallbackStep;
                if (failureStep == null) return null;
                if (!string.Equals(failureStep.Result, "failed", StringComparison.Ordinal))
                {
                    throw new ArgumentException(
                        "The final failure Step must use result=failed.",
                        "fallbackFailure");
                }

                return new FailureChainSnapshot(
                    failureStep,
                    context.FailureStep != null ? context.LegacyFailureStage : fallbackStage,
                    context.Frames.ToArray());
            }
        }

        /// <summary>
        /// The snapshot must be taken with Capture before this call, because the context is cleared
        /// here. Only the first Flush does anything; it clears under the lock and writes
        /// afterwards, outside the lock.
        /// </summary>
        public static void Flush(
            FailureChainContext context,
            FailureChainSnapshot snapshot = null,
            bool taskFailed = false)
        {
            if (context == null) return;

            lock (context.SyncRoot)
            {
                if (context.Flushed) return;

                context.Flushed = true;
                context.Frames.Clear();
                context.FailureStep = null;
                context.LegacyFailureStage = null;
            }

            // Nothing is written for a task that succeeded, in Legacy mode, without a snapshot, or
            // when the step's result is not "failed".
            if (!taskFailed ||
                context.Mode != LogMode.Failure ||
                snapshot == null ||
                snapshot.FailureStep == null ||
                !string.Equals(snapshot.FailureStep.Result, "failed", StringComparison.Ordinal))
            {
                return;
            }

            // A legacy stage, when the snapshot carries one, takes precedence over the converted
            // structured step.
            Write(snapshot.Stage == null ? snapshot.FailureStep.ToString() : snapshot.Stage.ToString());
            Write("stack:");

            foreach (var frame in snapshot.Frames)
            {
                Write(FormatCall(
                    frame.FunctionName,
                    frame.ReturnCode,
                    frame.Arguments,
                    frame.DetailedFailure,
                    frame.SystemDescription,
                    frame.SdkError));
            }
        }

        private static void Record(
            string functionName,
            int returnCode,
            object[] arguments,
            bool detailedFailure,
            string systemDescription,
            string sdkError)
        {
            var context = CurrentContext.Value;
            // A return code of 0 counts as success and is never recorded. The frame is built
            // before the lock is taken, to keep the locked section short.
            if (context == null || context.Mode != LogMode.Failure || returnCode == 0) return;

            var frame = new FailureFrame
            {
                FunctionName = functionName,
                ReturnCode = returnCode,
                Arguments = arguments ?? new object[0],
                DetailedFailure = detailedFailure,
                SystemDescription = systemDescription,
                SdkError = sdkError
            };

            lock (context.SyncRoot)
            {
                if (context.Flushed) return;
                // A call that fails the same way twice in a row is stored once. Arguments are
                // compared by their formatted text, so values that differ only past the length
                // cap, or both passed as Mask, count as equal.
                if (context.Frames.Count > 0 && IsAdjacentDuplicate(
                    context.Frames[context.Frames.Count - 1],
                    frame))
                {
                    return;
                }

                context.Frames.Add(frame);
            }
        }

        private static bool IsAdjacentDuplicate(FailureFrame left, FailureFrame right)
        {
            return left.ReturnCode == right.ReturnCode &&
                   string.Equals(left.FunctionName, right.FunctionName, StringComparison.Ordinal) &&
                   string.Equals(
                       FormatArguments(left.Arguments),
                       FormatArguments(right.Arguments),
                       StringComparison.Ordinal);
        }

        internal static IDisposable UseWriterForTest(Action<string> writer)
        {
            var previous = TestWriter.Value;
            TestWriter.Value = writer;
            return new RestoreValueScope<Action<string>>(
                previous,
                value => TestWriter.Value = value);
        }

        /// <summary>
        /// A product description takes priority. Otherwise, a code with any upper 16 bits set keeps
        /// only its low 16 bits before the system message is looked up: 0x80070005 becomes 5.
        /// </summary>
        public static string DescribeSystemError(int nativeOrHresult, string productDescription = null)
        {
            if (!string.IsNullOrWhiteSpace(productDescription))
                return Sanitize(productDescription, MaxErrorLength);

            var code = nativeOrHresult;
            if ((nativeOrHresult & unchecked((int)0xffff0000)) != 0)
                code = nativeOrHresult & 0xffff;
            return Sanitize(new Win32Exception(code).Message, MaxErrorLength);
        }

        /// <summary>
        /// Builds lines like "Open(a,*) failed, return code: 0x80004005, system description: ...".
        /// The code is printed as unsigned, zero-padded to eight hex digits, so -1 prints as
        /// FFFFFFFF.
        /// </summary>
        private static string FormatCall(
            string functionName,
            int returnCode,
            object[] arguments,
            bool failed,
            string systemDescription,
            string sdkError)
        {
            var safeName = Sanitize(functionName, MaxArgumentLength);
            var argumentText = FormatArguments(arguments);
            var entry = new StringBuilder();
            entry.Append(safeName);
            entry.Append('(');
            entry.Append(argumentText);
            entry.Append(')');
            if (failed) entry.Append(" failed,");
            entry.Append(" return code: 0x");
            entry.Append(((uint)returnCode).ToString("X8", CultureInfo.InvariantCulture));

            if (failed && !string.IsNullOrWhiteSpace(systemDescription))
            {
                entry.Append(", system description: ");
                entry.Append(Sanitize(systemDescription, MaxErrorLength));
            }

            if (failed && !string.IsNullOrWhiteSpace(sdkError))
            {
                entry.Append(", SDK error: ");
                entry.Append(Sanitize(sdkError, MaxErrorLength));
            }

            return entry.ToString();
        }

        /// <summary>
        /// Joins with a bare comma; a null array gives an empty string.
        /// </summary>
        private static string FormatArguments(object[] arguments)
        {
            return string.Join(",", (arguments ?? new object[0]).Select(FormatArgument));
        }

        /// <summary>
        /// Mask is checked before null, because it must print "*". Booleans are lower-cased, since
        /// bool.ToString gives "True". Formattable values use the invariant culture, so 1.5 always
        /// prints as "1.5".
        /// </summary>
        private static string FormatArgument(object argument)
        {
            if (ReferenceEquals(argument, Mask)) return "*";
            if (argument == null) return string.Empty;
            if (argument is bool) return (bool)argument ? "true" : "false";

            var formattable = argument as IFormattable;
            var text = formattable == null
                ? argument.ToString()
                : formattable.ToString(null, CultureInfo.InvariantCulture);
            return Sanitize(text, MaxArgumentLength);
        }

        /// <summary>
        /// Control characters become spaces before masking, so a value cannot break the output
        /// across lines. Truncation comes after masking, so the regex sees the whole text.
        /// </summary>
        private static string Sanitize(string value, int maximumLength)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;

            var builder = new StringBuilder(value.Length);
            foreach (var character in value)
                builder.Append(char.IsControl(character) ? ' ' : character);

            var result = SensitiveValue.Replace(builder.ToString(), "$1$2*");
            if (result.Length > maximumLength) result = result.Substring(0, maximumLength);
            return result;
        }

        private static void Write(string message)
        {
            // A writer installed by UseWriterForTest for this flow replaces CLog output entirely.
            var writer = TestWriter.Value;
            if (writer != null)
            {
                writer(message);
                return;
            }

            CLog.WriteLine(message);
        }
    }
}
