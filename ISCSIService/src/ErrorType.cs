using RPC.CMN;
using WELBELOR.HyperV.Common;

namespace ISCSIService
{
    /// <summary>
    /// Error codes of the target requests, from the product's code tables.
    /// </summary>
    internal static class ErrorType
    {
        /// <summary>
        /// The request is missing, or lacks its path or its IQN and task id, or names no known task.
        /// </summary>
        public const int ET_INPUTDATAINVALID = emErrorCode.EC_Param_Error;

        public const int ET_MOUNTDISKFAILED = (int)ErrCodes.Err4018;

        public const int ET_LOADTARGETFAILED = (int)ErrCodes.Err4020;

        public const int ET_REMOVEISCSITARGETFAILED = (int)ErrCodes.Err4024;
    }
}
