/*
 * Creates VMs on an ESXi host from a saved .vmx file and a device context. It also fills the
 * VDDKWrapper execution parameters for backup and restore runs and persists each VM's config and
 * changed-block extents through CFileHelper. SaveVmCongfigInfo writes a binary-serialized config,
 * and GetLastChangeIdTable reads it back (via ReadVmCongfigInfo) into a uuid→changeId table;
 * GetLastChangeId then queries that table and returns "*" when no ID is known. Failures go into
 * the shared m_ErrorInfo and CLog rather than being thrown, so callers must check return values.
 */
#define DEBUG
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using VDDKWrapper;
using Vim25Api;
using System.Runtime.Serialization.Formatters.Binary;
using System.Management;
using System.Security.Cryptography;
using System.Linq;

using NetConnClr;

namespace VMM65
{
	public partial class InstantOperater
	{
		/// <summary>
		/// Static, so one lock object is shared by every instance of the class.
		/// </summary>
		internal static object lockDir = new object();


		/// <summary>
		/// Logs in to the host web interface with the credentials of vExsi's service, then builds
		/// an OpContext from cfgFile and context and calls CreateVM on the logged-in session. On
		/// success, vMachine becomes the VM that vExsi registers under model.VmId and model.VmName.
		/// cfgFile is deleted on both the failed-login and the create paths.
		/// </summary>
		private CErrorInfo CreateVMBySSH(CvExsi vExsi, string m_strName, CvDeviceContext context, ref CVirtualMachine vMachine, string cfgFile, string vmDir) {
			var result = new CErrorInfo();

			var ip = vExsi.GetService().GetIpAddr();
			var username = vExsi.GetService().GetUserName();
			var pwd = vExsi.GetService().GetPassword();
			var login = VMHelper.AmEsxiWeb.Login("https://" + ip, username, pwd);

			if (!login.Item1)
			{
				CLog.WriteLine("login esxi failed:" + login.Item2);
			    // A failed login gives 4270 when the host still answers ping and 4272 when it does
			    // not, so callers can tell an unreachable host from a rejected login.
			    if (VMHelper.AmPing.Ping(ip))
				    result.SetErrorInfo(4270, 1, "login web failed:" + login.Item2);
			    else
				    result.SetErrorInfo(4272, 1, "login web failed:" + login.Item2);
				if (File.Exists(cfgFile)) File.Delete(cfgFile);
				return result;
			}

			var model = new VMHelper.OpContext
			{
				HostIpAddress = ip,
				UserName = username,
				Password = pwd,
				VmName = m_strName,
				VmDir = vmDir
			};

			var lines = File.ReadAllLines(cfgFile).ToList();
			// Only the first line starting with "guestOS" is copied from cfgFile; memory and CPU
			// come from context instead.
			var guestOs = lines.Find(d => d.StartsWith("guestOS"));
			if (!string.IsNullOrEmpty(guestOs))	{
				model.DiskKeys.Add(guestOs);
			}
			
			model.DiskKeys.Add(string.Format("memSize = \"{0}\"", context.Memory));
			model.DiskKeys.Add(string.Format("numvcpus = \"{0}\"", context.Cpus));
			// Change tracking is switched on in the new VM's settings.
			model.DiskKeys.Add("ctkEnabled = \"TRUE\"");
			
			foreach (var device in context.Devices)
			{
				var d = new VMHelper.SShDevice
				{
					BusNumber = device.BusNumber,
					ControllerType = device.ControllerType,
					DataStore = device.DataStore,
					DeviceType = device.DeviceType,
					DiskFormat = device.DiskFormat,
					DiskName = device.DiskName,
					DiskSize = device.DiskSize,
					FileName = device.FileName,
					FileNameNew = device.FileNameNew,
					IsNew = device.IsNew,
					Key = device.Key,
					UnitNumber = device.UnitNumber,
					virtualDev = device.virtualDev,
					DiskType = device.DiskType
				};

				model.Devices.Add(d);
				
				// When cfgFile has a "<CtrlPrefix>.virtualDev" line, its value overrides the one
				// copied from context: the text after "=", with quotes removed and trimmed, so
				// `x.virtualDev = "lsilogic"` gives lsilogic.
				var virtualDevKey = lines.Find(l => l.StartsWith(d.CtrlPrefix + ".virtualDev"));
				if (virtualDevKey != null)
				{
					d.virtualDev = virtualDevKey.Substring(virtualDevKey.IndexOf("=") + 1).Replace("\"", "").Trim();
				}
			}
			
			model.Networks.AddRange(context.Networks);
			
			// The .vmx path uses the first device's datastore, so context.Devices must not be
			// empty. The datastore's storage path is used when the datastore is found; otherwise
			// the path falls back to /vmfs/volumes/<name>/<vmDir>/<vmDir>.vmx.
			var findDatastoe = esxi.FindDiskDatastore(context.Devices[0].DataStore);
			var vmxPath = "/vmfs/volumes/" + context.Devices[0].DataStore + "/" + vmDir + "/" + vmDir + ".vmx";
			if (findDatastoe != null) {
				vmxPath = findDatastoe.m_strStoragePath + "/" + vmDir + "/" + vmDir + ".vmx";
			}
						
			var pair = login.Item3.CreateVM(model, vmxPath);
			// Item1 of 0 means the VM was created; any other value gives 4223, and the model's own
			// log lines are copied to CLog.
			if (pair.Item1 == 0)
			{
	
				vMachine = vExsi.AddVirtualMachine(model.VmId, model.VmName);
				result.SetErrorInfo(0, 0, "");
			}
			else
			{
				result.SetErrorInfo(4223, 1, "Create vm via web failed :" + pair.Item2);
				CLog.WriteLine(string.Format("createVm->inCode:{0},Error:{1}", pair.Item1, result.GetErrorInfo()));
				foreach (var s in model.Logs) {
					CLog.WriteLine(s);
				}
			}

			if (File.Exists(cfgFile)) File.Delete(cfgFile);

			return result;
		}

