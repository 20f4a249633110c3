/*
 * Adapts an injected capability source to the reader interface for the free-SSH provider. Every
 * outcome comes back as a TargetEsxiCapabilityResult instead of an exception. Read checks
 * cancellation before calling the source. It maps OperationCanceledException to Cancelled, and a
 * null result or any other exception to a "capability-read-failed" failure.
 */
using System;
using System.Threading;
using VMHelper.Restore;

namespace VMM65
{
    internal sealed class FreeSshTargetEsxiCapabilityReader : ITargetEsxiCapabilityReader
    {
        private readonly IFreeSshTargetCapabilitySource _source;

        internal FreeSshTargetEsxiCapabilityReader(IFreeSshTargetCapabilitySource source)
        {
            _source = source ?? throw new ArgumentNullException("source");
        }

        public VmRestoreProviderKind ProviderKind
        {
            get { return VmRestoreProviderKind.FreeSsh; }
        }

        public TargetEsxiCapabilityResult Read(RestoreV3EventContext eventContext,
            CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) return TargetEsxiCapabilityResult.Cancelled();
            try
            {
                var result = _source.Read(cancellationToken);
                return result ?? TargetEsxiCapabilityResult.Failed("capability-read-failed",
                    "Free SSH capability source returned no result");
            }
            catch (OperationCanceledException) { return TargetEsxiCapabilityResult.Cancelled(); }
            catch (Exception ex)
            {
                return TargetEsxiCapabilityResult.Failed("capability-read-failed",
                    "Free SSH capability read failed: " + Safe(ex.Message));
            }
        }

        /// <summary>
        /// Flattens CR and LF to spaces and caps at 1024 characters, so a multi-line exception
        /// message becomes one bounded line.
        /// </summary>
        private static string Safe(string value)
        {
            var text = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            return text.Length <= 1024 ? text : text.Substring(0, 1024);
        }
    }
}
