// Stand-in for the virtual device data objects of VMware's vSphere Web Services API (vim25, 6.5+/6.7 schema), with
// the schema's class hierarchy (the code tests `is VirtualDisk`, `as VirtualE1000` ...). Only what VMM65 uses.
using System;

namespace Vim25Api
{
    [Serializable] public class VirtualDeviceBackingInfo : DynamicData { }
    [Serializable] public class VirtualDeviceFileBackingInfo : VirtualDeviceBackingInfo { public string fileName; public ManagedObjectReference datastore; public string backingObjectId; }
    [Serializable] public class VirtualDeviceDeviceBackingInfo : VirtualDeviceBackingInfo { public string deviceName; public bool useAutoDetect; public bool useAutoDetectSpecified; }
    [Serializable] public class VirtualDeviceRemoteDeviceBackingInfo : VirtualDeviceBackingInfo { public string deviceName; public bool useAutoDetect; public bool useAutoDetectSpecified; }
    [Serializable] public class VirtualDevicePipeBackingInfo : VirtualDeviceBackingInfo { public string pipeName; }
    [Serializable] public class VirtualDeviceURIBackingInfo : VirtualDeviceBackingInfo { public string serviceURI, direction, proxyURI; }
    [Serializable] public class VirtualDeviceConnectInfo : DynamicData
    {
        public bool startConnected, allowGuestControl, connected;
        public string status;
        /// <summary>
        /// migrateConnect is a bool here. In the vim25 schema it is an optional string naming what
        /// happens to the connection on migration, so values cannot be mapped one to one.
        /// </summary>
        public bool migrateConnect;
    }
    [Serializable] public class VirtualDeviceBusSlotInfo : DynamicData { }
    [Serializable] public class VirtualDevice : DynamicData
    {
        public int key;
        public Description deviceInfo;
        public VirtualDeviceBackingInfo backing;
        public VirtualDeviceConnectInfo connectable;
        public VirtualDeviceBusSlotInfo slotInfo;
        public int controllerKey; public bool controllerKeySpecified;
        public int unitNumber; public bool unitNumberSpecified;
    }

    // controllers
    [Serializable] public class VirtualController : VirtualDevice { public int busNumber; public int[] device; }
    [Serializable] public enum VirtualSCSISharing { noSharing, virtualSharing, physicalSharing }
    [Serializable] public class VirtualSCSIController : VirtualController
    {
        public bool hotAddRemove; public bool hotAddRemoveSpecified;
        public VirtualSCSISharing sharedBus;
        public int scsiCtlrUnitNumber; public bool scsiCtlrUnitNumberSpecified;
    }
    [Serializable] public class ParaVirtualSCSIController : VirtualSCSIController { }
    [Serializable] public class VirtualLsiLogicController : VirtualSCSIController { }
    [Serializable] public class VirtualLsiLogicSASController : VirtualSCSIController { }
    [Serializable] public class VirtualBusLogicController : VirtualSCSIController { }
    [Serializable] public class VirtualIDEController : VirtualController { }
    [Serializable] public class VirtualSATAController : VirtualController { }
    [Serializable] public class VirtualAHCIController : VirtualSATAController { }
    [Serializable] public class VirtualNVMEController : VirtualController { }
    [Serializable] public class VirtualPCIController : VirtualController { }
    [Serializable] public class VirtualPS2Controller : VirtualController { }
    [Serializable] public class VirtualSIOController : VirtualController { }
    [Serializable] public class VirtualUSBController : VirtualController
    {
        public bool autoConnectDevices; public bool autoConnectDevicesSpecified;
        public bool ehciEnabled; public bool ehciEnabledSpecified;
    }
    [Serializable] public class VirtualUSBXHCIController : VirtualController { public bool autoConnectDevices; public bool autoConnectDevicesSpecified; }

