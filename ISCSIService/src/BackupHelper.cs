using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WELBELOR.HyperV.Common;
using AddTargetRequest = WELBELOR.HyperV.Common.AddTargetReq;

namespace ISCSIService
{
    /// <summary>
    /// Builds the image file of a "CB:", "CR:" or "CI:" request on the backup share (BaseSharePath):
    /// "CB:&lt;image&gt;;&lt;parent&gt;" the image of a new backup point ("&lt;BackupPath&gt;\&lt;time&gt; FULL|INCR"): an empty image
    /// with one partition when no parent is given, else a differencing image on the parent point; 1111 when the
    /// parent cannot take a child, so that the caller backs up in full.
    /// "CR:&lt;image&gt;" / "CI:&lt;image&gt;" a differencing image on the backup point's image, beside it, which a restore or an
    /// instant recovery runs on, so that the point stays as it was; it goes with the target.
    /// </summary>
    internal class BackupHelper
    {
        private const int INC_TO_FULL = 1111;

        private AddTargetRequest input;

        public List<string> logs = new List<string>();

        public BackupHelper(AddTargetRequest input)
        {
            this.input = input;
        }

        /// <summary>
        /// Error code (0 when built), the image path or the error text, and the free space (bytes) where it lies.
        /// </summary>
        public Tuple<int, string, double> CreateBackupFile()
        {
            string type = input.Path.Substring(0, 3);
            string[] paths = input.Path.Substring(3).Split(';');
            string image = paths[0];
            string connRe = ShareManager.Instance.ConnectTo(input.BaseSharePath, input.UserName, input.Password);
            if (connRe != "0")
            {
                return new Tuple<int, string, double>((int)ErrCodes.Common4066, "connect to share failed." + connRe + ";" + input.BaseSharePath, 0);
            }
            double diskSpace = 0;
            Tuple<int, string> result;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(image));
                diskSpace = GetFreeSpace(image);
                result = type == "CB:" ? CreateBackupImage(image, paths.Length > 1 ? paths[1] : "") : CreateMountImage(image);
            }
            catch (Exception ex)
            {
                result = new Tuple<int, string>((int)ErrCodes.Err4019, "create image " + image + " failed:" + ex.Message);
            }
            if (result.Item1 != 0)
            {
                logs.Add(result.Item2);
                ShareManager.Instance.Disconnect(input.BaseSharePath);
            }
            return new Tuple<int, string, double>(result.Item1, result.Item2, diskSpace);
        }

        private Tuple<int, string> CreateBackupImage(string image, string parent)
        {
            if (string.IsNullOrEmpty(parent))
            {
                var retCr = VMCommon.VHDHelper.CreateFull(image, "", logs);
                if (retCr.Item1 != 0)
                {
                    return new Tuple<int, string>((int)ErrCodes.Err4019, "create full image " + image + " failed:" + retCr.Item2);
                }
                logs.Add("full image:" + image);
                return new Tuple<int, string>(0, image);
            }
            uint errCode = 0;
            VMCommon.VHDHelper.Create(image, parent, 3, 0, ref errCode);
            if (!File.Exists(image))
            {
                logs.Add(string.Format("create inc image {0} on {1} failed,error:{2}", image, parent, errCode));
                // the parent is missing or can not take a child: the point is backed up in full
                if (errCode == 0xC03A000D || errCode == 0xC03A0019 || errCode == 0x2)
                {
                    return new Tuple<int, string>(INC_TO_FULL, "parent image " + parent + " can not be used, back up in full.");
                }
                return new Tuple<int, string>((int)ErrCodes.Err4019, "create inc image " + image + " failed:" + errCode);
            }
            logs.Add("inc image:" + image + " on " + parent);
            return new Tuple<int, string>(0, image);
        }

        private Tuple<int, string> CreateMountImage(string image)
        {
            if (!File.Exists(image))
            {
                return new Tuple<int, string>((int)ErrCodes.Err4106, "backup image " + image + " not found.");
            }
            string mountImage = image + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".vhdx";
            uint errCode = 0;
            if (!VMCommon.VHDHelper.Create(mountImage, image, 3, 0, ref errCode))
            {
                return new Tuple<int, string>((int)ErrCodes.Err4018, "create image " + mountImage + " on " + image + " failed:" + errCode);
            }
            logs.Add("mount image:" + mountImage + " on " + image);
            return new Tuple<int, string>(0, mountImage);
        }

        /// <summary>
        /// Free bytes of the drive the file lies on (0 when no drive holds it, as a network path).
        /// </summary>
        private static double GetFreeSpace(string path)
        {
            string full = Path.GetFullPath(path);
            DriveInfo drive = DriveInfo.GetDrives().Where(d => d.IsReady && full.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.Name.Length).FirstOrDefault();
            return drive == null ? 0 : drive.AvailableFreeSpace;
        }
    }
}
