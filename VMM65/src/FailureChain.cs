using System.Collections.Generic;
using VMHelper.Logging;

namespace VMM65
{
    /// <summary>
    /// The failure chain of one task (one async flow): the frames CFunLog records, the failure
    /// step, and whether Flush has ended it. SyncRoot guards every field.
    /// </summary>
    public sealed class FailureChainContext
    {
        public FailureChainContext(LogMode mode)
        {
            Mode = mode;
        }

        public object SyncRoot { get; } = new object();
        public LogMode Mode { get; private set; }
        public V3StructuredLogEntry FailureStep { get; set; }
        public V3StageLogEntry LegacyFailureStage { get; set; }
        public List<FailureFrame> Frames { get; } = new List<FailureFrame>();
        public bool Flushed { get; set; }
    }

    /// <summary>
    /// A copy of a context's failure step, legacy stage and frames, taken by CFunLog.Capture.
    /// </summary>
    public sealed class FailureChainSnapshot
    {
        public FailureChainSnapshot(V3StructuredLogEntry failureStep, V3StageLogEntry stage, FailureFrame[] frames)
        {
            FailureStep = failureStep;
            Stage = stage;
            Frames = frames ?? new FailureFrame[0];
        }

        public V3StructuredLogEntry FailureStep { get; private set; }
        public V3StageLogEntry Stage { get; private set; }
        public FailureFrame[] Frames { get; private set; }
    }

    /// <summary>
    /// One failed call recorded in a failure chain.
    /// </summary>
    public sealed class FailureFrame
    {
        public string FunctionName { get; set; }
        public int ReturnCode { get; set; }
        public object[] Arguments { get; set; }
        public string SystemDescription { get; set; }
        public string SdkError { get; set; }
        public bool DetailedFailure { get; set; }
    }
}
