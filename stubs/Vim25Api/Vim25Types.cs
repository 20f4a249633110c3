// Stand-in for the data objects of VMware's vSphere Web Services API (vim25, 6.5+/6.7 schema) in the shape the
// svcutil-generated client gives them: one class per data object with the same base class, "xxxSpecified" flags for
// optional value members, enums for enumerated types. Only the types and members VMM65 uses. Every type is
// [Serializable] because the code keeps VirtualMachineConfigInfo as a BinaryFormatter image (config.aci).
using System;

namespace Vim25Api
{
    /// <summary>
    /// DynamicData carries only dynamicType here. The schema type also has a dynamicProperty array,
    /// which this class cannot hold.
    /// </summary>
    [Serializable] public class DynamicData { public string dynamicType; }
    [Serializable] public class ManagedObjectReference
    {
        public string type;
        public string Value;
        /// <summary>
        /// Gives "type:Value", for example "VirtualMachine:12". The generated client class does not
        /// override ToString and gives its type name instead, so code that formats a reference this
        /// way prints something different against the real API.
        /// </summary>
        public override string ToString() { return type + ":" + Value; }
    }

    // ---- core, sessions, property collector, tasks ----
    [Serializable] public class AboutInfo : DynamicData
    {
        public string name, fullName, vendor, version, build, localeVersion, localeBuild, osType, productLineId, apiType, apiVersion, instanceUuid, licenseProductName, licenseProductVersion;
    }
    [Serializable] public class ServiceContent : DynamicData
    {
        public ManagedObjectReference rootFolder, propertyCollector, viewManager, setting, userDirectory, sessionManager, authorizationManager,
            perfManager, scheduledTaskManager, alarmManager, eventManager, taskManager, extensionManager, customizationSpecManager,
            customFieldsManager, accountManager, diagnosticManager, licenseManager, searchIndex, fileManager, datastoreNamespaceManager,
            virtualDiskManager, virtualizationManager, snmpSystem, vmProvisioningChecker, vmCompatibilityChecker, ovfManager,
            ipPoolManager, dvSwitchManager, hostProfileManager, clusterProfileManager, complianceManager, localizationManager,
            storageResourceManager, guestOperationsManager;
        public AboutInfo about;
    }
    [Serializable] public class UserSession : DynamicData { public string key, userName, fullName, locale, messageLocale; public DateTime loginTime, lastActiveTime; }
    [Serializable] public class DynamicProperty { public string name; public object val; }
    [Serializable] public class MissingProperty : DynamicData { public string path; public LocalizedMethodFault fault; }
    [Serializable] public class ObjectContent : DynamicData { public ManagedObjectReference obj; public DynamicProperty[] propSet; public MissingProperty[] missingSet; }
    [Serializable] public class SelectionSpec : DynamicData { public string name; }
    [Serializable] public class TraversalSpec : SelectionSpec { public string type, path; public bool skip; public bool skipSpecified; public SelectionSpec[] selectSet; }
    [Serializable] public class ObjectSpec : DynamicData { public ManagedObjectReference obj; public bool skip; public bool skipSpecified; public SelectionSpec[] selectSet; }
    [Serializable] public class PropertySpec : DynamicData { public string type; public bool all; public bool allSpecified; public string[] pathSet; }
    [Serializable] public class PropertyFilterSpec : DynamicData { public PropertySpec[] propSet; public ObjectSpec[] objectSet; public bool reportMissingObjectsInResults; public bool reportMissingObjectsInResultsSpecified; }
    [Serializable] public class RetrieveOptions : DynamicData { public int maxObjects; public bool maxObjectsSpecified; }
    [Serializable] public class RetrieveResult : DynamicData { public string token; public ObjectContent[] objects; }
    [Serializable] public class WaitOptions : DynamicData { public int maxWaitSeconds; public bool maxWaitSecondsSpecified; public int maxObjectUpdates; public bool maxObjectUpdatesSpecified; }
    [Serializable] public enum PropertyChangeOp { add, remove, assign, indirectRemove }
    [Serializable] public enum ObjectUpdateKind { modify, enter, leave }
    [Serializable] public class PropertyChange : DynamicData { public string name; public PropertyChangeOp op; public object val; }
    [Serializable] public class ObjectUpdate : DynamicData { public ObjectUpdateKind kind; public ManagedObjectReference obj; public PropertyChange[] changeSet; public MissingProperty[] missingSet; }
    [Serializable] public class PropertyFilterUpdate : DynamicData { public ManagedObjectReference filter; public ObjectUpdate[] objectSet; public MissingObject[] missingSet; }
    [Serializable] public class MissingObject : DynamicData { public ManagedObjectReference obj; public LocalizedMethodFault fault; }
    [Serializable] public class UpdateSet : DynamicData { public string version; public PropertyFilterUpdate[] filterSet; public bool truncated; public bool truncatedSpecified; }
    [Serializable] public enum TaskInfoState { queued, running, success, error }
    [Serializable] public class LocalizableMessage : DynamicData { public string key; public KeyAnyValue[] arg; public string message; }
    [Serializable] public class KeyAnyValue : DynamicData { public string key; public object value; }
    [Serializable] public class TaskReason : DynamicData { }
    [Serializable] public class TaskReasonUser : TaskReason { public string userName; }
    [Serializable] public class TaskInfo : DynamicData
    {
        public string key, name, descriptionId, entityName, eventChainId, changeTag, parentTaskKey, rootTaskKey, activationId;
        public ManagedObjectReference task, entity;
        public ManagedObjectReference[] locked;
        public TaskInfoState state;
        public bool cancelled, cancelable;
        public LocalizedMethodFault error;
        public object result;
        public int progress; public bool progressSpecified;
        public TaskReason reason;
        public DateTime queueTime, startTime, completeTime;
        public bool startTimeSpecified, completeTimeSpecified;
        public LocalizableMessage description;
    }
    [Serializable] public enum TaskFilterSpecRecursionOption { self, children, all }
    [Serializable] public class TaskFilterSpecByEntity : DynamicData { public ManagedObjectReference entity; public TaskFilterSpecRecursionOption recursion; }
    [Serializable] public class TaskFilterSpecByUsername : DynamicData { public bool systemUser; public string[] userList; }
    [Serializable] public class TaskFilterSpec : DynamicData
    {
        public TaskFilterSpecByEntity entity;
        public TaskInfoState[] state;
        public string[] alarm, scheduledTask, eventChainId, tag, parentTaskKey, rootTaskKey;
        public TaskFilterSpecByUsername userName;
    }
    [Serializable] public class OptionValue : DynamicData { public string key; public object value; }
    [Serializable] public class KeyValue : DynamicData { public string key, value; }
    [Serializable] public class Description : DynamicData { public string label, summary; }
    [Serializable] public class ElementDescription : Description { public string key; }
    [Serializable] public enum ManagedEntityStatus { gray, green, yellow, red }