    // disks
    [Serializable] public class VirtualDisk : VirtualDevice
    {
        public long capacityInKB;
        public long capacityInBytes; public bool capacityInBytesSpecified;
        public SharesInfo shares;
        public StorageIOAllocationInfo storageIOAllocation;
        public string diskObjectId;
        public VirtualDiskVFlashCacheConfigInfo vFlashCacheConfigInfo;
        public string[] iofilter;
        public ID vDiskId;
        public bool nativeUnmanagedLinkedClone; public bool nativeUnmanagedLinkedCloneSpecified;
    }
    [Serializable] public class SharesInfo : DynamicData { public int shares; public string level; }
    [Serializable] public class StorageIOAllocationInfo : DynamicData { public long limit; public bool limitSpecified; }
    [Serializable] public class VirtualDiskVFlashCacheConfigInfo : DynamicData { }
    [Serializable] public class ID : DynamicData { public string id; }
    [Serializable] public class VirtualDiskFlatVer2BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string diskMode;
        public bool split, writeThrough, thinProvisioned, eagerlyScrub;
        public bool splitSpecified, writeThroughSpecified, thinProvisionedSpecified, eagerlyScrubSpecified;
        public string uuid, contentId, changeId, deltaDiskFormat, deltaDiskFormatVariant, sharing;
        public VirtualDiskFlatVer2BackingInfo parent;
        public bool digestEnabled; public bool digestEnabledSpecified;
        public int deltaGrainSize; public bool deltaGrainSizeSpecified;
        public CryptoKeyId keyId;
    }
    [Serializable] public class VirtualDiskSparseVer2BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string diskMode, uuid, contentId, changeId;
        public bool split, writeThrough; public bool splitSpecified, writeThroughSpecified;
        public long spaceUsedInKB; public bool spaceUsedInKBSpecified;
        public VirtualDiskSparseVer2BackingInfo parent;
    }
    [Serializable] public class VirtualDiskRawDiskMappingVer1BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string lunUuid, deviceName, compatibilityMode, diskMode, uuid, contentId, changeId, sharing;
        public VirtualDiskRawDiskMappingVer1BackingInfo parent;
    }
    [Serializable] public class VirtualDiskSeSparseBackingInfo : VirtualDeviceFileBackingInfo { public string diskMode, uuid, contentId, changeId; public bool writeThrough; public bool writeThroughSpecified; public VirtualDiskSeSparseBackingInfo parent; }

    // cd-rom, floppy, serial, usb, misc
    [Serializable] public class VirtualCdrom : VirtualDevice { }
    [Serializable] public class VirtualCdromIsoBackingInfo : VirtualDeviceFileBackingInfo { }
    [Serializable] public class VirtualCdromRemoteAtapiBackingInfo : VirtualDeviceRemoteDeviceBackingInfo { }
    [Serializable] public class VirtualCdromRemotePassthroughBackingInfo : VirtualDeviceRemoteDeviceBackingInfo { public bool exclusive; }
    [Serializable] public class VirtualFloppy : VirtualDevice { }
    [Serializable] public class VirtualFloppyDeviceBackingInfo : VirtualDeviceDeviceBackingInfo { }
    [Serializable] public class VirtualSerialPort : VirtualDevice { public bool yieldOnPoll; }
    [Serializable] public class VirtualSerialPortDeviceBackingInfo : VirtualDeviceDeviceBackingInfo { }
    [Serializable] public class VirtualSerialPortFileBackingInfo : VirtualDeviceFileBackingInfo { }
    [Serializable] public class VirtualSerialPortPipeBackingInfo : VirtualDevicePipeBackingInfo { public string endpoint; public bool noRxLoss; public bool noRxLossSpecified; }
    [Serializable] public class VirtualSerialPortURIBackingInfo : VirtualDeviceURIBackingInfo { }
    [Serializable] public class VirtualUSB : VirtualDevice
    {
        public bool connected;
        public int vendor; public bool vendorSpecified;
        public int product; public bool productSpecified;
        public string[] family, speed;
    }
    [Serializable] public class VirtualUSBUSBBackingInfo : VirtualDeviceDeviceBackingInfo { }
    [Serializable] public class VirtualUSBRemoteHostBackingInfo : VirtualDeviceDeviceBackingInfo { public string hostname; }
    [Serializable] public class VirtualUSBRemoteClientBackingInfo : VirtualDeviceRemoteDeviceBackingInfo { public string hostname; }
    [Serializable] public class VirtualKeyboard : VirtualDevice { }
    [Serializable] public class VirtualPointingDevice : VirtualDevice { }
    [Serializable] public class VirtualPointingDeviceDeviceBackingInfo : VirtualDeviceDeviceBackingInfo { public string hostPointingDevice; }
    [Serializable] public class VirtualMachineVideoCard : VirtualDevice
    {
        public long videoRamSizeInKB; public bool videoRamSizeInKBSpecified;
        public int numDisplays; public bool numDisplaysSpecified;
        public bool useAutoDetect; public bool useAutoDetectSpecified;
        public bool enable3DSupport; public bool enable3DSupportSpecified;
        public string use3dRenderer;
        public long graphicsMemorySizeInKB; public bool graphicsMemorySizeInKBSpecified;
    }
    [Serializable] public class VirtualMachineVMCIDevice : VirtualDevice
    {
        public long id; public bool idSpecified;
        public bool allowUnrestrictedCommunication; public bool allowUnrestrictedCommunicationSpecified;
        public bool filterEnable; public bool filterEnableSpecified;
    }
    [Serializable] public class VirtualPCIPassthrough : VirtualDevice { }
    [Serializable] public class VirtualPCIPassthroughVmiopBackingInfo : VirtualPCIPassthroughPluginBackingInfo { public string vgpu; }
    [Serializable] public class VirtualPCIPassthroughPluginBackingInfo : VirtualDeviceBackingInfo { }
    [Serializable] public class VirtualSCSIPassthrough : VirtualDevice { }

    // network cards
    [Serializable] public class VirtualEthernetCard : VirtualDevice
    {
        public string addressType, macAddress;
        public bool wakeOnLanEnabled; public bool wakeOnLanEnabledSpecified;
        public VirtualEthernetCardResourceAllocation resourceAllocation;
        public string externalId;
        public bool uptCompatibilityEnabled; public bool uptCompatibilityEnabledSpecified;
    }
    [Serializable] public class VirtualEthernetCardResourceAllocation : DynamicData { public long reservation; public bool reservationSpecified; }
    [Serializable] public class VirtualE1000 : VirtualEthernetCard { }
    [Serializable] public class VirtualE1000e : VirtualEthernetCard { }
    [Serializable] public class VirtualPCNet32 : VirtualEthernetCard { }
    [Serializable] public class VirtualVmxnet : VirtualEthernetCard { }
    [Serializable] public class VirtualVmxnet2 : VirtualVmxnet { }
    [Serializable] public class VirtualVmxnet3 : VirtualVmxnet { }
    [Serializable] public class VirtualSriovEthernetCard : VirtualEthernetCard { public bool allowGuestOSMtuChange; public bool allowGuestOSMtuChangeSpecified; }
    [Serializable] public class VirtualEthernetCardNetworkBackingInfo : VirtualDeviceDeviceBackingInfo { public ManagedObjectReference network; public bool inPassthroughMode; public bool inPassthroughModeSpecified; }
    [Serializable] public class DistributedVirtualSwitchPortConnection : DynamicData { public string switchUuid, portgroupKey, portKey; public int connectionCookie; public bool connectionCookieSpecified; }
    [Serializable] public class VirtualEthernetCardDistributedVirtualPortBackingInfo : VirtualDeviceBackingInfo { public DistributedVirtualSwitchPortConnection port; }

    // device changes
    [Serializable] public enum VirtualDeviceConfigSpecOperation { add, remove, edit }
    [Serializable] public enum VirtualDeviceConfigSpecFileOperation { create, destroy, replace }
    [Serializable] public class VirtualDeviceConfigSpec : DynamicData
    {
        public VirtualDeviceConfigSpecOperation operation; public bool operationSpecified;
        public VirtualDeviceConfigSpecFileOperation fileOperation; public bool fileOperationSpecified;
        public VirtualDevice device;
        public VirtualMachineProfileSpec[] profile;
    }
    [Serializable] public class VirtualMachineProfileSpec : DynamicData { }
}
