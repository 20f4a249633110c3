using System;

namespace WELBELOR.HyperV.Business
{
    /// <summary>
    /// 备份迁移时各个步骤触发事件后传递的参数
    /// </summary>
    public class BackupProcessNoticeEvent : EventArgs
    {
        //宿主机ip
        public string HostIP { get; set; }
        //虚拟机名称
        public string VMName { get; set; }
        //虚拟机id
        public string VMID { get; set; }
        //当前虚拟机在进行哪个操作（0-备份;1-迁移）
        public string Action { get; set; }
        //当前操作在做哪个步骤
        public string Step { get; set; }
        //消息
        public string Message { get; set; }
        //当前完成百分比
        public int CompletePercent { get; set; }
        //对应任务id
        public int TaskID { get; set; }
    }
}