    // ---- faults ----
    [Serializable] public class MethodFault : DynamicData { public LocalizedMethodFault faultCause; public LocalizableMessage[] faultMessage; }
    [Serializable] public class LocalizedMethodFault : DynamicData { public MethodFault fault; public string localizedMessage; }
    [Serializable] public class RuntimeFault : MethodFault { }
    [Serializable] public class VimFault : MethodFault { }
    [Serializable] public class InvalidArgument : RuntimeFault { public string invalidProperty; }
    [Serializable] public class NotSupported : RuntimeFault { }
    [Serializable] public class NotImplemented : RuntimeFault { }
    [Serializable] public class NotAuthenticated : NoPermission { }
    [Serializable] public class NoPermission : SecurityError { public ManagedObjectReference @object; public string privilegeId; }
    [Serializable] public class SecurityError : RuntimeFault { }
    [Serializable] public class ManagedObjectNotFound : RuntimeFault { public ManagedObjectReference obj; }
    [Serializable] public class RequestCanceled : RuntimeFault { }
    [Serializable] public class SystemError : RuntimeFault { public string reason; }
    [Serializable] public class InvalidLogin : VimFault { }
    [Serializable] public class InvalidState : VimFault { }
    [Serializable] public class InvalidPowerState : InvalidState { public VirtualMachinePowerState requestedState, existingState; public bool requestedStateSpecified; }
    [Serializable] public class TaskInProgress : VimFault { public ManagedObjectReference task; }
    [Serializable] public class InvalidName : VimFault { public string name; public ManagedObjectReference entity; }
    [Serializable] public class DuplicateName : VimFault { public string name; public object @object; }
    [Serializable] public class AlreadyExists : VimFault { public string name; }
    [Serializable] public class NotFound : VimFault { }
    [Serializable] public class FileFault : VimFault { public string file; }
    [Serializable] public class FileNotFound : FileFault { }
    [Serializable] public class FileAlreadyExists : FileFault { }
    [Serializable] public class InvalidDatastore : VimFault { public ManagedObjectReference datastore; public string name; }
    [Serializable] public class InvalidDatastorePath : InvalidDatastore { public string datastorePath; }
    [Serializable] public class VmConfigFault : VimFault { }
    [Serializable] public class InvalidDeviceSpec : InvalidVmConfig { public int deviceIndex; }
    [Serializable] public class InvalidVmConfig : VmConfigFault { public string property; }
    [Serializable] public class SnapshotFault : VimFault { }
    [Serializable] public class ApplicationQuiesceFault : SnapshotFault { }
    [Serializable] public class FilesystemQuiesceFault : SnapshotFault { }

