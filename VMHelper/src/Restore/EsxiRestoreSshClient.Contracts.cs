/*
 * Declares the restore-over-SSH contracts: stage codes naming restore steps, the two VM creation
 * modes, a callback that receives a new VM id with its event context, and a disposable client.
 * Provisioning, VM destruction and directory deletion on that client each take a
 * CancellationToken.
 */
using System;
using System.Threading;

namespace VMHelper.Restore
{
    public enum RestoreSshStage
    {
        /// <summary>
        /// None is the first member, so it is the default value of any uninitialised
        /// RestoreSshStage.
        /// </summary>
        None,
        Connection,
        Authentication,
        Command,
        DownloadConfig,
        UploadConfig,
        ReloadConfig,
        RemoveDefaultDisk,
        CreateVm,
        CreateDisk,
        AttachDisk,
        Rollback,
        CreateDirectory,
        GenerateConfig,
        RegisterVm,
        DeleteVirtualDisk,
        VerifyVirtualDisk,
        SnapshotQuery,
        SnapshotRemove
    }

    public enum RestoreSshVmCreationMode
    {
        DirectVmx,
        LegacyDummyVm
    }

    public delegate void RestoreSshVmCreatedCallback(int vmId, RestoreV3EventContext eventContext);

    public interface IEsxiRestoreSshClient : IDisposable
    {
        RestoreSshProvisioningResult Provision(RestoreSshVmSpec spec, RestoreSshVmCreatedCallback vmCreated, CancellationToken cancellationToken);
        RestoreSshResult DestroyVm(int vmId, CancellationToken cancellationToken);
        RestoreSshResult DeleteVmDirectory(
            string datastoreDirectory,
            CancellationToken cancellationToken);
    }

    /// <summary>
    /// This internal interface has the same Provision signature as the public client and is visible
    /// only inside this assembly.
    /// </summary>
    internal interface IRestoreSshVmCreationFlow
    {
        RestoreSshProvisioningResult Provision(RestoreSshVmSpec spec, RestoreSshVmCreatedCallback vmCreated, CancellationToken cancellationToken);
    }
}
