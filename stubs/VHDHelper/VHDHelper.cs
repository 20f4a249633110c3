// Stand-in for VMCommon.VHDHelper, the vendor's wrapper around the Windows virtual-disk API
// (OpenVirtualDisk / DetachVirtualDisk). The attached disks live in the Hyper-V stand-in's host state,
// so the detach goes through its Dismount-VHD in a PowerShell runspace.
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace VMCommon
{
    public static class VHDHelper
    {
        const int ERROR_FILE_NOT_FOUND = 2;
        const int ERROR_GEN_FAILURE = 31;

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
