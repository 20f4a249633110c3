// Stand-in for the service contract of VMware's vSphere Web Services API (vim25) as svcutil generates it: the
// VimPortType interface with the operations VMM65 calls (and those a connection helper needs to log in), the
// request/response message classes where the code uses them, optional value parameters as bool?.
namespace Vim25Api
{
    public interface VimPortType
    {
        // sessions
        ServiceContent RetrieveServiceContent(ManagedObjectReference _this);
        UserSession Login(ManagedObjectReference _this, string userName, string password, string locale);
        void Logout(ManagedObjectReference _this);

        // property collector and tasks
        RetrievePropertiesResponse RetrieveProperties(RetrievePropertiesRequest request);
        RetrievePropertiesExResponse RetrievePropertiesEx(RetrievePropertiesExRequest request);
        ManagedObjectReference CreatePropertyCollector(ManagedObjectReference _this);
        void DestroyPropertyCollector(ManagedObjectReference _this);
        ManagedObjectReference CreateFilter(ManagedObjectReference _this, PropertyFilterSpec spec, bool partialUpdates);
        void DestroyPropertyFilter(ManagedObjectReference _this);
        UpdateSet WaitForUpdatesEx(ManagedObjectReference _this, string version, WaitOptions options);
        void CancelWaitForUpdates(ManagedObjectReference _this);
        void CancelTask(ManagedObjectReference _this);
        ManagedObjectReference CreateCollectorForTasks(ManagedObjectReference _this, TaskFilterSpec filter);
        ReadNextTasksResponse ReadNextTasks(ReadNextTasksRequest request);

        // virtual machines
        ManagedObjectReference CreateFolder(ManagedObjectReference _this, string name);
        ManagedObjectReference CreateVM_Task(ManagedObjectReference _this, VirtualMachineConfigSpec config, ManagedObjectReference pool, ManagedObjectReference host);
        ManagedObjectReference RegisterVM_Task(ManagedObjectReference _this, string path, string name, bool asTemplate, ManagedObjectReference pool, ManagedObjectReference host);
        void UnregisterVM(ManagedObjectReference _this);
        ManagedObjectReference Destroy_Task(ManagedObjectReference _this);
        ManagedObjectReference Rename_Task(ManagedObjectReference _this, string newName);
        void Reload(ManagedObjectReference _this);
        ManagedObjectReference ReconfigVM_Task(ManagedObjectReference _this, VirtualMachineConfigSpec spec);
        ManagedObjectReference UpgradeVM_Task(ManagedObjectReference _this, string version);
        ManagedObjectReference PowerOnVM_Task(ManagedObjectReference _this, ManagedObjectReference host);
        ManagedObjectReference PowerOffVM_Task(ManagedObjectReference _this);
        void ShutdownGuest(ManagedObjectReference _this);

        // snapshots and changed blocks
        ManagedObjectReference CreateSnapshot_Task(ManagedObjectReference _this, string name, string description, bool memory, bool quiesce);
        ManagedObjectReference RemoveSnapshot_Task(ManagedObjectReference _this, bool removeChildren, bool? consolidate);
        ManagedObjectReference RemoveAllSnapshots_Task(ManagedObjectReference _this, bool? consolidate);
        ManagedObjectReference RevertToSnapshot_Task(ManagedObjectReference _this, ManagedObjectReference host, bool? suppressPowerOn);
        ManagedObjectReference ConsolidateVMDisks_Task(ManagedObjectReference _this);
        DiskChangeInfo QueryChangedDiskAreas(ManagedObjectReference _this, ManagedObjectReference snapshot, int deviceKey, long startOffset, string changeId);

        // environment browser
        VirtualMachineConfigOption QueryConfigOption(ManagedObjectReference _this, string key, ManagedObjectReference host);
        QueryConfigOptionDescriptorResponse QueryConfigOptionDescriptor(QueryConfigOptionDescriptorRequest request);
        ConfigTarget QueryConfigTarget(ManagedObjectReference _this, ManagedObjectReference host);

