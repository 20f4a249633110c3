namespace WELBELOR.HyperV.Common
{
   /// <summary>
   /// An iSCSI session and the target node it belongs to.
   /// </summary>
   public class IscsiSession
    {
        /// <summary>
        /// 是否已连接
        /// </summary>
        public bool IsConnected { get; set; }
        /// <summary>
        /// 会话ID，是guid，4个8位的数字的16进制表示
        /// </summary>
        public string SessionIdentifier { get; set; }
        /// <summary>
        ///  Target 名称
        /// </summary>
        public string TargetNodeAddress { get; set; }
    }
}