    // ---- inventory, host ----
    [Serializable] public enum HostSystemConnectionState { connected, notResponding, disconnected }
    [Serializable] public enum HostSystemPowerState { poweredOn, poweredOff, standBy, unknown }
    [Serializable] public class HostRuntimeInfo : DynamicData
    {
        public HostSystemConnectionState connectionState;
        public HostSystemPowerState powerState;
        public bool inMaintenanceMode;
        public bool inQuarantineMode; public bool inQuarantineModeSpecified;
        public DateTime bootTime; public bool bootTimeSpecified;
    }
    [Serializable] public class HostSystemIdentificationInfo : DynamicData { public string identifierValue; public ElementDescription identifierType; }
    [Serializable] public class HostSystemInfo : DynamicData { public string vendor, model, uuid, serialNumber; public HostSystemIdentificationInfo[] otherIdentifyingInfo; }
    [Serializable] public class HostCpuInfo : DynamicData { public short numCpuPackages, numCpuCores, numCpuThreads; public long hz; }
    [Serializable] public class HostCpuPackage : DynamicData { public short index; public string vendor, description; public long hz, busHz; public short[] threadId; }
    [Serializable] public class HostBIOSInfo : DynamicData
    {
        public string biosVersion, vendor, firmwareType;
        public DateTime releaseDate; public bool releaseDateSpecified;
        public int majorRelease, minorRelease; public bool majorReleaseSpecified, minorReleaseSpecified;
    }
    [Serializable] public class HostHardwareInfo : DynamicData
    {
        public HostSystemInfo systemInfo;
        public HostCpuInfo cpuInfo;
        public HostCpuPackage[] cpuPkg;
        public long memorySize;
        public HostBIOSInfo biosInfo;
    }
    [Serializable] public class HostHardwareSummary : DynamicData
    {
        public string vendor, model, uuid, cpuModel;
        public HostSystemIdentificationInfo[] otherIdentifyingInfo;
        public long memorySize;
        public int cpuMhz;
        public short numCpuPkgs, numCpuCores, numCpuThreads;
        public int numNics, numHBAs;
    }
    [Serializable] public class HostListSummaryQuickStats : DynamicData { public int overallCpuUsage, overallMemoryUsage, uptime; public bool overallCpuUsageSpecified, overallMemoryUsageSpecified, uptimeSpecified; }
    [Serializable] public class HostConfigSummary : DynamicData { public string name; public int port; public string sslThumbprint; public AboutInfo product; public bool vmotionEnabled, faultToleranceEnabled; }
    [Serializable] public class HostListSummary : DynamicData
    {
        public ManagedObjectReference host;
        public HostHardwareSummary hardware;
        public HostRuntimeInfo runtime;
        public HostConfigSummary config;
        public HostListSummaryQuickStats quickStats;
        public ManagedEntityStatus overallStatus;
        public bool rebootRequired;
        public string managementServerIp, maxEVCModeKey, currentEVCModeKey;
    }
    [Serializable] public class HostCapability : DynamicData
    {
        public bool recursiveResourcePoolsSupported, cpuMemoryResourceConfigurationSupported, rebootSupported, shutdownSupported,
            vmotionSupported, standbySupported, datastorePrincipalSupported, restrictedSnapshotRelocateSupported,
            perVmSwapFiles, localSwapDatastoreSupported, unsharedSwapVMotionSupported, backgroundSnapshotsSupported,
            preAssignedPCIUnitNumbersSupported, screenshotSupported, scaledScreenshotSupported, storageVMotionSupported,
            vmotionWithStorageVMotionSupported, hbrNicSelectionSupported, recordReplaySupported, ftSupported,
            sanSupported, nfsSupported, iscsiSupported, vlanTaggingSupported, nicTeamingSupported, highGuestMemSupported,
            maintenanceModeSupported, suspendedRelocateSupported, cloneFromSnapshotSupported, deltaDiskBackingsSupported;
        public int maxSupportedVMs; public bool maxSupportedVMsSpecified;
        public int maxSupportedVcpus; public bool maxSupportedVcpusSpecified;
        public int maxRunningVMs; public bool maxRunningVMsSpecified;
        public bool nestedHVSupported; public bool nestedHVSupportedSpecified;
        public bool tpmSupported; public bool tpmSupportedSpecified;
        public bool vmDirectPathGen2Supported; public bool vmDirectPathGen2SupportedSpecified;
        public string[] supportedVmfsMajorVersion;
    }
    [Serializable] public class HostConfigManager : DynamicData
    {
        public ManagedObjectReference cpuScheduler, datastoreSystem, memoryManager, storageSystem, networkSystem, vmotionSystem,
            virtualNicManager, serviceSystem, firewallSystem, advancedOption, diagnosticSystem, autoStartManager, snmpSystem,
            dateTimeSystem, patchManager, imageConfigManager, bootDeviceSystem, firmwareSystem, healthStatusSystem,
            pciPassthruSystem, licenseManager, kernelModuleSystem, authenticationManager, powerSystem, cacheConfigurationManager,
            esxAgentHostManager, iscsiManager, vFlashManager, vsanSystem, messageBusProxy, userDirectory, accountManager,
            hostAccessManager, graphicsManager, vsanInternalSystem, certificateManager, cryptoManager;
    }
    [Serializable] public class HostVirtualNicSpec : DynamicData { public string mac, portgroup; public HostIpConfig ip; }
    [Serializable] public class HostIpConfig : DynamicData { public bool dhcp; public string ipAddress, subnetMask; }
    [Serializable] public class HostVirtualNic : DynamicData { public string device, key, portgroup, port; public HostVirtualNicSpec spec; }
    [Serializable] public class HostNetworkInfo : DynamicData { public HostVirtualNic[] vnic, consoleVnic; public HostPortGroup[] portgroup; }
    [Serializable] public class HostPortGroupSpec : DynamicData { public string name, vswitchName; public int vlanId; }
    [Serializable] public class HostPortGroup : DynamicData { public string key; public HostPortGroupSpec spec; }
    [Serializable] public class ScsiLun : DynamicData { public string key, uuid, deviceName, canonicalName, lunType, vendor, model, displayName; }
    [Serializable] public class HostScsiDisk : ScsiLun { public HostDiskDimensionsLba capacity; public string devicePath; public bool ssd; public bool ssdSpecified; }
    [Serializable] public class HostDiskDimensionsLba : DynamicData { public int blockSize; public long block; }
    [Serializable] public class HostHostBusAdapter : DynamicData { public string key, device, model, driver, pci, status; public int bus; }
    [Serializable] public class HostStorageDeviceInfo : DynamicData
    {
        public HostHostBusAdapter[] hostBusAdapter;
        public ScsiLun[] scsiLun;
        public string softwareInternetScsiEnabled;
    }
    [Serializable] public class HostFileSystemVolume : DynamicData { public string type, name; public long capacity; }
    [Serializable] public class HostNasVolume : HostFileSystemVolume { public string remoteHost, remotePath, userName, protocolType; public string[] remoteHostNames; }
    [Serializable] public class HostScsiDiskPartition : DynamicData { public string diskName; public int partition; }
    [Serializable] public class HostVmfsVolume : HostFileSystemVolume { public HostScsiDiskPartition[] extent; public int blockSizeMb; public int blockSize; public bool blockSizeSpecified; public int maxBlocks; public int majorVersion; public string version, uuid; public bool local; public bool localSpecified; public bool ssd; public bool ssdSpecified; }
    [Serializable] public class HostConfigInfo : DynamicData
    {
        public ManagedObjectReference host;
        public AboutInfo product;
        public bool hyperThreadSpecified;
        public HostNetworkInfo network;
        public HostStorageDeviceInfo storageDevice;
        public HostSystemIdentificationInfo[] systemResources;
        public byte[] certificate;
        public HostNasVolume[] nasVolumes;
        public OptionValue[] option;
        public HostFileSystemMountInfo[] fileSystemVolumeMountInfo;
    }
    [Serializable] public class HostFileSystemMountInfo : DynamicData { public HostFileSystemVolume volume; }
    [Serializable] public class HostNasVolumeSpec : DynamicData { public string remoteHost, remotePath, localPath, accessMode, type, userName, password, securityType; public string[] remoteHostNames; }
    [Serializable] public class HostConfigSpec : DynamicData { public OptionValue[] option; public HostNasVolumeSpec[] nasDatastore; }
    [Serializable] public class ProfileDeferredPolicyOptionParameter : DynamicData { public ProfilePropertyPath inputPath; public KeyAnyValue[] parameter; }
    [Serializable] public class ProfilePropertyPath : DynamicData { public string profilePath, policyId, parameterId; }
    [Serializable] public class LicenseManagerLicenseInfo : DynamicData
    {
        public string licenseKey, editionKey, name;
        public int total; public int used; public bool usedSpecified;
        public string costUnit;
        public KeyAnyValue[] properties;
        public KeyValue[] labels;
    }