        // host and storage
        ManagedObjectReference CreateNasDatastore(ManagedObjectReference _this, HostNasVolumeSpec spec);
        RemoveDatastoreEx_TaskResponse RemoveDatastoreEx_Task(RemoveDatastoreEx_TaskRequest request);
        void RescanVmfs(ManagedObjectReference _this);
        void RefreshStorageSystem(ManagedObjectReference _this);
        void RefreshServices(ManagedObjectReference _this);
        void RefreshDatastore(ManagedObjectReference _this);
        ApplyHostConfig_TaskResponse ApplyHostConfig_Task(ApplyHostConfig_TaskRequest request);

        // files and disks
        ManagedObjectReference SearchDatastore_Task(ManagedObjectReference _this, string datastorePath, HostDatastoreBrowserSearchSpec searchSpec);
        ManagedObjectReference SearchDatastoreSubFolders_Task(ManagedObjectReference _this, string datastorePath, HostDatastoreBrowserSearchSpec searchSpec);
        void MakeDirectory(ManagedObjectReference _this, string name, ManagedObjectReference datacenter, bool? createParentDirectories);
        ManagedObjectReference DeleteDatastoreFile_Task(ManagedObjectReference _this, string name, ManagedObjectReference datacenter);
        ManagedObjectReference CopyDatastoreFile_Task(ManagedObjectReference _this, string sourceName, ManagedObjectReference sourceDatacenter, string destinationName, ManagedObjectReference destinationDatacenter, bool? force);
        ManagedObjectReference MoveDatastoreFile_Task(ManagedObjectReference _this, string sourceName, ManagedObjectReference sourceDatacenter, string destinationName, ManagedObjectReference destinationDatacenter, bool? force);
        ManagedObjectReference CopyVirtualDisk_Task(ManagedObjectReference _this, string sourceName, ManagedObjectReference sourceDatacenter, string destName, ManagedObjectReference destDatacenter, VirtualDiskSpec destSpec, bool? force);
        ManagedObjectReference CreateVirtualDisk_Task(ManagedObjectReference _this, string name, ManagedObjectReference datacenter, VirtualDiskSpec spec);
        ManagedObjectReference DeleteVirtualDisk_Task(ManagedObjectReference _this, string name, ManagedObjectReference datacenter);
        void SetVirtualDiskUuid(ManagedObjectReference _this, string name, ManagedObjectReference datacenter, string uuid);
    }

    public class RetrievePropertiesRequest { public ManagedObjectReference _this; public PropertyFilterSpec[] specSet; }
    public class RetrievePropertiesResponse { public ObjectContent[] returnval; }
    public class RetrievePropertiesExRequest { public ManagedObjectReference _this; public PropertyFilterSpec[] specSet; public RetrieveOptions options; }
    public class RetrievePropertiesExResponse { public RetrieveResult returnval; }
    public class ReadNextTasksRequest { public ManagedObjectReference _this; public int maxCount; }
    public class ReadNextTasksResponse { public TaskInfo[] returnval; }
    public class QueryConfigOptionDescriptorRequest { public ManagedObjectReference _this; }
    public class QueryConfigOptionDescriptorResponse { public VirtualMachineConfigOptionDescriptor[] returnval; }
    public class RemoveDatastoreEx_TaskRequest { public ManagedObjectReference _this; public ManagedObjectReference[] datastore; }
    public class RemoveDatastoreEx_TaskResponse { public ManagedObjectReference returnval; }
    public class ApplyHostConfig_TaskRequest { public ManagedObjectReference _this; public ManagedObjectReference host; public HostConfigSpec configSpec; public ProfileDeferredPolicyOptionParameter[] userInput; }
    public class ApplyHostConfig_TaskResponse { public ManagedObjectReference returnval; }
}
