/*
 * Base class for Hyper-V backup and copy jobs, sharing a context, a host manager and an
 * OperationNotice event that carries progress. It derives parent disk names from checkpoint file
 * names and adds long-path prefixes. It creates checkpoints through PowerShell and connects to
 * network shares when the host is remote. It walks backup directories to total their size and
 * check their layout, and copies files with either a resumable single-stream loop or parallel
 * chunk tasks. Copy progress is shared through CopyContext (CurrentSize, NoticeSize, Success,
 * ErrorMessage) and vm.TotalPercent, and CopyFiles sets NoticeSize before its per-file CopyFile
 * calls read it. The class also orders merge pairs into chains and removes detached disks from a
 * mounted backup.
 */
using WELBELOR.HyperV.Common;
using NetConnClr;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using Task = System.Threading.Tasks.Task;


namespace WELBELOR.HyperV.API
{

    /// <summary>
    /// Not sealed, and its extension fields, long-path flag and helpers are protected, so derived
    /// job types build on this shared state.
    /// </summary>
    public class BackupBase
    {
        /// <summary>
        /// Extensions for base disks and checkpoint (differencing) disks. They start as VHDX and
        /// are switched to the VHD pair by ResetDiskExtension.
        /// </summary>
        protected string DiskExtension = ".vhdx";
        protected string DiskSnapshotExtension = ".avhdx";

        /// <summary>Separator of the paths this program builds (a backslash on Windows).</summary>
        protected static readonly string Sep = System.IO.Path.DirectorySeparatorChar.ToString();

        private ManagementScope _scope;

        private string action;

        private BaseContext _context;

		/// <summary>
		/// Starts empty and is handed to mgr.ConnectNetShare on every ConnectToShare call.
		/// </summary>
		public List<string> sharePaths = null;

		/// <summary>
		/// Put at the front of checkpoint names that CreateSnapshotPS generates.
		/// </summary>
		public string SnapshotAddtionalName = "DORTAVIKCyberBackup";

		private HyperVManager mgr = null;

        protected bool IsSupportLongPath = false;

        /// <summary>
        /// Takes the WMI scope from the context, so the context must already have its ScopeWMI set.
        /// </summary>
        public BackupBase(BaseContext context, string action, HyperVManager mgr)
        {
            _context = context;
            _scope = context.ScopeWMI;
            this.action = action;
            this.mgr = mgr;
            sharePaths = new List<string>();
        }

        protected void ResetDiskExtension()
        {
            DiskExtension = ".vhd";
            DiskSnapshotExtension = ".avhd";
        }

        public event EventHandler<ExportNoticeEvent> OperationNotice;

        /// <summary>
        /// Raises the event only when there are subscribers. An empty vmid falls back to the
        /// context's VMId, but vmname is passed as given, even if empty.
        /// </summary>
        internal void OnOperationNotice(string vmid,string vmname,string action, string step, string message, int percent)
        {
            if(OperationNotice != null)
            {
                if (string.IsNullOrEmpty(vmid))
                    vmid = _context.VMId;
                var args = new ExportNoticeEvent(vmid, vmname, action, step, message, percent);
                args.SetTaskInfo(_context.iTaskID);
                this.OperationNotice(this, args);
            }
        }

        /// <summary>
        /// Takes the VM id and name from the context, for notices about the current VM.
        /// </summary>
        internal void OnOperationNotice(string action, string step, string message, int percent)
        {
            if (OperationNotice != null)
            {
                var args = new ExportNoticeEvent(_context.VMId,_context.VmName, action,step, message, percent);
                args.SetTaskInfo(_context.iTaskID); 
                this.OperationNotice(this, args);
            }
        }

        /// <summary>
        /// Cuts at the last underscore anywhere in the full path, directory part included, and
        /// always appends ".vhdx". For example "E:\x\Web_1234.avhd" gives "E:\x\Web.vhdx", or
        /// "E:\x\Web" when removeExtendName is true. A path with no underscore is returned
        /// unchanged.
        /// </summary>
        internal string GetBaseFileName(string configPath, bool removeExtendName = false)
        {
            //D:\VMs\Harddisks\TestVm_2EA43F48-DE76-45B7-A396-714D0132CA46.avhdx
            int index = configPath.LastIndexOf("_");
            if (index < 0)
                return configPath;
            string rtnStr = configPath.Substring(0, index);
            if (removeExtendName)
                return rtnStr;
            return rtnStr + ".vhdx";
        }

        /// <summary>
        /// Returns the last path segment, after dropping one trailing separator. With
        /// removeExtendName it cuts at the last dot, unless there is no dot or the dot is the first
        /// character. So "C:\a\b.vhdx" gives "b.vhdx" or "b", and ".cfg" stays ".cfg". Null or
        /// empty input gives "".
        /// </summary>
        internal string GetFileLastName(string configPath, bool removeExtendName = false)
        {
            //D:\VMs\Harddisks\TestVm_2EA43F48-DE76-45B7-A396-714D0132CA46.avhdx
            if (string.IsNullOrEmpty(configPath)) return "";
            if (configPath.EndsWith(Sep))
                configPath = configPath.Substring(0, configPath.Length - 1);
            int index = configPath.LastIndexOf(Sep);
            if (index < 0)
                return configPath;
            string rtnStr = configPath.Substring(index + 1);
            if (removeExtendName)
            {
                index = rtnStr.LastIndexOf(".");
                if (index <= 0)
                    return rtnStr;
                return rtnStr.Substring(0, index);
            }

            return rtnStr;
        }

