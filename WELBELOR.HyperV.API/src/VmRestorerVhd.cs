using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WELBELOR.HyperV.Common;

namespace WELBELOR.HyperV.API
{
    /// <summary>
    /// Restore from a store of VHDX images (what VmExporterV4 writes: one image "&lt;BackupTime&gt; FULL|INCR" per backup
    /// point, each incremental image a child of the one before). The image of the chosen point is mounted, which
    /// shows the whole backup as of that point in one folder, and VmRestorerV4 restores from that folder.
    /// </summary>
    public class VmRestorerVhd : BackupBase, IVmRestorer
    {
        protected HyperVManager mgr;

        protected RestoreContext Context;

        protected List<string> logs = null;

        public VmRestorerVhd(RestoreContext context, HyperVManager mgr)
            : base(context, "Restore", mgr)
        {
            this.Context = context;
            this.mgr = mgr;
            this.logs = context.Logs ?? new List<string>();
        }

        public Tuple<int, string> ImportVM(VmMachineInfo vm)
        {
            string image = GetPointImage();
            if (image == null)
                return WelbelorEnum.GetErrorCode(ErrCodes.NAS_BACKUP_NOT_FOUND, "[RestoreVhd] backup image not found in:" + Context.BackupFileFullFolder);
            string mountPoint = GetMountPoint("res");
            var mnt = MountImage(image, mountPoint);
            if (mnt.Item1 != 0)
                return mnt;
            try
            {
                // The mounted image is a folder of the Hyper-V host itself.
                Context.BackupFileFullFolder = mountPoint;
                Context.LocationType = BackupLocationType.LocalHypervsior;
                var point = Context.BackupFileList.OrderBy(bf => bf.LastWriteTime).Last();
                point.Name = "";
                point.StartPath = mountPoint;
                Context.BackupFileList = new List<RestoreFileInfo>() { point };
                var restorer = new VmRestorerV4(Context, mgr);
                restorer.OperationNotice += (s, e) => OnOperationNotice(e.VmId, e.VmName, e.Action, e.Step, e.Message, e.CompletePercent);
                return restorer.ImportVM(vm);
            }
            finally
            {
                int err = 0;
                if (!VMCommon.VHDHelper.Unmount(image, ref err))
                    logs.Add("unmount " + image + " failed:" + err);
            }
        }

        public Tuple<int, string> Migrate(VmMachineInfo vm, HyperVManager detMmanger)
        {
            return new Tuple<int, string>(-1, "not support.");
        }

        /// <summary>The image file of the newest backup point in the list (null when it is missing).</summary>
        protected string GetPointImage()
        {
            if (Context.BackupFileList == null || Context.BackupFileList.Count == 0)
                return null;
            var point = Context.BackupFileList.OrderBy(bf => bf.LastWriteTime).Last();
            string image = Path.Combine(FormatPath(point.StartPath ?? Context.BackupFileFullFolder), point.Name);
            logs.Add("point image:" + image);
            return File.Exists(image) ? image : null;
        }

        /// <summary>An empty folder for a mount, under the program's data folder: &lt;kind&gt;\&lt;vmid&gt;_&lt;task&gt;.</summary>
        protected string GetMountPoint(string kind)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DORTAVIK Cyber Backup", kind, Context.VMId + "_" + Context.iTaskID);
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            return dir;
        }

        protected Tuple<int, string> MountImage(string image, string mountPoint)
        {
            uint err = 0;
            if (!VMCommon.VHDHelper.Mount(image, 3, mountPoint, ref err))
                return WelbelorEnum.GetErrorCode(ErrCodes.MountDiskFailed, "[RestoreVhd] mount " + image + " failed:" + err);
            logs.Add("mnt==>" + mountPoint);
            return new Tuple<int, string>(0, "");
        }
    }
}
