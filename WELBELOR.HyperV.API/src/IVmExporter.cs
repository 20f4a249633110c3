using WELBELOR.HyperV.Common;
using System;

namespace WELBELOR.HyperV.API
{
	/// <summary>
	/// 虚拟机导出接口
	/// </summary>
	public interface IVmExporter
	{
		/// <summary>
		/// 执行通知
		/// </summary>
		event EventHandler<ExportNoticeEvent> OperationNotice;

		/// <summary>
		/// 备份存储路径
		/// </summary>
		string BackupPath { get; set; }

		/// <summary>
		/// 执行全量备份。
		/// </summary>
		/// <param name="virtualMachine">虚拟机</param>
		/// <returns>返回结果</returns>
		Tuple<int, string> BackupFull(VmMachineInfo virtualMachine);

		/// <summary>
		/// 执行增量备份。
		/// </summary>
		/// <param name="virtualMachine">虚拟机</param>
		/// <returns>返回结果</returns>
		Tuple<int, string> BackupIncreament(VmMachineInfo virtualMachine);
	}
}
