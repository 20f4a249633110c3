/*
 * Event arguments that carry one progress step of a VM backup, restore or migration: which VM,
 * which action and step, a message and a percentage. The constructor fills the step data, and the
 * task id and host IP are set afterwards through SetTaskInfo and SetHostIP.
 */
using System;

namespace WELBELOR.HyperV.API
{
    /// <summary>
    /// 备份、还原、迁移时各个步骤触发事件后传递的参数（WELBELOR.HyperV.Business 的 BackupProcessNoticeEvent 由它转出）
    /// </summary>
    public class ExportNoticeEvent : EventArgs
    {
        /// <summary>
        /// IpAddress and TaskId are not set here. They stay null and 0 until SetHostIP and
        /// SetTaskInfo are called.
        /// </summary>
        public ExportNoticeEvent(string vmId, string vmName, string action, string step, string message, int percent)
        {
            VmId = vmId;
            VmName = vmName;
            Action = action;
            Step = step;
            Message = message;
            CompletePercent = percent;
        }
        //宿主机ip
        public string IpAddress { get; set; }
        //虚拟机名称
        public string VmName { get; set; }
        //虚拟机id
        public string VmId { get; set; }
        //当前虚拟机在进行哪个操作
        public string Action { get; set; }
        //当前操作在做哪个步骤
        public string Step { get; set; }
        //消息
        public string Message { get; set; }
        //当前完成百分比
        public int CompletePercent { get; set; }
        //对应任务id
        public int TaskId { get; set; }

        /// <summary>
        /// Sets the same value as assigning TaskId directly.
        /// </summary>
        public void SetTaskInfo(int taskId)
        {
            TaskId = taskId;
        }

        public void SetHostIP(string ip)
        {
            IpAddress = ip;
        }
    }
}