        /// <summary>
        /// Maps a checkpoint file name to the file name of its base disk. "web_ABC.avhdx" gives
        /// "web.vhdx" and "web_ABC.avhd" gives "web.vhd". Names that already end in .vhdx or .vhd
        /// come back unchanged. Any other name with an underscore is cut and given ".vhd". Calls
        /// with one argument pick this overload, not the one with the optional flag.
        /// </summary>
        internal string GetAVHDXBaseName(string configPath)
        {
            string node = GetFileLastName(configPath);
            if (node.ToLower().EndsWith(".vhdx") || node.ToLower().EndsWith(".vhd"))
                return node;
            int idx = node.LastIndexOf("_");
            if (idx < 0)
                return node;
            if (node.ToLower().EndsWith(".avhdx"))
                return node.Substring(0, idx) + ".vhdx";
            return node.Substring(0, idx) + ".vhd";
        }

        /// <summary>
        /// When ignoreVhdx is true, plain .vhdx names are cut too, so "data_1.vhdx" gives
        /// "data.vhdx". Otherwise it behaves like the one-argument overload.
        /// </summary>
        internal string GetAVHDXBaseName(string configPath, bool ignoreVhdx = false)
        {
            string node = GetFileLastName(configPath);
            if (!ignoreVhdx)
            {
                if (node.ToLower().EndsWith(".vhdx") || node.ToLower().EndsWith(".vhd"))
                    return node;
            }
            int idx = node.LastIndexOf("_"); //database_B7126BD9-53E0-49C2-B43A-C7A2DA66E7A3.avhdx
            if (idx < 0)
                return node;
            if (node.ToLower().EndsWith(".avhdx") || node.ToLower().EndsWith(".vhdx"))
                return node.Substring(0, idx) + ".vhdx";
            return node.Substring(0, idx) + ".vhd";
        }

        /// <summary>
        /// Local paths lose doubled backslashes and get a backslash after a bare drive colon, so
        /// "D:\\VMs\\" becomes "D:\VMs" and "D:VMs" becomes "D:\VMs". The colon replacement hits
        /// every colon in the path. A local path needs at least three characters, or Substring
        /// throws.
        /// </summary>
        internal string FormatPath(string path)
        {
            if (!path.StartsWith("\\\\"))
            {
                path = path.Replace("\\\\", "\\");
                if(path.Substring(1,1) == ":" && path.Substring(1,2) != ":\\")
                    path = path.Replace(":", ":\\");
            }
            else if (path.StartsWith("\\\\"))
            {
                // The first five characters of a UNC path are kept as they are, so its leading
                // double backslash survives. Doubled backslashes after that point are collapsed in
                // two passes.
                path = path.Substring(0, 5) + path.Substring(5).Replace("\\\\", "\\").Replace("\\\\", "\\");
            }
            if (path.EndsWith(Sep))
                path = path.Substring(0, path.Length - 1);
            return path;
        }

        /// <summary>
        /// Tests long-path support by creating a directory whose full path is well past the classic
        /// limit, then deleting it. Any exception is logged and returns false, including one raised
        /// by the delete after a successful create.
        /// </summary>
        protected bool SupportLongPath(List<string> logs)
        {
            string s = "kkkkkkkkkkgggggggggg";
            var sb = new StringBuilder();
			// The 20-character filler is appended 12 times in all, so the last path segment is 240
			// characters long.
			for (int i = 0; i < 10; i++) sb.Append(s);
			sb.Append(s);
			sb.Append(s); //200

			// The timestamp directory keeps each test apart from earlier ones, and it is also what
			// gets deleted recursively afterwards.
			string dir = "\\\\?\\" + AppDomain.CurrentDomain.BaseDirectory + "Log\\" + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");

			string longPath = dir +Sep+ sb.ToString();

            try
            {
                Directory.CreateDirectory(longPath);
                Directory.Delete(dir, true);
                return true;
            }
            catch(Exception ex)
            {
                logs.Add("test long path:" + ex.Message);
                return false;
            }
        }

        internal string ConvertToIP(string path, List<string> logs)
        {
            return path;
        }

        /// <summary>
        /// Doubles single quotes so the value stays inside a PowerShell single-quoted literal. A
        /// null value gives "".
        /// </summary>
        private static string EscapePSString(object value)
        {
            string text = Convert.ToString(value);
            return text == null ? "" : text.Replace("'", "''");
        }

        /// <summary>
        /// Returns (0, "", checkpoint) when the command succeeds and (-1, error, null) when it
        /// fails. With generateSnapshotName, the name is "&lt;prefix&gt; - (MM/dd/yyyy - hh:mm:ss
        /// AM|PM)" on a 12-hour clock. At hour 14 it shows "02" with "PM".
        /// </summary>
        public Tuple<int, string, PSSnapShot> CreateSnapshotPS(VmMachineInfo vm, bool generateSnapshotName = false)
        {
            var command = string.Format(@"$vm=GET-VM -ID '{0}';Checkpoint-VM -VM $vm -Passthru | select-object *", EscapePSString(vm.VmID));;
            if(generateSnapshotName)
            {
                DateTime t = DateTime.Now;
                int nHour = t.Hour;
                string ampm = nHour >= 12 ? "PM" : "AM";
                string timeStr = t.ToString("MM/dd/yyyy - hh:mm:ss");
                command = string.Format(@"$vm=GET-VM -ID '{0}';Checkpoint-VM -VM $vm -SnapshotName '{1} - ({2} {3})' -Passthru | select-object *", EscapePSString(vm.VmID), EscapePSString(this.SnapshotAddtionalName), timeStr,ampm);
            }

            PSResult<PSSnapShot> pSResult = PSHelper.ExecuteCommand<PSSnapShot>(_context.Connect, command, null);
            if (pSResult.Succeeded)
            {
                return new Tuple<int, string, PSSnapShot>(0, "", pSResult.Data);
            }
            return new Tuple<int, string, PSSnapShot>(-1, pSResult.ErrorMessage, null);
        }



