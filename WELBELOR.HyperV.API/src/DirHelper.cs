using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WELBELOR.HyperV.API
{
    /// <summary>
    /// Folders of the backup store: creation, and long paths cut to a short base (a drive letter mapped to the
    /// base when asked).
    /// </summary>
    public static class DirHelper
    {
        public const int MaxShortPath = 248;

        /// <summary>Item1 0 on success, Item2 the message, Item3 the folder.</summary>
        public static Tuple<int, string, string> CreateDirectory(string path, List<string> logs)
        {
            try
            {
                Directory.CreateDirectory(path);
                return new Tuple<int, string, string>(0, "success.", path);
            }
            catch (Exception ex)
            {
                logs.Add("create directory " + path + " failed:" + ex.Message);
                return new Tuple<int, string, string>(4007, ex.Message, path);
            }
        }

        /// <summary>The longest leading folder of the path that is shorter than 248 characters.</summary>
        public static string GetShortPath(string longPath, List<string> logs)
        {
            return GetBase(longPath, MaxShortPath);
        }

        /// <summary>
        /// Maps the leading folder of the path to a free drive letter so that the path becomes shorter than
        /// maxLen. Item1 0 on success, Item2 the message, Item3 the mapped path, Item4 the letters used ("X,Y").
        /// </summary>
        public static Tuple<int, string, string, string> GetMappingDirectory(string path, List<string> logs, int maxLen, string user, string pwd)
        {
            string basePath = GetBase(path, maxLen);
            var used = Directory.GetLogicalDrives().Select(d => char.ToUpper(d[0])).ToList();
            char letter = Enumerable.Range('G', 20).Select(c => (char)c).Reverse().FirstOrDefault(c => !used.Contains(c));
            if (letter == default(char))
                return new Tuple<int, string, string, string>(4068, "no free drive letter", path, "");
            var ret = WmiHelper.Instance.MappingSubDrive(WmiHelper.Instance.GetScope(), letter.ToString(), basePath);
            logs.Add("mapping " + letter + ": to " + basePath + ":" + ret.Item2);
            if (!ret.Item1)
                return new Tuple<int, string, string, string>(4068, ret.Item2, path, letter.ToString());
            return new Tuple<int, string, string, string>(0, "success.", letter + ":" + path.Substring(basePath.Length), letter.ToString());
        }

        private static string GetBase(string path, int maxLen)
        {
            string basePath = path.TrimEnd('\\');
            while (basePath.Length >= maxLen && basePath.LastIndexOf('\\') > 0)
                basePath = basePath.Substring(0, basePath.LastIndexOf('\\'));
            return basePath;
        }
    }

    /// <summary>
    /// Drive letters mapped to folders (subst), released when a task ends.
    /// </summary>
    public class DriveHelper
    {
        public static DriveHelper Instance { get; } = new DriveHelper();

        public void UnmappingSubDrive(string letter, List<string> logs)
        {
            if (string.IsNullOrEmpty(letter))
                return;
            if (!WmiHelper.Instance.UnmappingSubDrive(null, letter))
                logs.Add("unmapping " + letter + " failed");
        }
    }
}