		#region ***** 备份/恢复 辅助功能 *****
		//获取备份指令字符串
		private VDDKWrapper.EXECUTE_PARAM GetBackupArgusment(int iType, int iBackupModel, int iVersion, string strVmValue, string strSnatpValue, string strThumbprint, string strChgeArePath, string strDesPath, ArrayList disks)
		{
			// Server, user and password come from m_svrUtil, and the port is always 0.
			VDDKWrapper.EXECUTE_PARAM p_exeParam = new VDDKWrapper.EXECUTE_PARAM();

			//基本信息
			p_exeParam.iTaskMode = iType;		//模式
			p_exeParam.iBackupMode = iBackupModel;//备份模式
			p_exeParam.iVersion = iVersion;	//版本
			p_exeParam.iPort = 0;				//端口
			p_exeParam.serverName = m_svrUtil.GetIpAddr();		//VC 网址
			p_exeParam.username = m_svrUtil.GetUserName();		//用户名
			p_exeParam.password = m_svrUtil.GetPassword();		//密码

			//引擎参数
			p_exeParam.vmxSpec = strVmValue;	//虚拟机信息
			p_exeParam.snapSpec = strSnatpValue;	//快照信息
			p_exeParam.thumbPrint = strThumbprint;	//证书指纹
			//替换反斜杠
			string newPath = strDesPath.StartsWith("[") || strDesPath.StartsWith("/") ? "/" : "\\";
			// The separator follows the destination's style: paths starting with "[" or "/" use
			// "/", all others "\". One is appended if missing, so "[ds] vm" becomes "[ds] vm/" and
			// "D:\bak" becomes "D:\bak\".
			string strFullDesPath = strDesPath.EndsWith(newPath) ? strDesPath : strDesPath + newPath;		//备份磁盘在目标磁盘上的地址(绝对路径)
			CLog.WriteLine("disk path::" + strFullDesPath);
			p_exeParam.strbackupFile = strFullDesPath;

			p_exeParam.listDisks = disks;

			CLog.WriteLine("ctor param complete.");
			return p_exeParam;
		}