        /// <summary>
        /// A local manager needs no share, so it returns 0 at once. Otherwise the share name
        /// defaults to the last path segment, and a share is created unless isRootDir is set. A
        /// create result of 0 or 22 counts as success. It returns 4065 if the create fails and 4066
        /// if the connect fails, and raises a notice in each case.
        /// </summary>
        protected int ConnectToShare(NetConnClr.CNetConnectMgr cnet, string sharePath, string shareName = null, List<string> logs = null,bool isRootDir = false)
        {
			if (logs == null)
				logs = new List<string>();

			if (mgr.IsLocal) return 0;

            if (string.IsNullOrEmpty(shareName))
                shareName = GetFileLastName(sharePath);
            logs.Add("begin create conn.. path:'"+ sharePath + "'");

			if (isRootDir) logs.Add("share path is root.");

			if (!isRootDir)
			{
				var createShareResult = mgr.CreateNetShare(sharePath, shareName, null, null, null, logs);
				if (createShareResult != 0 && createShareResult != 22)
				{
					logs.Add(string.Format("create conn failed: {0}", createShareResult));
					OnOperationNotice("Backup", "FileTranfer", string.Format("Create net share failed:{0}", createShareResult), -2);
					return 4065;
				}
				else logs.Add("create conn success.");
			}

			logs.Add("begin conn to share");

			bool isConn = mgr.ConnectNetShare(cnet, shareName, sharePaths,null,null, logs,true);

            if (!isConn)
            {
                OnOperationNotice("Backup", "FileTranfer", "Connect to net share failed", -2);
                return 4066;
            }
            logs.Add("conn success.");
            return 0;
        }

        /// <summary>
        /// Copies recursively and overwrites existing files. There are no long-path or cancel
        /// checks, unlike CopyFiles.
        /// </summary>
        protected void CopyDirectory(string parentDir, string localDir)
        {
            if (!Directory.Exists(localDir))
            {
                Directory.CreateDirectory(localDir);
            }
            string[] files = Directory.GetFiles(parentDir);
            foreach (string file in files)
            {
                string dest = localDir + Sep + GetFileLastName(file);
                File.Copy(file, dest,true);
            }
            string[] subDirs = Directory.GetDirectories(parentDir);
            foreach (string subDir in subDirs)
            {
                string dest = localDir + Sep + GetFileLastName(subDir);
                Directory.CreateDirectory(dest);
                CopyDirectory(subDir, dest);
            }
        }

        /// <summary>
        /// Adds every file length into _context.TotalSize without resetting it first, so repeated
        /// calls accumulate. Errors from the listing are swallowed and leave both arrays empty. The
        /// result of each recursive call is ignored, so only top-level checks can fail the call,
        /// with 4105.
        /// </summary>
        protected Tuple<int, string> StatFileSize(string parentDir, List<string> logs,int deep = 0, bool supportLongPath = false)
        {

            string err = "";
            parentDir = GetLongPath(parentDir, supportLongPath, false);
            if (!Directory.Exists(parentDir))
            {
                err = "Base directory of backup not exist." + parentDir;
                logs.Add(err);
                return new Tuple<int, string>(4105, err);

            }
			string[] files = new string[] { };
			string[] subDirs = new string[] { };
			try
			{
				files = Directory.GetFiles(parentDir);
				subDirs = Directory.GetDirectories(parentDir);
			}
			catch { }
			if (deep == 0)
            {
                // At the top level, both files and subdirectories must be present. An empty
                // listing lands here too.
                if (files.Length + subDirs.Length == 0 || subDirs.Length == 0 || files.Length == 0)
                {
                    err = "The file or directory lose in backup directory:" + parentDir;
                    logs.Add(err);
                    return new Tuple<int, string>(4105, err);
                }

                var subNeeds = new List<string>();
				// The top level must contain these two directories (matched ignoring case), and
				// each must hold at least one file. A GetFiles error here is not caught.
				subNeeds.Add(Path.Combine(parentDir,"Virtual Hard Disks"));
				subNeeds.Add(Path.Combine(parentDir,"Virtual Machines"));
                foreach(string subNeed in subNeeds)
                {
                    bool isFind = false;
                    foreach(string subDir in subDirs)
                    {
                        if(subDir.ToLower()== subNeed.ToLower())
                        {
                            isFind = true;
                            break;
                        }
                    }

                    if(!isFind)
                    {
                        err = "the directory :"+subNeed +" not found.";
                        logs.Add(err);
                        return new Tuple<int, string>(4105, err);
                    }

                    if(Directory.GetFiles(subNeed).Length == 0)
                    {
                        err = "backup file not found in backup directory:" + subNeed;
                        logs.Add(err);
                        return new Tuple<int, string>(4105, err);
                    }
                }
            }

            foreach(string file in files)
            {
                FileInfo fileInfo = new FileInfo(file);
                _context.TotalSize += fileInfo.Length;
                fileInfo = null;
            }
            foreach (string subDir in subDirs)
			{
				string name = GetFileLastName(subDir);
				// Skipped by exact name, so it is never recursed into or counted.
				if(name == "System Volume Information")
				{
					continue;
				}
				StatFileSize(subDir, logs, deep + 1, supportLongPath);
			}
			return new Tuple<int, string>(0, "success");
        }

