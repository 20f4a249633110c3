/*
 * Holds one error record (a code, a type flag and a message) that SetErrorInfo fills and three
 * getters read back. A new instance starts with code 0, type 0 and an empty message.
 */
namespace VMM65
{
    public class CErrorInfo
    {
        /// <summary>
        /// COMPLETECODE_SUCCESS has the same value as the code a freshly constructed instance
        /// holds.
        /// </summary>
        public const int COMPLETECODE_SUCCESS = 0;
        public const int OWN = 1;

        public int m_nErrorCode;
        public int m_nType;
        public string m_strErrorInfo;

        public CErrorInfo()
        {
            m_nErrorCode = m_nType = 0;
            m_strErrorInfo = "";
        }
        ~CErrorInfo()
        {

        }
        /// <summary>
        /// 设置错误信息
        /// </summary>
        /// <param name="nErrorCode">错误码</param>
        /// <param name="nType">1：返回错误信息 0：返回正确信息</param>
        /// <param name="strErrorInfo">错误信息</param>
        public void SetErrorInfo(int nErrorCode, int nType, string strErrorInfo = "")
        {
            // All three fields are overwritten together, so leaving out strErrorInfo clears the
            // old message to an empty string instead of keeping it.
            m_nErrorCode = nErrorCode;
            m_nType = nType;
            m_strErrorInfo = strErrorInfo;
        }
        public string GetErrorInfo()
        {
            return m_strErrorInfo;
        }
        public int GetErrorCode()
        {
            return m_nErrorCode;
        }
        public int GetErrorType()
        {
            return m_nType;
        }
    }
}