		//获取恢复指令字符串
		private VDDKWrapper.EXECUTE_PARAM GetRestoreArgusment(int iType, string strVmValue, string strThumbprint, List<string> listVerPath, ArrayList disks)
		{
			VDDKWrapper.EXECUTE_PARAM p_exeParam = new VDDKWrapper.EXECUTE_PARAM();
			// The restore file list starts empty and gets one entry per listVerPath item, in the
			// same order.
			p_exeParam.listRestoteFiles = new ArrayList();

			//基本信息
			p_exeParam.iTaskMode = iType;		//模式
			p_exeParam.iBackupMode = 0;	//备份模式(恢复时无效)
			p_exeParam.iVersion = 0;	//版本(恢复时无效)
			p_exeParam.iPort = 0;				//端口(恢复时无效)
			p_exeParam.serverName = m_svrUtil.GetIpAddr();		//VC 网址
			p_exeParam.username = m_svrUtil.GetUserName();		//用户名
			p_exeParam.password = m_svrUtil.GetPassword();		//密码

			//引擎参数
			p_exeParam.vmxSpec = "moref=" + strVmValue;	//虚拟机"Moref"
			p_exeParam.thumbPrint = strThumbprint;	//证书指纹
			foreach (var strPath in listVerPath)
			{
				// For example, "/data/v1" is passed as "/data/v1/", while "D:\v1" is passed
				// unchanged.
				p_exeParam.listRestoteFiles.Add(strPath.StartsWith("/") ? strPath + "/" : strPath);	//"/" 路径的备份点按目录读取(同备份)
			}
			p_exeParam.listDisks = disks;
			return p_exeParam;
		}
		//保存配置文件
		public bool SaveVmCongfigInfo(string filename, Vim25Api.ManagedObjectReference spmor, out int hasChangeId)
		{
			// hasChangeId ends up as the number of disks whose raw-mapping or flat-v2 backing has
			// a non-empty changeId; other backing types never count.
			hasChangeId = 0;
			bool bRet = false;
			int iErr = 0;
			BinaryFormatter binFormat = new BinaryFormatter();
			// Only the "config" property is fetched, and the code reads objs[0].propSet[0] without
			// checking that it exists.
			ObjectContent[] objs = m_svrUtil.GetObjectProperties(null, spmor, new string[] { "config" });

			//config对象
			ObjectContent obj = objs[0];
			DynamicProperty dp = obj.propSet[0];
			VirtualMachineConfigInfo info = (VirtualMachineConfigInfo)dp.val;

			//计算hasChangeid数量
			foreach (VirtualDevice device in info.hardware.device)
			{
				VirtualDisk disk = device as VirtualDisk;
				if (disk == null)
					continue;

				if (disk.backing.GetType() == typeof(VirtualDiskRawDiskMappingVer1BackingInfo))
				{
					VirtualDiskRawDiskMappingVer1BackingInfo diskInfo = (VirtualDiskRawDiskMappingVer1BackingInfo)disk.backing;
					if (!String.IsNullOrEmpty(diskInfo.changeId))
					{
						hasChangeId++;
					}
				}
				else
				{
					VirtualDiskFlatVer2BackingInfo diskInfo = disk.backing as VirtualDiskFlatVer2BackingInfo;
					if (diskInfo != null && !String.IsNullOrEmpty(diskInfo.changeId))
					{
						hasChangeId++;
					}
				}
			}

			IntPtr mymem = IntPtr.Zero;
			using (MemoryStream stream = new MemoryStream())
			{
				try
				{
					// The config is serialized in full, copied into unmanaged memory and written
					// in one CFileHelper.WriteFile call; a non-zero result or any exception gives
					// 4242 and returns false.
					binFormat.Serialize(stream, info);
					byte[] buf = stream.ToArray();
					mymem = Marshal.AllocHGlobal((int)buf.Length);
					Marshal.Copy(buf, 0, mymem, (int)buf.Length);
					iErr = VDDKWrapper.CFileHelper.WriteFile(filename, mymem, (uint)(stream.ToArray().Length), true);
					if (iErr != 0)
					{
						m_ErrorInfo.SetErrorInfo(4242, iErr, "");
						CLog.WriteLine("SaveVmCongfigInfo Faild; WriteFile error: " + iErr);
					}
					else
					{
						bRet = true;
					}
				}
				catch (Exception ex)
				{
					string strMessage = "Type :" + ex.GetType().ToString() + "; Message: " + ex.Message.ToString();
					m_ErrorInfo.SetErrorInfo(4242, ex.HResult, strMessage);
					CLog.WriteLine("SaveVmCongfigInfo Faild; HResult: " + ex.HResult + "; " + strMessage);
				}
			}
			// The unmanaged buffer is freed after the stream is disposed, whether the write
			// succeeded or failed.
			if (mymem != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(mymem);
			}

			GC.Collect();
			GC.WaitForPendingFinalizers();

			return bRet;
		}