        public enum VirtualHardDiskCompactMode : int
        {
            Full,                    // Do not scan for zeroed blocks because the VHD is dirty
            Quick,                   // VHD is clean, this will scan for zeroed blocks and adjust the file size accordingly
            Retrim,                  // VHD is dirty and Ntfs supports retrim, scanning for zeroed blocks is not necessary
            Pretrimmed,              // VHD is clean and Ntfs supports retrim, scanning for zeroed blocks is not necessary
            Prezeroed                // VHD is clean and zeroed on purpose (does not generate Ntfs 'retrim' events), this will check if it contains zeroes and adjust the file size accordingly
        }

        /// <summary>
        /// Copies a directory tree and returns "" on success or the error text on failure,
        /// mirroring the outcome into copyContext. Files ending in .bin or .slp are skipped, and
        /// the filter only applies at this level. Paths that GetLongPath turns into "" are skipped
        /// silently.
        /// </summary>
        protected string CopyFiles(string parentDir, string localDir, VmMachineInfo vm, CopyContext copyContext, bool isRoot, string filter = null,bool ignoreLongPathSubDir = false)
        {
            localDir = GetLongPath(localDir, copyContext.SupportLongPath, ignoreLongPathSubDir);
            if (string.IsNullOrEmpty(localDir)) return "";
            if (!Directory.Exists(localDir))
                Directory.CreateDirectory(localDir);

			int maxLength = 33554432;

			string[] files = null;
			string root = GetLongPath(parentDir, copyContext.SupportLongPath, ignoreLongPathSubDir);
			if (string.IsNullOrEmpty(root)) return "";
			if (string.IsNullOrEmpty(filter))
				files = Directory.GetFiles(root);
			else
				files = Directory.GetFiles(root, filter);
			// Sets NoticeSize, the number of bytes per one-percent step, once per context. With
			// TotalSize 1,000,000,000 and CopyPercent 50 it gives 10,000,000*100/50 = 20,000,000,
			// so the whole copy advances TotalPercent by about 50.
			if (copyContext.NoticeSize == 0)
				copyContext.NoticeSize = copyContext.TotalSize / 100 * 100 / copyContext.CopyPercent;

			foreach (string file in files)
			{
				if(file.EndsWith(".bin") || file.EndsWith(".slp"))
				{ continue; }

				string leveName = GetFileLastName(file);

                // When renaming to a new VM, every file name must be a lowercase key in
                // dicDiskMapping, or the indexer throws.
                if (!string.IsNullOrEmpty(copyContext.NewVmName))
                    leveName = copyContext.dicDiskMapping[leveName.ToLower()];

					string dest = localDir + Sep + leveName;

				//判断任务是否取消
				if (copyContext.CurrentTask.TaskStatus == (int)TaskStatus.TaskCanced)
				{
					copyContext.Success = false;
					copyContext.Cancel = true;
					copyContext.ErrorMessage = "Task has been cancelled.";
					return copyContext.ErrorMessage;
				}

				string copyFile = GetLongPath(file, copyContext.SupportLongPath, ignoreLongPathSubDir);
				if (string.IsNullOrEmpty(copyFile))
				{
					continue;
				}
				string destFile = GetLongPath(dest,copyContext.SupportLongPath,ignoreLongPathSubDir);
				if (string.IsNullOrEmpty(destFile))
				{
					continue;
				}

				string err = CopyFile(copyFile, destFile, vm, copyContext, maxLength);
				if (string.IsNullOrEmpty(err))
				{
					continue;
				}
				else
				{
					// A failed .VMRS copy is logged and then cleared back to success, so it does
					// not stop the copy. Any other failure returns at once.
					if (destFile.ToUpper().EndsWith(".VMRS"))
					{
						LogManager.Instance.WriteInfo("copyFiles", "vmrs:" + copyContext.ErrorMessage);
						{
							copyContext.Success = true;
							copyContext.ErrorMessage = "";
						}
					}
					else
						return err;
				}
			}

			var subDirs = Directory.GetDirectories(root);
			foreach (string subDir in subDirs)
			{
				string dest = localDir + Sep + GetFileLastName(subDir);
				Directory.CreateDirectory(dest);
				// Subdirectories pass ignoreLongPathSubDir as true, so over-long paths beneath
				// them are skipped when long paths aren't supported. The loop stops on the first
				// failure flagged in copyContext.
				CopyFiles(subDir, dest, vm, copyContext, false, null, true);
				if (!copyContext.Success) return copyContext.ErrorMessage;
			}
			return "";
        }