    // ---- datastore and files ----
    [Serializable] public class DatastoreSummary : DynamicData
    {
        public ManagedObjectReference datastore;
        public string name, url, type, maintenanceMode;
        public long capacity, freeSpace;
        public long uncommitted; public bool uncommittedSpecified;
        public bool accessible;
        public bool multipleHostAccess; public bool multipleHostAccessSpecified;
    }
    [Serializable] public class DatastoreInfo : DynamicData
    {
        public string name, url, containerId;
        public long freeSpace, maxFileSize;
        public long maxVirtualDiskCapacity; public bool maxVirtualDiskCapacitySpecified;
        public long maxMemoryFileSize; public bool maxMemoryFileSizeSpecified;
        public DateTime timestamp; public bool timestampSpecified;
    }
    [Serializable] public class NasDatastoreInfo : DatastoreInfo { public HostNasVolume nas; }
    [Serializable] public class VmfsDatastoreInfo : DatastoreInfo { public HostVmfsVolume vmfs; }
    [Serializable] public class DatastoreHostMount : DynamicData { public ManagedObjectReference key; }
    [Serializable] public class FileQueryFlags : DynamicData { public bool fileType, fileSize, modification; public bool fileOwner; public bool fileOwnerSpecified; }
    [Serializable] public class FileQuery : DynamicData { }
    [Serializable] public class FolderFileQuery : FileQuery { }
    [Serializable] public class VmConfigFileQuery : FileQuery { }
    [Serializable] public class VmDiskFileQuery : FileQuery { }
    [Serializable] public class VmSnapshotFileQuery : FileQuery { }
    [Serializable] public class VmNvramFileQuery : FileQuery { }
    [Serializable] public class VmLogFileQuery : FileQuery { }
    [Serializable] public class FloppyImageFileQuery : FileQuery { }
    [Serializable] public class IsoImageFileQuery : FileQuery { }
    [Serializable] public class HostDatastoreBrowserSearchSpec : DynamicData
    {
        public FileQuery[] query;
        public FileQueryFlags details;
        public bool searchCaseInsensitive; public bool searchCaseInsensitiveSpecified;
        public string[] matchPattern;
        public bool sortFoldersFirst; public bool sortFoldersFirstSpecified;
    }
    [Serializable] public class FileInfo : DynamicData
    {
        public string path, friendlyName, owner;
        public long fileSize; public bool fileSizeSpecified;
        public DateTime modification; public bool modificationSpecified;
    }
    [Serializable] public class FolderFileInfo : FileInfo { }
    [Serializable] public class VmConfigFileInfo : FileInfo { public int configVersion; public bool configVersionSpecified; }
    [Serializable] public class VmDiskFileInfo : FileInfo { public string diskType; public long capacityKb; public bool capacityKbSpecified; public int hardwareVersion; public bool hardwareVersionSpecified; public string controllerType, uuid; public string[] diskExtents; public bool thin; public bool thinSpecified; }
    [Serializable] public class VmSnapshotFileInfo : FileInfo { }
    [Serializable] public class VmNvramFileInfo : FileInfo { }
    [Serializable] public class VmLogFileInfo : FileInfo { }
    [Serializable] public class IsoImageFileInfo : FileInfo { }
    [Serializable] public class FloppyImageFileInfo : FileInfo { }
    [Serializable] public class HostDatastoreBrowserSearchResults : DynamicData { public ManagedObjectReference datastore; public string folderPath; public FileInfo[] file; }
    [Serializable] public class VirtualDiskSpec : DynamicData { public string diskType, adapterType; }
    [Serializable] public class FileBackedVirtualDiskSpec : VirtualDiskSpec { public long capacityKb; }

