using System;
using System.Collections.Generic;
using System.IO;
using VDDKWrapper;
using Vim25Api;

namespace VMM65
{
    /// <summary>
    /// What a backup, migration or instant recovery has set up on the way (folders, disks, links,
    /// the record file), so that its end can clean up, plus the progress band of its disk phase.
    /// </summary>
    public class ClearEntity
    {
        public bool isFreeEsxi;
        public bool isFullBackup;
        public bool isNFS;
        public bool IsFreeNFS;
        public bool isLocalNFS;
        public bool iscsi;
        public bool BackupIncFromNFS;
        public bool ifAddDisk;
        public string strLastVerPath;
        public string CfgSaveDirectory;
        public string DiskSaveDirectory;
        public string DiskSaveDirectory1;
        public string DiskSearchPath;
        public string DiskVmfsDirectory;
        public string RecFile;
        public string BeforeAddDiskCfgFile;
        public List<string> TempLinks = new List<string>();
        public List<string> NewDisks = new List<string>();
        public List<string> OldDisks = new List<string>();
        public List<string> AddDisks = new List<string>();
        public List<string> CopyDisks = new List<string>();
        public List<BACKUP_DISK_PARAM> CannotBackupDisks = new List<BACKUP_DISK_PARAM>();
        public int diskPercent;
        public int startPercent;
    }

    /// <summary>
    /// The status a running operator was set to (SetStatus); a vSphere task wait watches it.
    /// </summary>
    public class OperCancel
    {
        public int TaskStatus;
    }

    /// <summary>
    /// One instant recovery of a VM: the target, the new VM's name and size, and the storage the
    /// backup is mounted from.
    /// </summary>
    public class InstantRequest
    {
        public string StrTargetStorage;
        public string strNFSBasePath;
        public bool isFreeESXi;
        public bool isVCenter;
        public string newVmName;
        public string NewVmRealUUID;
        public bool BIsPowerOn;
        public int ITargetCpus;
        public int ITargetCpuCores;
        public long ITargetMemorySize;
        public int IdVMTask;
        public string StoragePath;
        public string StorageUser;
        public string StoragePass;

        /// <summary>
        /// The request for one item of a fast-restore task. The storage credentials and paths are
        /// filled in by the caller where it needs them.
        /// </summary>
        public static InstantRequest GetRequest(RPC.VM.VMFastRestoreMachineExecItem item, string sessionKey, bool isFree)
        {
            return new InstantRequest
            {
                StrTargetStorage = item.StrTargetStorage,
                isFreeESXi = isFree,
                newVmName = item.StrTargetName,
                NewVmRealUUID = item.StrTargetVMUuid,
                BIsPowerOn = item.BIsPowerOn,
                ITargetCpus = item.ITargetCpus,
                ITargetCpuCores = item.ITargetCpuCores,
                ITargetMemorySize = item.ITargetMemorySize,
            };
        }
    }

    /// <summary>
    /// The inputs and state of one planned restore to a new VM (VhdOperater.RestoreNewVmPlannedCore).
    /// </summary>
    internal class InParaData
    {
        public CvExsi vExsi;
        public VhdOperater bim;
        public bool isFreeESXi;
        public string strSubUuid;
        public string strThumbprint;
        public string strUserName;
        public string strPW;
        public string strNasPath;
        public string tmpRestoreDir;
        public VmRestoreExecutionPlan draftPlan;
        public VmRestoreLocalCleanup localCleanup;
        public bool localCleanupHandled;
    }

    /// <summary>
    /// Progress of a vSphere task watched by CvEsxiExtention.ShowProcessByTask.
    /// </summary>
    public class TaskProcessEventArgs : EventArgs
    {
        public TaskProcessEventArgs(ManagedObjectReference collector, int progress, CVirtualMachine vm, int percent)
        {
            Collector = collector;
            Progress = progress;
            VM = vm;
            Percent = percent;
        }

        public ManagedObjectReference Collector { get; private set; }
        public int Progress { get; private set; }
        public CVirtualMachine VM { get; private set; }
        public int Percent { get; private set; }
    }

    /// <summary>
    /// One entry of a datastore folder listing (CvDatastore.ListDirectory / ListSubDirectory);
    /// category is "Folder", "File", "cfg" or "Disk".
    /// </summary>
    public class CvDatastoreFile
    {
        public string FullPath { get; set; }
        public string Path { get; set; }
        public long FileSize { get; set; }
        public long CreateTime { get; set; }
        public string Owner { get; set; }
        public string category { get; set; }
    }

    /// <summary>
    /// An HTTP response of the datastore file service: its status and body.
    /// </summary>
    internal interface IDatastoreHttpResponse : IDisposable
    {
        int StatusCode { get; }
        Stream GetResponseStream();
    }
}