        /// <summary>
        /// Only paths longer than 248 characters change. "D:\..." becomes "\\?\D:\..." and
        /// "\\srv\share\..." becomes "\\?\UNC\srv\share\...". A long path without support returns
        /// "" when ignoreLongPathSubDir is set, and unchanged otherwise.
        /// </summary>
        public string GetLongPath(string path,bool supportLongPath, bool ignoreLongPathSubDir = false)
        {
            if (path.Length > 248)
            {
                if (supportLongPath && !path.StartsWith("\\\\?"))
                {
                    if (path.StartsWith("\\\\"))
                        path = "\\\\?\\UNC\\" + path.Substring(2);
                    else
                        path = "\\\\?\\" + path;
                }
                else if (!supportLongPath & ignoreLongPathSubDir)
                    return "";
            }
            return path;
        }

        /// <summary>
        /// Replaces a leading double backslash with the prefix, so "\\?\UNC\" plus "\\srv\s" gives
        /// "\\?\UNC\srv\s". Paths already starting with "\\?\" and empty prefixes leave the path as
        /// it is.
        /// </summary>
        public string AddUncPrefix(string prefix,string path)
        {
            if (string.IsNullOrEmpty(prefix)) return path;
            if (path.StartsWith("\\\\?\\")) return path;
            if (path.StartsWith("\\\\"))
                return prefix + path.Substring(2);
            return prefix + path;
        }

        //简单文件拷贝
        public string CopyFile(string sourceFile, string destFile, VmMachineInfo vm, CopyContext copyContext, int maxLength = 0,int elasticPercent = 0)
        {
            // 33554432 bytes is a 32 MiB block buffer.
            if (maxLength == 0)
			    maxLength = 33554432;
            sourceFile = GetLongPath(sourceFile, copyContext.SupportLongPath, false);
            destFile = GetLongPath(destFile, copyContext.SupportLongPath, false);
            string result = string.Empty;
            int retryTimes = 0;
            long lastPos = 0L;
            int readLength = 0;

			try
			{
                // A failed delete is only logged. The copy still proceeds, and dest is opened with
                // OpenOrCreate.
                if (File.Exists(destFile))
                    File.Delete(destFile);
            }
			catch (Exception ex) { LogManager.Instance.WriteInfo("removeFile", "remove failed before copy:" + ex.Message); }

			int flag = 0;
			string progress = "0%";
			// Each pass opens both streams and resumes at lastPos. A failed block is retried while
			// retryTimes is 0 to 10, so 11 times, each after a 30-second sleep. .VMRS destinations
			// are never retried.
			while (true)
            {
                try
				{
					using (FileStream fileStream1 = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						long size = fileStream1.Length;
						byte[] buff = new byte[maxLength];
						using (FileStream fileStream2 = new FileStream(destFile, FileMode.OpenOrCreate, FileAccess.Write))
						{
							do
							{
								// Setting both positions from lastPos on every pass lets a retry
								// after an exception resume at the last written offset instead of
								// restarting. Because of this, retryTimes is reset after each
								// successful block.
								fileStream1.Position = lastPos;
								fileStream2.Position = lastPos;
								// Never reads past the length taken at open. The loop ends on a
								// short read, or on a zero read when the size is an exact multiple
								// of maxLength.
								if (lastPos + maxLength > size)
									readLength = fileStream1.Read(buff, 0, (int)(size - lastPos));
								else
									readLength = fileStream1.Read(buff, 0, maxLength);

								// 完毕退出循环
								if (readLength == 0)
								{
									fileStream1.Close();
									fileStream2.Close();
									break;
								}
								flag = 1;
								fileStream2.Write(buff, 0, readLength);
								lastPos += readLength;
								flag = 2;
								copyContext.CurrentSize += readLength;
									// Cancellation is seen only when a notice threshold is
									// crossed. It ends the block loop, then the destination is
									// still recorded and the cancel message is returned.
									if (copyContext.CurrentSize >= copyContext.NoticeSize)
									{
										//判断任务是否取消
										if (copyContext.CurrentTask.TaskStatus == (int)TaskStatus.TaskCanced)
									{
										copyContext.Success = false;
										copyContext.Cancel = true;
										copyContext.ErrorMessage = "Task has been cancelled.";
										result = copyContext.ErrorMessage;
										copyContext.Logs.Add("progress:" + progress);
										fileStream1.Close();
										fileStream2.Close();
										break;
									}

									// The percent never passes 100 - elasticPercent. With
									// elasticPercent 5, a value of 94 becomes 95 and then stays
									// there.
									if (vm.TotalPercent + 1 < 100 - elasticPercent) vm.TotalPercent++;
									else vm.TotalPercent = 100 - elasticPercent;
									progress += string.Format(";{0}%", vm.TotalPercent);
									if (!string.IsNullOrEmpty(copyContext.MigrateAction))
										OnOperationNotice("SetProcess", copyContext.MigrateAction, copyContext.MigrateAction, vm.TotalPercent);
                                    else
                                        OnOperationNotice(action, "downloadFile", "Copying file", vm.TotalPercent);
                                    // Keeps the bytes past the threshold, so a 32 MiB block with a
                                    // 20 MiB NoticeSize carries 12 MiB into the next step.
                                    copyContext.CurrentSize = copyContext.CurrentSize - copyContext.NoticeSize;
								}
								retryTimes = 0;
							} while (readLength == maxLength);
						}
						copyContext.CurrentTask.CopyFiles.Add(destFile);
					}
					break;
				}
				catch (Exception ex)
				{
					if (retryTimes <= 10 && !destFile.ToUpper().EndsWith(".VMRS"))
					{
						retryTimes++;
						copyContext.Logs.Add(string.Format("Copy failed,retry times:{0}, Error:{1}", retryTimes, ex.Message));
                        Thread.Sleep(30000);
                        continue;
                    }

                    // After the retries run out, the failure is recorded in copyContext and its
                    // message is returned.
                    copyContext.Success = false;
                    copyContext.ErrorMessage = "Copy File :'" + sourceFile + "' failed:" + ex.Message;
                    copyContext.Logs.Add("progress:" + progress);
                    return copyContext.ErrorMessage;
                }
            }
            return result;
        }