    // ---- virtual machine ----
    [Serializable] public enum VirtualMachinePowerState { poweredOff, poweredOn, suspended }
    [Serializable] public enum VirtualMachineConnectionState { connected, disconnected, orphaned, inaccessible, invalid }
    [Serializable] public enum VirtualMachineToolsStatus { toolsNotInstalled, toolsNotRunning, toolsOld, toolsOk }
    [Serializable] public class VirtualMachineFileInfo : DynamicData { public string vmPathName, snapshotDirectory, suspendDirectory, logDirectory, ftMetadataDirectory; }
    [Serializable] public class VirtualMachineFlagInfo : DynamicData { public bool disableAcceleration, enableLogging, useToe, runWithDebugInfo, htSharing, snapshotDisabled, snapshotLocked, diskUuidEnabled; public bool diskUuidEnabledSpecified; public string monitorType, snapshotPowerOffBehavior, virtualMmuUsage, virtualExecUsage; }
    [Serializable] public class ToolsConfigInfo : DynamicData { public int toolsVersion; public bool toolsVersionSpecified; public string afterPowerOn, toolsUpgradePolicy; }
    [Serializable] public class VirtualMachineDefaultPowerOpInfo : DynamicData { public string powerOffType, suspendType, resetType, defaultPowerOffType, defaultSuspendType, defaultResetType, standbyAction; }
    [Serializable] public class VirtualMachineCpuIdInfoSpec : ArrayUpdateSpec { public HostCpuIdInfo info; }
    [Serializable] public class HostCpuIdInfo : DynamicData { public int level; public string vendor, eax, ebx, ecx, edx; }
    [Serializable] public enum ArrayUpdateOperation { add, remove, edit }
    [Serializable] public class ArrayUpdateSpec : DynamicData { public ArrayUpdateOperation operation; public object removeKey; }
    [Serializable] public class VirtualMachineBootOptionsBootableDevice : DynamicData { }
    [Serializable] public class VirtualMachineBootOptionsBootableCdromDevice : VirtualMachineBootOptionsBootableDevice { }
    [Serializable] public class VirtualMachineBootOptionsBootableDiskDevice : VirtualMachineBootOptionsBootableDevice { public int deviceKey; }
    [Serializable] public class VirtualMachineBootOptionsBootableEthernetDevice : VirtualMachineBootOptionsBootableDevice { public int deviceKey; }
    [Serializable] public class VirtualMachineBootOptions : DynamicData
    {
        public long bootDelay; public bool bootDelaySpecified;
        public bool enterBIOSSetup; public bool enterBIOSSetupSpecified;
        public bool efiSecureBootEnabled; public bool efiSecureBootEnabledSpecified;
        public bool bootRetryEnabled; public bool bootRetryEnabledSpecified;
        public long bootRetryDelay; public bool bootRetryDelaySpecified;
        public VirtualMachineBootOptionsBootableDevice[] bootOrder;
        public string networkBootProtocol;
    }
    [Serializable] public class VirtualHardware : DynamicData
    {
        public int numCPU;
        public int numCoresPerSocket; public bool numCoresPerSocketSpecified;
        public int memoryMB;
        public bool virtualICH7MPresent, virtualSMCPresent; public bool virtualICH7MPresentSpecified, virtualSMCPresentSpecified;
        public VirtualDevice[] device;
    }
    [Serializable] public class ResourceAllocationInfo : DynamicData { public long reservation, limit; public bool reservationSpecified, limitSpecified; }
    [Serializable] public class VirtualMachineConfigInfoDatastoreUrlPair : DynamicData { public string name, url; }
    [Serializable] public class CryptoKeyId : DynamicData { public string keyId; public KeyProviderId providerId; }
    [Serializable] public class KeyProviderId : DynamicData { public string id; }
    [Serializable] public class VirtualMachineConfigInfo : DynamicData
    {
        public string changeVersion, name, guestFullName, version, uuid, instanceUuid, locationId, guestId, alternateGuestName,
            annotation, firmware, swapPlacement, npivWorldWideNameType;
        public DateTime modified;
        public DateTime createDate; public bool createDateSpecified;
        public bool template;
        public VirtualMachineFileInfo files;
        public ToolsConfigInfo tools;
        public VirtualMachineFlagInfo flags;
        public VirtualMachineDefaultPowerOpInfo defaultPowerOps;
        public VirtualHardware hardware;
        public ResourceAllocationInfo cpuAllocation, memoryAllocation;
        public bool cpuHotAddEnabled, cpuHotRemoveEnabled, memoryHotAddEnabled; public bool cpuHotAddEnabledSpecified, cpuHotRemoveEnabledSpecified, memoryHotAddEnabledSpecified;
        public long hotPlugMemoryLimit; public bool hotPlugMemoryLimitSpecified;
        public OptionValue[] extraConfig;
        public VirtualMachineBootOptions bootOptions;
        public bool changeTrackingEnabled; public bool changeTrackingEnabledSpecified;
        public VirtualMachineConfigInfoDatastoreUrlPair[] datastoreUrl;
        public HostCpuIdInfo[] cpuFeatureMask;
        public bool vAssertsEnabled; public bool vAssertsEnabledSpecified;
        public bool nestedHVEnabled; public bool nestedHVEnabledSpecified;
        public CryptoKeyId keyId;
        public FaultToleranceConfigInfo ftInfo;
        public LatencySensitivity latencySensitivity;
        public bool guestAutoLockEnabled; public bool guestAutoLockEnabledSpecified;
    }
    [Serializable] public class FaultToleranceConfigInfo : DynamicData { public int role; public string[] instanceUuids, configPaths; }
    [Serializable] public enum LatencySensitivitySensitivityLevel { low, normal, medium, high, custom }
    [Serializable] public class LatencySensitivity : DynamicData { public LatencySensitivitySensitivityLevel level; public int sensitivity; public bool sensitivitySpecified; }
    [Serializable] public class VirtualMachineConfigSpec : DynamicData
    {
        public string changeVersion, name, version, uuid, instanceUuid, locationId, guestId, alternateGuestName, annotation, firmware, swapPlacement;
        public VirtualMachineFileInfo files;
        public ToolsConfigInfo tools;
        public VirtualMachineFlagInfo flags;
        public int numCPUs; public bool numCPUsSpecified;
        public int numCoresPerSocket; public bool numCoresPerSocketSpecified;
        public long memoryMB; public bool memoryMBSpecified;
        public bool memoryHotAddEnabled, cpuHotAddEnabled, cpuHotRemoveEnabled; public bool memoryHotAddEnabledSpecified, cpuHotAddEnabledSpecified, cpuHotRemoveEnabledSpecified;
        public VirtualDeviceConfigSpec[] deviceChange;
        public ResourceAllocationInfo cpuAllocation, memoryAllocation;
        public VirtualMachineCpuIdInfoSpec[] cpuFeatureMask;
        public OptionValue[] extraConfig;
        public VirtualMachineBootOptions bootOptions;
        public bool changeTrackingEnabled; public bool changeTrackingEnabledSpecified;
        public bool nestedHVEnabled; public bool nestedHVEnabledSpecified;
        public bool vPMCEnabled; public bool vPMCEnabledSpecified;
        public FaultToleranceConfigInfo ftInfo;
        public LatencySensitivity latencySensitivity;
        public bool guestAutoLockEnabled; public bool guestAutoLockEnabledSpecified;
    }
    [Serializable] public class VirtualMachineRuntimeInfo : DynamicData
    {
        public ManagedObjectReference host;
        public VirtualMachineConnectionState connectionState;
        public VirtualMachinePowerState powerState;
        public string faultToleranceState, cleanPowerOff;
        public bool consolidationNeeded; public bool consolidationNeededSpecified;
        public DateTime bootTime; public bool bootTimeSpecified;
        public long maxCpuUsage, maxMemoryUsage; public bool maxCpuUsageSpecified, maxMemoryUsageSpecified;
    }
    [Serializable] public class VirtualMachineGuestSummary : DynamicData { public string guestId, guestFullName, hostName, ipAddress; public VirtualMachineToolsStatus toolsStatus; public bool toolsStatusSpecified; public string toolsRunningStatus, toolsVersionStatus2; }
    [Serializable] public class VirtualMachineConfigSummary : DynamicData
    {
        public string name, vmPathName, guestId, guestFullName, uuid, instanceUuid, annotation, product, installBootRequired, ftInfo, managedBy;
        public bool template;
        public int memorySizeMB, cpuReservation, memoryReservation, numCpu, numEthernetCards, numVirtualDisks;
        public bool memorySizeMBSpecified, numCpuSpecified, numEthernetCardsSpecified, numVirtualDisksSpecified;
        public string hwVersion;
    }
    [Serializable] public class VirtualMachineStorageSummary : DynamicData { public long committed, uncommitted, unshared; public DateTime timestamp; }
    [Serializable] public class VirtualMachineQuickStats : DynamicData { public int overallCpuUsage, guestMemoryUsage, uptimeSeconds; }
    [Serializable] public class VirtualMachineSummary : DynamicData
    {
        public ManagedObjectReference vm;
        public VirtualMachineRuntimeInfo runtime;
        public VirtualMachineGuestSummary guest;
        public VirtualMachineConfigSummary config;
        public VirtualMachineStorageSummary storage;
        public VirtualMachineQuickStats quickStats;
        public ManagedEntityStatus overallStatus;
    }
    [Serializable] public class GuestInfo : DynamicData { public VirtualMachineToolsStatus toolsStatus; public bool toolsStatusSpecified; public string toolsRunningStatus, guestId, guestFullName, ipAddress, hostName, guestState; }
    [Serializable] public class VirtualMachineSnapshotTree : DynamicData
    {
        public ManagedObjectReference snapshot, vm;
        public string name, description;
        public int id; public bool idSpecified;
        public DateTime createTime;
        public VirtualMachinePowerState state;
        public bool quiesced;
        public string backupManifest;
        public VirtualMachineSnapshotTree[] childSnapshotList;
        public bool replaySupported; public bool replaySupportedSpecified;
    }
    [Serializable] public class VirtualMachineSnapshotInfo : DynamicData { public ManagedObjectReference currentSnapshot; public VirtualMachineSnapshotTree[] rootSnapshotList; }
    [Serializable] public class DiskChangeExtent : DynamicData { public long start, length; }
    [Serializable] public class DiskChangeInfo : DynamicData { public long startOffset, length; public DiskChangeExtent[] changedArea; }