		//读取配置文件
		public bool ReadVmCongfigInfo(string filename, ref VirtualMachineConfigInfo	info)
		{
			bool bRet = true;
			// Type resolution during deserialization goes through LegacyConfigBinder.
			BinaryFormatter binFormat = new BinaryFormatter { Binder = new VmBackupCbtBaselineStore.LegacyConfigBinder() };
			IntPtr mymem = IntPtr.Zero;
			using (MemoryStream stream = new MemoryStream())
			{
				try
				{
					int size = VDDKWrapper.CFileHelper.GetFileSize(filename);
					// A size of 0 is treated as a missing file: 4245, false, and info is left as
					// the caller passed it.
					if (size == 0)
					{
						m_ErrorInfo.SetErrorInfo(4245, 0, "");
						CLog.WriteLine("ReadVmCongfigInfo failure! File " + filename + ": Not Exist");
						bRet = false;
					}
					else
					{
						mymem = Marshal.AllocHGlobal(size);
						VDDKWrapper.CFileHelper.ReadFile(filename, mymem, (uint)size);
						// The stream receives the file's bytes followed by 10 zero bytes and is
						// rewound so deserialization starts at byte 0.
						byte[] buf = new byte[size + 10];
						Marshal.Copy(mymem, buf, 0, (int)size);
						stream.Write(buf, 0, (int)size + 10);
						stream.Seek(0, SeekOrigin.Begin);
						info = binFormat.Deserialize(stream) as VirtualMachineConfigInfo;
					}
				}
				catch (Exception ex)
				{
					string strMessage = "Type :" + ex.GetType().ToString() + "; Message: " + ex.Message.ToString();
					m_ErrorInfo.SetErrorInfo(4254, ex.HResult, strMessage);
					CLog.WriteLine("ReadVmCongfigInfo failure! HResult: " + ex.HResult + "; " + strMessage);
					bRet = false;
				}
			}
			// A failure while freeing memory also reports 4254 and turns the result false.
			try
			{
				if (mymem != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(mymem);
				}

				GC.Collect();
				GC.WaitForPendingFinalizers();
			}
			catch (Exception ex)
			{
				string strMessage = "Type :" + ex.GetType().ToString() + "; Message: " + ex.Message.ToString();
				m_ErrorInfo.SetErrorInfo(4254, ex.HResult, strMessage);
				CLog.WriteLine("ReadVmCongfigInfo Freeup failure!  HResult: " + ex.HResult + "; " + strMessage);
				bRet = false;
			}

			return bRet;
		}

