// Stand-in for VMCommon.VHDHelper (see VHDHelper.cs): the overloads VMM65 calls, over the same Hyper-V
// stand-in calls. Mount2 attaches the image at a folder of its own under the temp folder and returns that folder,
// with a trailing separator as a volume path has, as the mount point.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace VMCommon
{
    public static partial class VHDHelper
    {
        public static void VHDSetTraceID(string traceId)
        {
        }

        public static Tuple<int, string, List<string>> CreateFull(string path, string templatePath)
        {
            var logs = new List<string>();
            Tuple<int, string> r = CreateFull(path, templatePath, logs);
            return new Tuple<int, string, List<string>>(r.Item1, r.Item2, logs);
        }

        public static bool Create(string path, string parentPath, uint flags, int type, ref uint errorCode)
        {
            return Create(path, parentPath, (int)flags, type, ref errorCode);
        }

        /// <summary>Attaches the image at folder; the folder, or "Error:..".</summary>
        public static string Mount(string path, string folder, bool readWrite)
        {
            uint errorCode = 0;
            return Mount(path, 0, folder, ref errorCode) ? folder : "Error:" + errorCode;
        }

        public static bool MountPA(string path, int type, string folder, ref uint errorCode)
        {
            return Mount(path, type, folder, ref errorCode);
        }

        public static bool Mount2(string path, uint flags, StringBuilder mountPoint, ref uint errorCode)
        {
            string folder = Path.Combine(Path.GetTempPath(), "vhd-mount", Path.GetFileNameWithoutExtension(path) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            if (!Mount(path, 0, folder, ref errorCode))
                return false;
            mountPoint.Append(folder + Path.DirectorySeparatorChar);
            return true;
        }
    }
}