    // ---- environment browser ----
    [Serializable] public class VirtualMachineConfigOptionDescriptor : DynamicData
    {
        public string key, description;
        public ManagedObjectReference[] host;
        public bool createSupported, defaultConfigOption, runSupported, upgradeSupported;
        public bool createSupportedSpecified, defaultConfigOptionSpecified, runSupportedSpecified, upgradeSupportedSpecified;
    }
    [Serializable] public class GuestOsDescriptor : DynamicData
    {
        public string id, family, fullName, recommendedSCSIController, recommendedEthernetCard, recommendedDiskController, recommendedFirmware;
        public int supportedMaxCPUs, numSupportedPhysicalSockets, numSupportedCoresPerSocket, supportedMinMemMB, supportedMaxMemMB,
            recommendedMemMB, recommendedColorDepth, supportedNumDisks, recommendedDiskSizeMB;
        public string[] supportedDiskControllerList, supportedEthernetCard, supportedFirmware;
        public bool supportsSecureBoot; public bool supportsSecureBootSpecified;
        public bool supportsCpuHotAdd, supportsMemoryHotAdd;
    }
    [Serializable] public class VirtualMachineConfigOption : DynamicData
    {
        public string version, description;
        public GuestOsDescriptor[] guestOSDescriptor;
        public int guestOSDefaultIndex;
        public VirtualDevice[] defaultDevice;
        public string[] supportedMonitorType, supportedOvfEnvironmentTransport, supportedOvfInstallTransport;
    }
    [Serializable] public class VirtualMachineTargetInfo : DynamicData { public string name; public string[] configurationTag; }
    [Serializable] public class VirtualMachineDatastoreInfo : VirtualMachineTargetInfo
    {
        public DatastoreSummary datastore;
        public DatastoreCapability capability;
        public long maxFileSize;
        public long maxVirtualDiskCapacity; public bool maxVirtualDiskCapacitySpecified;
        public string mode;
    }
    [Serializable] public class DatastoreCapability : DynamicData { public bool directoryHierarchySupported, rawDiskMappingsSupported, perFileThinProvisioningSupported; public bool nativeSnapshotSupported; public bool nativeSnapshotSupportedSpecified; }
    [Serializable] public class NetworkSummary : DynamicData { public ManagedObjectReference network; public string name, ipPoolName; public bool accessible; }
    [Serializable] public class VirtualMachineNetworkInfo : VirtualMachineTargetInfo { public NetworkSummary network; }
    [Serializable] public class DistributedVirtualPortgroupInfo : VirtualMachineTargetInfo
    {
        public string switchName, switchUuid, portgroupName, portgroupKey, portgroupType;
        public bool uplinkPortgroup;
        public ManagedObjectReference portgroup;
    }
    [Serializable] public class ConfigTarget : DynamicData
    {
        public int numCpus, numCpuCores, numNumaNodes;
        public bool smcPresent; public bool smcPresentSpecified;
        public VirtualMachineDatastoreInfo[] datastore;
        public VirtualMachineNetworkInfo[] network;
        public DistributedVirtualPortgroupInfo[] distributedVirtualPortgroup;
        public long maxMemMBOptimalPerf; public bool maxMemMBOptimalPerfSpecified;
    }
}