		//获取硬盘快照标识符
		internal bool GetLastChangeIdTable(string strConfigpath, ref Hashtable table, bool iscsi = false)
		{
			VirtualMachineConfigInfo info = new VirtualMachineConfigInfo();
			string strorgpath = strConfigpath;
			// For iSCSI, strConfigpath is a datastore path. "[ds1] vm/cfg.dat" yields datastore
			// "ds1" and path "vm/cfg.dat", and the file is downloaded to "<program
			// folder>Data\cfg.dat" before reading.
			if (iscsi)
			{
				string ss = strConfigpath.Substring(strConfigpath.LastIndexOf("/") + 1);
				strConfigpath = System.AppDomain.CurrentDomain.BaseDirectory + "Data\\" + ss;
				string datastorename = strorgpath.Substring(1, strorgpath.IndexOf(']') - 1);//映射的datastore的名字
				string filepath = strorgpath.Substring(strorgpath.IndexOf(']') + 1).Trim(); //该datastore中的目录
				string ret = esxi.DownloadFile(strConfigpath, datastorename, filepath);
			}
			if (!ReadVmCongfigInfo(strConfigpath, ref info))
			{
				return false;
			}
			foreach (var device in info.hardware.device)
			{
				// Only devices whose exact type is VirtualDisk are examined.
				if (device.GetType() == typeof(VirtualDisk))
				{
					VirtualDeviceBackingInfo file = device.backing;
					string uuid = "";
					string changeId = "";
					if (device.backing.GetType() == typeof(VirtualDiskRawDiskMappingVer1BackingInfo))
					{
						VirtualDiskRawDiskMappingVer1BackingInfo diskInfo = (VirtualDiskRawDiskMappingVer1BackingInfo)device.backing;
						uuid = diskInfo.uuid;
						changeId = diskInfo.changeId;
					}
					else
					{
						VirtualDiskFlatVer2BackingInfo diskInfo = device.backing as VirtualDiskFlatVer2BackingInfo;
						uuid = diskInfo != null ? diskInfo.uuid : "";
						changeId = diskInfo != null ? diskInfo.changeId : null;
					}

					// Disks with a null changeId are only logged. An empty changeId is still
					// added, and a second disk with the same uuid makes Hashtable.Add throw.
					if (changeId != null)
					{
						table.Add(uuid, changeId);
						CLog.WriteLine("uuid:" + uuid + ",chid:" + changeId);
					}
					else
					{
						CLog.WriteLine("uuid:" + uuid + ",chid:null");
					}
				}
			}
			if (iscsi)
			{
				// The downloaded local copy is removed once the table is filled.
				System.IO.File.Delete(strConfigpath);
			}
			return true;
		}

		/// <summary>
		/// Returns "*" when the table is null or has no entry for the uuid; otherwise it returns
		/// the stored changeId.
		/// </summary>
		internal static string GetLastChangeId(Hashtable table, string strUUID)
		{
			string strRet = "*";
			if (table != null)
			{
				if (table.ContainsKey(strUUID))
				{
					strRet = (string)table[strUUID];
				}
			}
			return strRet;
		}