		private FileStream CreateFileStream(string filePath, FileMode mode, FileAccess access, FileShare share)
		{
			var fs = new FileStream(filePath, mode, access, share);
			return fs;
		}

		/// <summary>
		/// Seeks to an absolute offset before reading, so one stream can serve chunks in any order.
		/// It may read fewer bytes than asked.
		/// </summary>
		private int ReadChunk(FileStream fs, long start, long size, byte[] buff)
		{
			fs.Seek(start, SeekOrigin.Begin);
			return fs.Read(buff, 0, (int)size);
		}

		private void WriteChunk(FileStream fs, long start, byte[] buffer, int size)
		{
			fs.Seek(start, SeekOrigin.Begin);
			fs.Write(buffer, 0, size);
		}

		/// <summary>
		/// Files up to 2 GiB go to CopyFile with the raw paths, which adds its own long-path
		/// prefixes. Larger files are split into 12 MiB chunks, one Task each, written at their own
		/// offsets into a destination sized up front. It returns "" on success or the last
		/// exception or cancel message.
		/// </summary>
		public string CopyFileV2(string sourceFile1, string destFile1, VmMachineInfo vm, CopyContext copyContext, int maxLength = 0,int elasticPercent = 0)
		{
			if (maxLength == 0)
				maxLength = 33554432;
			string sourceFile = GetLongPath(sourceFile1, copyContext.SupportLongPath, false);
			string destFile = GetLongPath(destFile1, copyContext.SupportLongPath, false);

			FileInfo fileInfo = new FileInfo(sourceFile);
			if (fileInfo.Length <= 2L * 1024 * 1024 * 1024)
			{
				fileInfo = null;
				copyContext.Logs.Add("==>use sigle thread<==");
				return CopyFile(sourceFile1, destFile1, vm, copyContext, maxLength, elasticPercent);
			}

			try
			{
				if (File.Exists(destFile))
					File.Delete(destFile);
			}
			catch (Exception ex) { LogManager.Instance.WriteInfo("removeFile", "remove failed before copy:" + ex.Message); }


			#region 相关变量
			// ThreadPool limits are process-wide: twice the processor count, capped at 256, as the
			// maximum, and half that as the minimum. With 8 processors that is 16 and 8.
			long minThreadCount = (System.Environment.ProcessorCount * 2) > 256 ? 256 : (System.Environment.ProcessorCount * 2);
			long maxThreadCount = minThreadCount;
			ThreadPool.SetMaxThreads((int)minThreadCount, (int)maxThreadCount);
			ThreadPool.SetMinThreads((int)(minThreadCount / 2), (int)(maxThreadCount / 2));
			long maxBlockSize = 12582912L;
            long chunkCount = 1L; //当前chunkCount数量
			string ret = string.Empty;


			var stream = new FileStream(sourceFile, FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);

			//窗口缓冲区计算
			if (stream.Length > maxBlockSize)
			{
				// A ceiling division. A 5 GiB file (5,368,709,120 bytes) gives 427 chunks, and the
				// last one holds 8,388,608 bytes.
				chunkCount = (stream.Length + maxBlockSize - 1) / maxBlockSize;
			}

			//计算残留量
			long totalLength = stream.Length;

			var fsWrite = new FileStream(destFile, FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
			// Presizing lets chunks finish in any order and write past the current end.
			fsWrite.SetLength(totalLength);

			var taskList = new List<Task>();
			// Local copies give each pool thread its own read stream. trackAllValues is true so
			// the finally block can close all of them.
			var threadStreamR = new ThreadLocal<FileStream>(() =>
			{
				return CreateFileStream(sourceFile, FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
			}, true);
			string progress = "0%";
			var runBuffs = new Dictionary<int, byte[]>();
			var mtxProgress = new Mutex();
			var mtxRunBuffs = new Mutex();
			var mtxWrite = new Mutex();
			var sourceStreams = new List<FileStream>();
			#endregion

			#region 发布线程
			for (long chunkIndex = 0; chunkIndex < chunkCount && totalLength > 0; chunkIndex++)
			{
				var readSize = totalLength > maxBlockSize ? maxBlockSize : totalLength;
				totalLength -= readSize;
				long blockIndex = chunkIndex;
				FileStream fsSource = null;
				// A remote copy opens one source stream per chunk before any task starts, so 427
				// chunks hold 427 handles until the end.
				if (!mgr.IsLocal)
				{
					fsSource = File.Open(sourceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					sourceStreams.Add(fsSource);
				}
				taskList.Add(Task.Run(() =>
				{
					bool holdsRunBuffs = false;
					bool holdsWrite = false;
					bool holdsProgress = false;
					try
					{
						//判断任务是否取消
						if (copyContext.CurrentTask.TaskStatus == (int)TaskStatus.TaskCanced
						|| copyContext.CurrentTask.TaskStatus == (int)TaskStatus.TaskFaild)
						{
							return;
						}

						int tid = System.Threading.Thread.CurrentThread.ManagedThreadId;
						// One 12 MiB buffer per managed thread id. A thread runs one chunk body at
						// a time, so chunks running at the same time never use the same buffer.
						mtxRunBuffs.WaitOne();
						holdsRunBuffs = true;
						if (!runBuffs.ContainsKey(tid))
						{
							runBuffs.Add(tid, new byte[maxBlockSize]);
						}
						byte[] buff = runBuffs[tid];
						mtxRunBuffs.ReleaseMutex();
						holdsRunBuffs = false;

						int readLength = 0;
						if (mgr.IsLocal)
							readLength = ReadChunk(threadStreamR.Value, blockIndex * maxBlockSize, readSize, buff);
						else
							readLength = ReadChunk(fsSource, blockIndex * maxBlockSize, readSize, buff);
						// A zero-length read marks the whole task failed, which stops any chunks
						// not yet started.
						if (readLength == 0)
						{
							copyContext.CurrentTask.TaskStatus = (int)TaskStatus.TaskFaild;
							copyContext.Logs.Add("Read chunk 0 block.");
							return;
						}
						// fsWrite is shared, so seek and write must run together under the lock.
						mtxWrite.WaitOne();
						holdsWrite = true;
						WriteChunk(fsWrite, blockIndex * maxBlockSize, buff, readLength);
						mtxWrite.ReleaseMutex();
						holdsWrite = false;

						// Same threshold and cap logic as CopyFile, serialized because CurrentSize
						// and TotalPercent are shared.
						mtxProgress.WaitOne();
						holdsProgress = true;
						copyContext.CurrentSize += readLength;
						if (copyContext.CurrentSize >= copyContext.NoticeSize)
						{
							if (vm.TotalPercent + 1 < 100 - elasticPercent) vm.TotalPercent++;
							else vm.TotalPercent = 100 - elasticPercent;
							progress += string.Format(";{0}%", vm.TotalPercent);
							if (!string.IsNullOrEmpty(copyContext.MigrateAction))
								OnOperationNotice("SetProcess", copyContext.MigrateAction, copyContext.MigrateAction, vm.TotalPercent);
                            else
                                OnOperationNotice(action, "downloadFile", "Copying file", vm.TotalPercent);
                            copyContext.CurrentSize = copyContext.CurrentSize - copyContext.NoticeSize;
						}
						mtxProgress.ReleaseMutex();
						holdsProgress = false;
					}
					catch (Exception ex)
					{
						// The hold flags release only the mutexes this thread owns. Mutex is
						// thread-affine, and each acquire/release pair runs inside one synchronous
						// task body.
						if (holdsRunBuffs) mtxRunBuffs.ReleaseMutex();
						if (holdsWrite) mtxWrite.ReleaseMutex();
						if (holdsProgress) mtxProgress.ReleaseMutex();
						copyContext.Logs.Add("Progress:" + progress);
						copyContext.Logs.Add("Copy chunk exception: " + ex.Message);
						copyContext.CurrentTask.TaskStatus = (int)TaskStatus.TaskFaild;
						ret = ex.Message;
					}
				}));
			}
			#endregion

			#region 主线程等待，并释放资源
			try
			{
				try
				{
					// Task bodies catch their own exceptions, so this handler only sees exceptions
					// raised outside them.
					Task.WhenAll(taskList).Wait();
					copyContext.Logs.Add("Progress:" + progress);
				}
				catch (AggregateException aex)
				{
					foreach (var ex in aex.InnerExceptions)
						copyContext.ErrorMessage += "[CopyV2] Caught exception: " + ex.Message;
				}
			}
			finally
			{
				if (!mgr.IsLocal)
				{
					foreach (var sourceStream in sourceStreams)
					{
						try
						{
							sourceStream.Close();
						}
						catch { }
					}
				}
				if (copyContext.CurrentTask.TaskStatus == (int)TaskStatus.TaskCanced)
				{
					copyContext.Success = false;
					copyContext.Cancel = true;
					copyContext.ErrorMessage = "Task has been cancelled.";
					ret = copyContext.ErrorMessage;
				}
				// The destination is recorded even after a failure or cancel.
				copyContext.CurrentTask.CopyFiles.Add(destFile);
				foreach (var threadStream in threadStreamR.Values)
				{
					try
					{
						threadStream.Close();
					}
					catch { }
				}
				threadStreamR.Dispose();
				stream.Close();
				fsWrite.Close();
				copyContext.Logs.Add(string.Format("malloc runBuffs: {0}", runBuffs.Count));
				runBuffs.Clear();
			}
			#endregion

			return ret;
		}
        /// <summary>
        /// Splits on '\r', and Trim strips the '\n' left over from CRLF. Each line must be
        /// "from,to", or value[1] throws. Sort numbers go 100, 200, and so on.
        /// </summary>
        public string SortMergeFile(string cs)
        {
            var files = new List<MergeSort>();
            
            int i = 0;
            foreach (string item in cs.Split('\r'))
            {
                if(string.IsNullOrEmpty(item) || string.IsNullOrEmpty(item.Trim()))
                {
                    continue;
                }
                var value = item.Trim().Split(',');

                i = i + 100;
                MergeSort ms = new MergeSort() { Sort = i, From = value[0], To = value[1] };
                files.Add(ms);
            }
            return SortMergeFile(files);
        }
		/// <summary>
		/// Entries are used as given, without trimming.
		/// </summary>
		public string SortMergeFile(string[] cs)
		{
			var files = new List<MergeSort>();

			int i = 0;
			foreach (var value in cs)
			{
				if(string.IsNullOrEmpty(value))
                {
					continue;
                }
				string[] item = value.Split(',');

				i = i + 100;
				MergeSort ms = new MergeSort() { Sort = i, From = item[0], To = item[1] };
				files.Add(ms);
			}
			return SortMergeFile(files);
		}
		/// <summary>
		/// Joins pairs into chains. Input "b,c", "a,b", "c,d" first yields [a,b], [b,c], then
		/// [c,d], and the later pairs are skipped because their From is already placed. Output is
		/// one "from,to" line per pair. A cycle such as "a,b" plus "b,a" makes the recursion never
		/// end.
		/// </summary>
		private string SortMergeFile(List<MergeSort> files)
        {
            var last = new List<MergeSort>();
            for(int i = 0;i < files.Count;i++)
            {
                if (last.Exists(r => r.From == files[i].From))
                    continue;

                var pares = new List<MergeSort>();
                pares.Add(files[i]);
                //往父菜单查
                FindChild(pares, files, files[i].From);

                //往子菜单查
                FindParent(pares, files, files[i].To);

                foreach (var p in pares) last.Add(p);
            }

            var rtn = new StringBuilder();
            foreach (var l in last) rtn.AppendLine(l.From + "," + l.To);
            return rtn.ToString();
        }

        /// <summary>
        /// Walks backwards, putting the pair whose To equals this From in front of the list.
        /// </summary>
        private void FindChild(List<MergeSort> sorts, List<MergeSort> allFiles, string from)
        {
            MergeSort parent = allFiles.Find(f => f.To == from);
            if (parent != null)
            {
                sorts.Insert(0, parent);
                FindChild(sorts, allFiles, parent.From);
            }
        }

        /// <summary>
        /// Walks forwards, appending the pair whose From equals this To.
        /// </summary>
        private void FindParent(List<MergeSort> sorts, List<MergeSort> allFiles, string to)
        {
            MergeSort child = allFiles.Find(f => f.From == to);

            if (child != null)
            {
                sorts.Add(child);
                FindParent(sorts, allFiles, child.To);
            }
        }

		/// <summary>
		/// Finds disks in the backup config whose base name is no longer attached to the VM, and
		/// deletes their files under "Virtual Hard Disks" of the mounted backup. If pc.txt exists,
		/// their lines are also removed from it.
		/// </summary>
		internal void CheckUninstallDisk(List<PSHardDiskDrive> curDisks, BackupVmConfig bakConfig, string mountPoint)
		{
			var __ListCur = new List<string>();
			foreach (var disk in curDisks)
			{
				__ListCur.Add(GetAVHDXBaseName(disk.Path).ToLower());
			}
			var __ListBak = new List<string>();
			foreach (var disk in bakConfig.DiskInfos)
			{
				string dName = GetAVHDXBaseName(disk.Path).ToLower();
				if (__ListCur.Contains(dName))
					continue;
				else __ListBak.Add(dName);
			}
			if (__ListBak.Count == 0) return;

			//判断是否有pc.txt
			var pcFile = mountPoint + Sep + "pc.txt";
			if (!File.Exists(pcFile))
			{
				//判断是否为单硬盘vm
				var checkdir = mountPoint + Sep + "Virtual Machines1";
				// Without pc.txt, a "Virtual Machines1" directory stops the cleanup before
				// anything is deleted.
				if (Directory.Exists(checkdir)) return;
				foreach (var bakDName in __ListBak)
				{
					var path = mountPoint + "\\Virtual Hard Disks\\" + bakDName;
					if (File.Exists(path))
						File.Delete(path);
				}
				return;
			}
			var contents = File.ReadAllLines(pcFile).ToList<string>();
			//拿出一个卸载的硬盘移除对应关系，删除Path
			foreach (var bakDName in __ListBak)
			{
				// Runs backwards so RemoveAt doesn't skip lines. Each line is "file;...;flag",
				// matched on the base name of its first field.
				for (int i = contents.Count - 1; i >= 0; i--)
				{
					if (string.IsNullOrEmpty(contents[i]))
						continue;
					var cc = contents[i].Split(';');
					if (string.IsNullOrEmpty(cc[0]))
						continue;

					var baseName = GetAVHDXBaseName(cc[0]).ToLower();

					if (bakDName == baseName)
					{
						contents.RemoveAt(i);
						string newDName = cc[0];
						if (cc.Length >= 3)
						{
							// A third field of "1" maps .avhdx or .avhd to the .vhdx name before
							// deleting.
							if (cc[2] == "1")
								newDName = newDName.Replace(".avhdx", ".vhdx").Replace(".avhd", ".vhdx");
						}
						var path = mountPoint + "\\Virtual Hard Disks\\" + newDName;
						if (File.Exists(path))
							File.Delete(path);
					}
				}

				var dPath = mountPoint + "\\Virtual Hard Disks\\" + bakDName;
				if (File.Exists(dPath))
					File.Delete(dPath);
			}

			// Rewrites pc.txt in full with the lines that remain, empty lines included.
			var writer = new StreamWriter(pcFile, false);
			foreach (var line in contents)
			{
				writer.WriteLine(line);
			}
			writer.Close();
		}
	}
}
