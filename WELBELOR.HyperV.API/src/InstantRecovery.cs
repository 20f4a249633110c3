/*
 * ImportVM finds the backup point's image and creates the differencing disk and the work folders
 * for it. It mounts that disk and records the mount, then reads the backup's cfg.txt from the
 * mount. GetDisks then relinks each drive's chain inside the mount, and ImportVM builds the VM
 * from the result through PowerShell. The VM boots from the first drive, the other drives are
 * attached after it, and the VM is powered on when the context asks for it. Every path returns a
 * Tuple<int, string>, with 0 meaning success and any other value an error code plus its message.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WELBELOR.HyperV.Common;

namespace WELBELOR.HyperV.API
{
    /// <summary>
    /// Instant recovery: a VM is started straight from a backup point of an image store, without copying its
    /// disks. The work folder &lt;TargetFolderPath&gt;\&lt;NewVMName&gt; holds storage\&lt;vmid&gt;.vhdx, a differencing image
    /// on the point's image (what the VM writes stays out of the backup), mounted at mnt; the VM runs from the
    /// disks in mnt\Virtual Hard Disks. The mount is recorded in InstantCache, from which HostManager.DeleteInstantVM
    /// removes it again.
    /// </summary>
    public class InstantRecovery : VmRestorerVhd, IVmRestorer
    {
        /// <summary>
        /// This is the same context object passed to the base class, kept with its derived type so
        /// that PowerOn and Network can be read.
        /// </summary>
        private FastRestoreContext FastContext;

        public InstantRecovery(FastRestoreContext context, HyperVManager mgr)
            : base(context, mgr)
        {
            this.FastContext = context;
        }

        /// <summary>
        /// The new modifier hides the base method. A call made through a VmRestorerVhd reference
        /// runs the base version, not this one.
        /// </summary>
        public new Tuple<int, string> ImportVM(VmMachineInfo vm)
        {
            string image = GetPointImage();
            // Returning at this point leaves nothing behind, because no folder or file has been
            // created yet.
            if (image == null)
                return WelbelorEnum.GetErrorCode(ErrCodes.NAS_BACKUP_NOT_FOUND, "[Instant] backup image not found in:" + Context.BackupFileFullFolder);
            if (string.IsNullOrEmpty(Context.NewVMName))
                Context.NewVMName = vm.Name + "-" + DateTime.Now.ToString("MMddHHmmss");
            string target = string.IsNullOrEmpty(Context.TargetFolderPath) ? mgr.GetVMHost().VirtualMachinePath : FormatPath(Context.TargetFolderPath);
            string workDir = Path.Combine(target, Context.NewVMName);
            string storage = Path.Combine(workDir, "storage");
            string mountPoint = Path.Combine(workDir, "mnt");
            string mountFile = Path.Combine(storage, Context.VMId + ".vhdx");
            OnOperationNotice("InstantRec", "Init", "mount backup point", 10);
            try
            {
                Directory.CreateDirectory(storage);
                Directory.CreateDirectory(mountPoint);
                uint err = 0;
                // Creates mountFile with the point's image as its parent, so the VM writes into
                // this file and not into the backup. On failure, err holds the code that goes into
                // the message.
                if (!VMCommon.VHDHelper.Create(mountFile, image, 3, 0, ref err))
                    return WelbelorEnum.GetErrorCode(ErrCodes.MountDiskFailed, "[Instant] create " + mountFile + " failed:" + err);
                var mnt = MountImage(mountFile, mountPoint);
                // A failed mount is returned unchanged. The folders and vhdx already created stay
                // on disk.
                if (mnt.Item1 != 0)
                    return mnt;
                // The mount is recorded before the VM exists, so that DeleteInstantVM can still
                // find it if a later step fails. A cache error is only logged and the recovery
                // goes on.
                string cacheErr = InstantCache.AddCache(new InstantCache() { VmID = Context.VMId, MountPoint = mountPoint, MountFile = mountFile, TaskID = Context.iTaskID, PowerOn = FastContext.PowerOn });
                if (!string.IsNullOrEmpty(cacheErr))
                    logs.Add("add instant cache failed:" + cacheErr);

                // A missing or unreadable cfg.txt throws. The catch below turns that into
                // RestoreFailed.
                var cfg = JsonConvert.DeserializeObject<BackupVmConfig>(File.ReadAllText(Path.Combine(mountPoint, "cfg.txt")));
                var disks = GetDisks(cfg, Path.Combine(mountPoint, Constants.FN_HardDisk));
                if (disks.Count == 0)
                    return WelbelorEnum.GetErrorCode(ErrCodes.NAS_BACKUP_FILE_MISS, "[Instant] no disk in backup point:" + image);
                OnOperationNotice("InstantRec", "CreateVM", "create vm", 50);

                // A MemorySize of 0 or less falls back to the backed-up VM's startup memory.
                long memory = Context.MemorySize > 0 ? Context.MemorySize : cfg.MemoryStartup;
                // The first disk in controller order is the one New-VM attaches. A Generation of 0
                // in the config becomes 1.
                string cmd = string.Format("New-VM -VHDPath \"{0}\" -Generation {1} -MemoryStartupBytes {2} -Name \"{3}\" -Path \"{4}\"",
                    disks[0].Item2, cfg.Generation == 0 ? 1 : cfg.Generation, memory, Context.NewVMName, workDir);
                if (FastContext.Network != null && !string.IsNullOrEmpty(cfg.SwitchName))
                    cmd += " -SwitchName '" + cfg.SwitchName.Replace("'", "''") + "'";
                string newId = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmd, true);
                // The command's output is taken as the new VM's id. Empty output, or output
                // starting with "Error:", counts as failure.
                if (string.IsNullOrEmpty(newId) || newId.StartsWith("Error:"))
                    return WelbelorEnum.GetErrorCode(ErrCodes.ERR_RESTORE_NEWVM_FAILED, "[Instant] new vm failed:" + newId);
                Context.NewVMID = newId;
                vm.VmID = newId;
                InstantCache.AddCache(new InstantCache() { VmID = newId, PowerOn = FastContext.PowerOn }, Context.VMId);

                // The count is sockets times cores, with a 0 treated as 1. For example Cpus 2 and
                // CpuCores 0 give 2, and both 0 give cfg.ProcessorCount.
                int cpus = (Context.Cpus == 0 ? 1 : Context.Cpus) * (Context.CpuCores == 0 ? 1 : Context.CpuCores);
                if (Context.Cpus == 0 && Context.CpuCores == 0)
                    cpus = (int)cfg.ProcessorCount;
                // The output of Set-VMProcessor, and of Add-VMHardDiskDrive below, is not checked.
                PSHelper.ExecuteCommandWithProcess(Context.Connect, string.Format("Set-VMProcessor -VMName \"{0}\" -Count {1}", Context.NewVMName, cpus));
                // Skip(1) leaves out the boot disk, which New-VM already attached.
                foreach (var disk in disks.Skip(1))
                    PSHelper.ExecuteCommandWithProcess(Context.Connect, string.Format("Add-VMHardDiskDrive -VmName \"{0}\" -ControllerType '{1}' -ControllerNumber '{2}' -ControllerLocation '{3}' -Path \"{4}\"",
                        Context.NewVMName, disk.Item1.ControllerType, disk.Item1.ControllerNumber, disk.Item1.ControllerLocation, disk.Item2));
                if (FastContext.PowerOn)
                {
                    OnOperationNotice("InstantRec", "PowerOn", "power on vm", 90);
                    string ret = PSHelper.ExecuteCommandWithProcess(Context.Connect, string.Format("$vm=Get-VM -ID {0};Start-VM -VM $vm", newId));
                    // Any output from Start-VM counts as failure. The VM that was created stays in
                    // place.
                    if (!string.IsNullOrEmpty(ret))
                        return WelbelorEnum.GetErrorCode(ErrCodes.VM_PARAM_ERROR_POWERON_FAILED, "[Instant] power on failed:" + ret);
                }
                OnOperationNotice("InstantRec", "FinishTask", "instant recovery success", 100);
                return new Tuple<int, string>(0, "instant recovery success");
            }
            catch (Exception ex)
            {
                logs.Add("instant recovery failed:" + ex.Message);
                // The mount and the cache entries made before the exception remain, for
                // DeleteInstantVM to remove.
                return WelbelorEnum.GetErrorCode(ErrCodes.RestoreFailed, "[Instant] instant recovery ex:" + ex.Message);
            }
        }

        /// <summary>
        /// The drives of the backed-up VM in controller order, each with the disk it runs from in the mounted point:
        /// the file it used when backed up (the head of its chain, Sort 0), with the chain's parents relinked inside
        /// the mount.
        /// </summary>
        private List<Tuple<VmVHDisk, string>> GetDisks(BackupVmConfig cfg, string diskDir)
        {
            var disks = new List<Tuple<VmVHDisk, string>>();
            var chains = cfg.DiskChains ?? new List<DiskChain>();
            // Sorting by controller type, number and location puts the drive in the lowest slot
            // first, and ImportVM boots from that one.
            foreach (var info in (cfg.DiskInfos ?? new List<VmVHDisk>()).OrderBy(d => d.ControllerType).ThenBy(d => d.ControllerNumber).ThenBy(d => d.ControllerLocation))
            {
                // The drive's own file is matched to its chain entry by exact string equality of
                // Path.
                var head = chains.FirstOrDefault(c => c.Path == info.Path);
                // Sorting by Sort in descending order walks from the base toward the head. With
                // base Sort 2, a Sort 1 and b Sort 0, the order is base, a, b.
                var chain = head == null ? new List<DiskChain>() : chains.Where(c => c.DiskIndex == head.DiskIndex).OrderByDescending(c => c.Sort).ToList();
                string top = null;
                foreach (var link in chain)
                {
                    string file = Path.Combine(diskDir, GetFileLastName(link.Path, false));
                    // A link whose file is absent from the mount is skipped. The next existing
                    // link is then parented to the last one found.
                    if (!File.Exists(file))
                        continue;
                    if (top != null)
                        PSHelper.ExecuteCommandWithProcess(Context.Connect, string.Format("Set-VHD -path \"{0}\" -ParentPath \"{1}\" -IgnoreIdMismatch", file, top));
                    top = file;
                }
                if (top == null)
                    top = Path.Combine(diskDir, GetFileLastName(info.Path, false));
                if (File.Exists(top))
                    disks.Add(new Tuple<VmVHDisk, string>(info, top));
            }
            return disks;
        }
    }
}