		//保存设备快照更改
		internal bool SaveChangeAreas(string strfilename, ArrayList lstChangeExtent, bool isFirst)
		{
			int iErr = 0;
			bool isRet = false;
			IntPtr mymem = IntPtr.Zero;
			using (MemoryStream stream = new MemoryStream())
			{
				try
				{
					BinaryWriter datawriter = new BinaryWriter(stream);
					//使用整块数据提高速度
					for (int i = 0; i < lstChangeExtent.Count; i++)
					{
						// Byte extents become 512-byte sectors, with the start rounded down and
						// the end rounded up. Start 1000 and length 100 give sector 1 and end
						// (1100+511)/512 = 3, so leng is 2. Each extent is written as two Int64
						// values, 16 bytes per extent.
						long start = ((DiskChangeExtent)(lstChangeExtent[i])).start / 512;
						long leng = (((DiskChangeExtent)(lstChangeExtent[i])).start + ((DiskChangeExtent)(lstChangeExtent[i])).length + 511) / 512 - start;
						datawriter.Write(start);
						datawriter.Write(leng);
					}
					byte[] buf = stream.ToArray();
					mymem = Marshal.AllocHGlobal((int)buf.Length);
					Marshal.Copy(buf, 0, mymem, (int)buf.Length);
					// isFirst is passed as WriteFile's last argument; a non-zero result or an
					// exception gives 4262.
					if ((iErr = VDDKWrapper.CFileHelper.WriteFile(strfilename, mymem, (uint)(stream.ToArray().Length), isFirst)) != 0)
					{
						string strErr = "Backup change blocks of disk error! " + iErr;
						m_ErrorInfo.SetErrorInfo(4262, iErr, "");
						CLog.WriteLine(strErr);
					}
					else
					{
						isRet = true;
					}
				}
				catch (Exception ex)
				{
					string strMessage = "Type :" + ex.GetType().ToString() + "; Message: " + ex.Message.ToString();
					m_ErrorInfo.SetErrorInfo(4262, ex.HResult, strMessage);
					CLog.WriteLine("SaveChangeAreas Faild; HResult: " + ex.HResult + "; " + strMessage);
				}
			}
			if (mymem != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(mymem);
			}
			GC.Collect();
			GC.WaitForPendingFinalizers();
			return isRet;
		}

		/// <summary>
		/// Exceptions are logged and swallowed, so callers cannot tell whether the delete happened.
		/// </summary>
		internal static void DeleteFile(string strFileName)
		{
			try
			{
				VDDKWrapper.CFileHelper.DeleteFile(strFileName);
			}
			catch (Exception ex)
			{
				string strMessage = "Type :" + ex.GetType().ToString() + "; Message: " + ex.Message.ToString();
				CLog.WriteLine("DeleteFile Faild; HResult: " + ex.HResult + "; " + strMessage);
			}
		}

		/// <summary>
		/// An exception yields 0, the same result as an empty file.
		/// </summary>
		internal static long GetFileSize(string strFileName)
		{
			long lRet = 0;
			try
			{
				lRet = VDDKWrapper.CFileHelper.GetFileSize(strFileName);
			}
			catch (Exception ex)
			{
				string strMessage = "Type :" + ex.GetType().ToString() + "; Message: " + ex.Message.ToString();
				CLog.WriteLine("ReadVmCongfigInfo failure! HResult: " + ex.HResult + "; " + strMessage);
			}
			return lRet;
		}

		/// <summary>
		/// A PowerOnVm result of 0 logs and returns before change tracking is touched. A result of
		/// 2 means the VM had to be powered on here, so it is powered off again afterwards. err is
		/// never changed, so the method returns 0 in every case.
		/// </summary>
		private int RevertCBT(CVirtualMachine vm)
		{
			int err = 0;

			bool bPowerOff = false;
			//离线模式
			int iRet = vm.PowerOnVm();
			if (iRet == 0) {
				CLog.WriteLine("Power on faild!");
				return err;
			}
			else if (iRet == 2)
			{
				bPowerOff = true;
			}

			if (!vm.ReconfigChangeTrackingEnabled(true))
			{
				CLog.WriteLine("ReconfigChangeTrackingEnabled faild!");
			}

			if (bPowerOff)
				vm.PowerOffVm(false);

			return err;
		}

		/// <summary>
		/// UNC paths ("\\server\...") get the "\\?\UNC\" prefix only when longer than 220
		/// characters and are otherwise returned unchanged. All other paths get "\\?\", so "C:\a"
		/// becomes "\\?\C:\a".
		/// </summary>
		public static string NormalPathToPrefixPath(string strPath)
		{
			string strPrefix;
			if (strPath.Length > 2 && strPath[0] == '\\' && strPath[1] == '\\')
			{
				strPrefix = strPath.Length > 220 ? @"\\?\UNC\" + strPath.Substring(2) : strPath;
			}
			else
			{
				strPrefix = @"\\?\" + strPath;
			}
			return strPrefix;
		}
		#endregion
	}
}
