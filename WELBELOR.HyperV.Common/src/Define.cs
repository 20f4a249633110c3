/*
 * Numeric job states and method return codes get readable names here: job states as an enum, and
 * return codes as uint constants that compare with raw uint numbers without a cast.
 */
namespace WELBELOR.HyperV.Common
{
    using System;

    /// <summary>
    /// Members start at 2, so default(JobState), which is 0, matches no named state.
    /// </summary>
    public enum JobState
    {
        New = 2,
        Starting = 3,
        Running = 4,
        Suspended = 5,
        ShuttingDown = 6,
        Completed = 7,
        Terminated = 8,
        Killed = 9,
        Exception = 10,
        CompletedWithWarnings = 32768
    }

    public static class ReturnCode
    {
        public const uint Completed = 0;
        public const uint Started = 4096;
        public const uint Failed = 32768;
        public const uint AccessDenied = 32769;
        public const uint NotSupported = 32770;
        public const uint Unknown = 32771;
        public const uint Timeout = 32772;
        public const uint InvalidParameter = 32773;
        public const uint SystemInUse = 32774;
        public const uint InvalidState = 32775;
        public const uint IncorrectDataType = 32776;
        public const uint SystemNotAvailable = 32777;
        public const uint OutofMemory = 32778;
    }
}
