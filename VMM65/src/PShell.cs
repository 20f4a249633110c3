using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace VMM65
{
    /// <summary>
    /// Shell helpers of the operators: the local folder of an NFS share of this machine, directory
    /// links, free space of a backup path and this machine's addresses. On Windows the links are
    /// mklink /d links; on Linux symbolic links, and the NFS shares are the exports in /etc/exports
    /// (a share is named by the last segment of its exported folder).
    /// </summary>
    public static class PShell
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string linkpath);

        public static string ExportsFile = "/etc/exports";

        private static bool IsUnix
        {
            get { return Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX; }
        }

        /// <summary>
        /// share is "name[\sub...]" (the part of an NFS path after its host). Returns the local folder
        /// it names, with shareName set to the share's name, or "Error:..." when this machine exports
        /// no share of that name.
        /// </summary>
        public static string GetNfsLocalPath(string share, out string shareName)
        {
            string[] parts = share.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            shareName = parts.Length == 0 ? "" : parts[0];
            if (parts.Length == 0)
                return "Error: empty nfs share";
            try
            {
                string name = shareName;
                string export = File.Exists(ExportsFile)
                    ? File.ReadAllLines(ExportsFile)
                        .Select(l => l.Trim())
                        .Where(l => l.Length > 0 && !l.StartsWith("#"))
                        .Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim('"'))
                        .FirstOrDefault(p => p.TrimEnd('/').Split('/').Last() == name)
                    : null;
                if (export == null)
                    return "Error: no nfs share named " + name;
                string sep = IsUnix ? "/" : "\\";
                return export.TrimEnd('/', '\\') + (parts.Length > 1 ? sep + string.Join(sep, parts.Skip(1)) : "");
            }
            catch (Exception ex)
            {
                return "Error:" + ex.Message;
            }
        }

        /// <summary>
        /// Links "&lt;drive of the program&gt;DORTAVIK NFS Mount\name" (Linux: under the program folder) to
        /// target and returns the link's path, or "" when it cannot be made.
        /// </summary>
        public static string SetMkLink(string target, string name)
        {
            string root = IsUnix
                ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DORTAVIK NFS Mount")
                : AppDomain.CurrentDomain.BaseDirectory.Substring(0, 3) + "DORTAVIK NFS Mount";
            try
            {
                Directory.CreateDirectory(root);
                string link = Path.Combine(root, name);
                string err = CreateLink(link, target);
                return string.IsNullOrEmpty(err) ? link : "";
            }
            catch (Exception ex)
            {
                CLog.WriteLine("mklink failed:" + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Makes link a directory link to target (an existing link is replaced). Returns "" on
        /// success, the error text otherwise.
        /// </summary>
        public static string CreateLink(string link, string target)
        {
            try
            {
                if (Directory.Exists(link) || File.Exists(link))
                {
                    if ((File.GetAttributes(link) & FileAttributes.ReparsePoint) == 0)
                        return "link path exists and is not a link: " + link;
                    File.Delete(link);
                }
                if (IsUnix)
                {
                    if (symlink(target, link) != 0)
                        return "symlink failed, errno " + Marshal.GetLastWin32Error();
                    return "";
                }
                var p = Process.Start(new ProcessStartInfo("cmd.exe", "/c mklink /d \"" + link + "\" \"" + target + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                });
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode == 0 ? "" : error;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Free bytes of the volume holding path, or -1 when they cannot be found.
        /// </summary>
        public static double CheckNetworkPathSpace(string path)
        {
            try
            {
                string full = Path.GetFullPath(path);
                DriveInfo drive = DriveInfo.GetDrives()
                    .Where(d => full.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(d => d.Name.Length)
                    .FirstOrDefault();
                return drive == null ? -1 : drive.AvailableFreeSpace;
            }
            catch (Exception ex)
            {
                CLog.WriteLine("check path space failed:" + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// The IPv4 addresses of this machine's working network interfaces.
        /// </summary>
        public static List<string> GetMainIpAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString())
                .Distinct()
                .ToList();
        }
    }
}
