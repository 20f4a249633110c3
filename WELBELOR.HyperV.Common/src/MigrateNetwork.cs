/*
 * Network settings for the target side: a switch ID, a VLAN ID with an enable flag, and minimum
 * and maximum bandwidth in bytes.
 */
namespace WELBELOR.HyperV.Common
{
    public class MigrateNetwork
    {
        /// <summary>
        /// 目标端虚拟交换机编号
        /// 此编号为迁移源平台（此字段设置的平台地址）虚拟交换机的uuid
        /// </summary>
        public string SwitchUuid { get; set; }
        public int VlanID { get; set; }

        public bool IsEnableVLan { get; set; }

        public int MinBWBytes { get; set; }

        public int MaxBWBytes { get; set; }
    }
}
