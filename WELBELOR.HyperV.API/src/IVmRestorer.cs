using System;
using WELBELOR.HyperV.Common;

namespace WELBELOR.HyperV.API
{
    /// <summary>
    /// Both methods return Item1 0 for success and -1 for failure, with the message in Item2.
    /// </summary>
    public interface IVmRestorer
    {

		/// <summary>
		/// 执行虚拟机导入。
		/// </summary>
		/// <param name="vm">虚拟机</param>
		/// <returns>返回最终结果Tuple(0/-1,"message")</returns>
		Tuple<int, string> ImportVM(VmMachineInfo vm);

		/// <summary>
		/// 执行热迁移
		/// </summary>
		/// <param name="vm">原虚拟机，注意原虚拟机有可能已经不存在了机器上了</param>
		/// <param name="detMmanger">目标服务器管理对象</param>
		/// <returns>返回最终结果Tuple(0/-1,"message")</returns>
		Tuple<int, string> Migrate(VmMachineInfo vm, HyperVManager detMmanger);
	}
}
