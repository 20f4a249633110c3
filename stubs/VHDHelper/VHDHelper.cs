// Stand-in for VMCommon.VHDHelper, the vendor's wrapper around the Windows virtual-disk API
// (CreateVirtualDisk / OpenVirtualDisk / AttachVirtualDisk / DetachVirtualDisk). The disk files and the attached
// disks live in the Hyper-V stand-in's host state, so each call goes through its cmdlets (New-VHD, Mount-VHD,
// Add-PartitionAccessPath, Dismount-VHD) in a PowerShell runspace.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace VMCommon
{
    public static partial class VHDHelper
    {
        const int ERROR_FILE_NOT_FOUND = 2;
        const int ERROR_GEN_FAILURE = 31;

        const uint ERROR_FILE_EXISTS = 80;

        /// <summary>
        /// Creates an empty dynamic VHDX image with one formatted partition (the container a full backup is
        /// written into). Item1 is a Win32 code (0 on success), Item2 the message.
        /// </summary>
        public static Tuple<int, string> CreateFull(string path, string templatePath, List<string> logs)
        {
            if (File.Exists(path))
                return new Tuple<int, string>((int)ERROR_FILE_EXISTS, "The file exists: " + path);
            string err = Run("$p='" + Quote(path) + "';New-VHD -Path $p -SizeBytes 2TB -Dynamic | Out-Null;" +
                "$h=Read-StandInVhdHeader $p;$h.Partitions=@(@{PartitionNumber=1;Size=$h.Size});Write-StandInVhd $p $h $null");
            if (logs != null && err != null)
                logs.Add("create " + path + " failed:" + err);
            return new Tuple<int, string>(err == null ? 0 : ERROR_GEN_FAILURE, err ?? "success");
        }

        /// <summary>Creates a differencing image on the parent; errorCode 2 when the parent is missing.</summary>
        public static bool Create(string path, string parentPath, int type, int flags, ref uint errorCode)
        {
            if (!File.Exists(parentPath))
            {
                errorCode = ERROR_FILE_NOT_FOUND;
                return false;
            }
            string err = Run("New-VHD -Path '" + Quote(path) + "' -ParentPath '" + Quote(parentPath) + "' -Differencing | Out-Null");
            errorCode = err == null ? 0u : ERROR_GEN_FAILURE;
            return err == null;
        }

        /// <summary>Attaches the image and makes its first partition reachable at the folder.</summary>
        public static bool Mount(string path, int type, string folder, ref uint errorCode)
        {
            if (!File.Exists(path))
            {
                errorCode = ERROR_FILE_NOT_FOUND;
                return false;
            }
            Directory.CreateDirectory(folder);
            string err = Run("$d=Mount-VHD -Path '" + Quote(path) + "' -NoDriveLetter -Passthru;" +
                "Get-Partition -DiskNumber $d.DiskNumber | Select-Object -First 1 | Add-PartitionAccessPath -AccessPath '" + Quote(Path.GetFullPath(folder)) + "'");
            errorCode = err == null ? 0u : ERROR_GEN_FAILURE;
            return err == null;
        }

        private static string Quote(string s)
        {
            return s.Replace("'", "''");
        }

        /// <summary>Runs the script; the first error, or null.</summary>
        private static string Run(string script)
        {
            using (Runspace runspace = RunspaceFactory.CreateRunspace())
            {
                runspace.Open();
                using (PowerShell ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    ps.AddScript(script);
                    try
                    {
                        ps.Invoke();
                        return ps.Streams.Error.Count > 0 ? ps.Streams.Error[0].ToString() : null;
                    }
                    catch (RuntimeException ex)
                    {
                        return ex.Message;
                    }
                }
            }
        }

        /// <summary>Detaches the virtual disk file; errorCode is a Win32 code (0 on success).</summary>
        public static bool Unmount(string path, ref int errorCode)
        {
            if (!File.Exists(path))
            {
                errorCode = ERROR_FILE_NOT_FOUND;
                return false;
            }
            using (Runspace runspace = RunspaceFactory.CreateRunspace())
            {
                runspace.Open();
                using (PowerShell ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    ps.AddScript("Dismount-VHD -Path '" + path.Replace("'", "''") + "'");
                    try
                    {
                        ps.Invoke();
                        errorCode = ps.Streams.Error.Count > 0 ? ERROR_GEN_FAILURE : 0;
                    }
                    catch (RuntimeException)
                    {
                        errorCode = ERROR_GEN_FAILURE;
                    }
                }
                runspace.Close();
            }
            return errorCode == 0;
        }

        /// <summary>
        /// Attaches the virtual disk file with no drive letters; diskIndex gets the number of the disk it is attached
        /// as, loadId the Win32 code when it fails.
        /// </summary>
        public static bool MountPA2(string path, bool readOnly, ref int diskIndex, ref int loadId)
        {
            if (!File.Exists(path))
            {
                loadId = ERROR_FILE_NOT_FOUND;
                return false;
            }
            using (Runspace runspace = RunspaceFactory.CreateRunspace())
            {
                runspace.Open();
                using (PowerShell ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    ps.AddScript("(Mount-VHD -Path '" + path.Replace("'", "''") + "' -NoDriveLetter" + (readOnly ? " -ReadOnly" : "") + " -Passthru).DiskNumber");
                    try
                    {
                        var output = ps.Invoke();
                        loadId = ps.Streams.Error.Count > 0 || output.Count == 0 ? ERROR_GEN_FAILURE : 0;
                        if (loadId == 0)
                        {
                            diskIndex = int.Parse(output[0].ToString());
                        }
                    }
                    catch (RuntimeException)
                    {
                        loadId = ERROR_GEN_FAILURE;
                    }
                }
                runspace.Close();
            }
            return loadId == 0;
        }
}
}
