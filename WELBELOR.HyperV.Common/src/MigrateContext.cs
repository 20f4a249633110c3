namespace WELBELOR.HyperV.Common
{
    /// <summary>
    /// Migration settings, built on top of the restore settings.
    /// </summary>
    public class MigrateContext:RestoreContext
    {
        public MigrateContext():base()
        {
        }
        /// <summary>
        /// 源平台
        /// </summary>
        public string SrcHostIP { get; set; }
        /// <summary>
        /// 源主机用户名
        /// </summary>
        public string SrcUserName { get; set; }
        /// <summary>
        /// 源主机密码
        /// </summary>
        public string SrcPassword { get; set; }
        /// <summary>
        /// 源虚拟机编号
        /// </summary>
        public string SrcVmId { get; set; }
        /// <summary>
        /// 源虚拟机名称
        /// </summary>
        public string SrcVmName { get; set; }
        /// <summary>
        /// 目标平台
        /// 如果目标是虚拟机，是虚拟机的地址，如果是备份，是备份的地址，如果是FTP，是FTP地址，如果是其他网络路径，是登录用户名
        /// </summary>
        public string DesHostIP { get; set; }
        /// <summary>
        /// 目标主机用户名
        /// </summary>
        public string DesUserName { get; set; }
        /// <summary>
        /// 目标主机密码
        /// </summary>
        public string DesPassword { get; set; }
        //目标虚拟机编号
        public string DesVmId { get; set; }
        /// <summary>
        /// 目标虚拟机名称
        /// </summary>
        public string DesVmName { get; set; }
        /// <summary>
        /// 迁移后源关机操作
        /// </summary>
        public bool SrcPowerOff { get; set; }
        /// <summary>
        /// 迁移后是否强制开机
        /// </summary>
        public bool DesPowerOn { get; set; }
        /// <summary>
        /// 中继服务器，如果有中继服务器则tagent都连接到中继服务器，如果没有则tagent直接相互连接。
        /// </summary>
        public string RelayServer { get; set; }
        /// <summary>
        /// tagent的端口
        /// </summary>
        public int TransferPort { get; set; }
        /// <summary>
        /// 中继服务器端口
        /// </summary>
        public int RelayPort { get; set; }
        /// <summary>
        /// 线程数
        /// </summary>
        public int ThreadCount { get; set; }
        /// <summary>
        /// 强制走中继模式
        /// </summary>
        public bool ForceRelay { get; set; }
        /// <summary>
        /// 网络模式
        /// </summary>
        public MigrateNetwork Network { get; set; }
    }
}
