// Stand-in for DiskAccessLibrary (and its Win32 part), the disk library of the iSCSI target the service is built on.
// The Windows physical disks are the disks of the Hyper-V stand-in's host state: they are read and changed through
// its Storage cmdlets (Get-Disk, Set-Disk) in one PowerShell runspace. Open handles and disk locks are kept in this
// process.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using DiskAccessLibrary.Win32;

namespace DiskAccessLibrary
{
    public abstract class Disk
    {
    }

    /// <summary>Raised with the exception as the sender when a disk operation fails.</summary>
    public static class IOExceptionHelper
    {
        public static event EventHandler IOErrorEvent;

        internal static void Raise(Exception ex)
        {
            EventHandler handler = IOErrorEvent;
            if (handler != null)
            {
                handler(ex, EventArgs.Empty);
            }
        }
    }

    public enum LockStatus
    {
        Success,
        LockFailedBasicDiskLock,
        LockFailedVolumeLock,
    }

    public static class LockHelper
    {
        internal static readonly HashSet<int> LockedDisks = new HashSet<int>();

        /// <summary>Locks the disk (its volumes go with it); a disk locked already is not locked twice.</summary>
        public static LockStatus LockBasicDiskAndVolumesOrNone(PhysicalDisk disk)
        {
            lock (LockedDisks)
            {
                return LockedDisks.Add(disk.PhysicalDiskIndex) ? LockStatus.Success : LockStatus.LockFailedBasicDiskLock;
            }
        }
    }

    public static class LockUtils
    {
        /// <summary>Releases the locks held on the disks.</summary>
        public static void ReleaseDisks(List<Disk> disks)
        {
            lock (LockHelper.LockedDisks)
            {
                foreach (PhysicalDisk disk in disks.OfType<PhysicalDisk>())
                {
                    LockHelper.LockedDisks.Remove(disk.PhysicalDiskIndex);
                }
            }
        }
    }

    /// <summary>Runs Storage cmdlets of the host in one long-lived runspace.</summary>
    internal static class HostStorage
    {
        private static Runspace runspace;
        private static readonly object sync = new object();

        /// <summary>The output of the script; an error it writes is thrown as an IOException.</summary>
        internal static Collection<PSObject> Run(string script)
        {
            lock (sync)
            {
                try
                {
                    if (runspace == null)
                    {
                        runspace = RunspaceFactory.CreateRunspace();
                        runspace.Open();
                    }
                    using (PowerShell ps = PowerShell.Create())
                    {
                        ps.Runspace = runspace;
                        ps.AddScript(script);
                        Collection<PSObject> result = ps.Invoke();
                        if (ps.Streams.Error.Count > 0)
                        {
                            throw new IOException(ps.Streams.Error[0].ToString());
                        }
                        return result;
                    }
                }
                catch (IOException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    if (runspace != null)
                    {
                        runspace.Dispose();
                        runspace = null;
                    }
                    throw new IOException(ex.Message, ex);
                }
            }
        }

        internal static string Quote(string s)
        {
            return "'" + (s ?? "").Replace("'", "''") + "'";
        }
    }
}

namespace DiskAccessLibrary.LogicalDiskManager
{
    public static class DynamicDisk
    {
        /// <summary>The host's disks are basic disks (the host keeps no dynamic-disk database).</summary>
        public static bool IsDynamicDisk(Disk disk)
        {
            return false;
        }
    }
}

namespace DiskAccessLibrary.Win32
{
    /// <summary>A disk of the host by its number; opening it takes a handle from the pool.</summary>
    public class PhysicalDisk : Disk
    {
        public int PhysicalDiskIndex { get; private set; }

        public PhysicalDisk(int physicalDiskIndex)
        {
            if (HostStorage.Run("Get-Disk -Number " + physicalDiskIndex).Count == 0)
            {
                throw new IOException("The disk " + physicalDiskIndex + " was not found.");
            }
            PhysicalDiskIndex = physicalDiskIndex;
            PhysicalDiskHandlePool.Open(physicalDiskIndex);
        }

        /// <summary>True when the disk is online; readOnly tells whether it is read-only.</summary>
        public bool GetOnlineStatus(out bool isReadOnly)
        {
            isReadOnly = false;
            try
            {
                PSObject disk = HostStorage.Run("Get-Disk -Number " + PhysicalDiskIndex).First();
                isReadOnly = Convert.ToBoolean(disk.Properties["IsReadOnly"].Value);
                return !Convert.ToBoolean(disk.Properties["IsOffline"].Value);
            }
            catch (Exception ex)
            {
                IOExceptionHelper.Raise(ex);
                return false;
            }
        }

        public bool SetOnlineStatus(bool online)
        {
            try
            {
                HostStorage.Run(string.Format("Set-Disk -Number {0} -IsOffline ${1}", PhysicalDiskIndex, online ? "false" : "true"));
                return true;
            }
            catch (Exception ex)
            {
                IOExceptionHelper.Raise(ex);
                return false;
            }
        }
    }

    /// <summary>The handles this process holds open on disks, one a disk.</summary>
    public static class PhysicalDiskHandlePool
    {
        private static readonly HashSet<int> handles = new HashSet<int>();

        internal static void Open(int physicalDiskIndex)
        {
            lock (handles)
            {
                handles.Add(physicalDiskIndex);
            }
        }

        /// <summary>Closes the disk's handle: "" when one was open, otherwise a message.</summary>
        public static string ReleaseHandle(int physicalDiskIndex)
        {
            lock (handles)
            {
                return handles.Remove(physicalDiskIndex) ? "" : "no open handle on disk " + physicalDiskIndex;
            }
        }
    }

    public static class PhysicalDiskHelper
    {
        /// <summary>True when a disk with this device path is attached to the host.</summary>
        public static bool CheckMount(string devicePath)
        {
            if (string.IsNullOrEmpty(devicePath))
            {
                return false;
            }
            try
            {
                return HostStorage.Run("Get-Disk | Where-Object Path -eq " + HostStorage.Quote(devicePath)).Count > 0;
            }
            catch (Exception ex)
            {
                IOExceptionHelper.Raise(ex);
                return false;
            }
        }
    }
}
