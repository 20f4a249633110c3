/*
 * Builds a restore-oriented snapshot of a virtual machine's disks and boot order from its vSphere
 * configuration. FromConfig indexes the controllers by device key. It then turns each virtual disk
 * into an inventory item whose logical id comes from the controller type, bus and unit, with
 * identity fields taken from the backing by ReadBacking. Boot order entries are reduced to a kind
 * and a device key. A null configuration, hardware section or device list yields an empty
 * inventory rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Vim25Api;

namespace VMM65
{
    internal static class VmRestoreDiskInventoryAdapter
    {
        internal static VmRestoreDiskInventory FromConfig(VirtualMachineConfigInfo config)
        {
            VmRestoreDiskInventory inventory = new VmRestoreDiskInventory
            {
                SourceBootOptions = config == null ? null : config.bootOptions
            };
            VirtualDevice[] devices = config != null && config.hardware != null && config.hardware.device != null
                ? config.hardware.device
                : new VirtualDevice[0];
            // Controllers are indexed by device key so each disk can find its parent through
            // controllerKey; ToDictionary throws if two controllers share a key.
            Dictionary<int, VirtualController> controllers = devices.OfType<VirtualController>().ToDictionary(x => x.key);
            foreach (VirtualDisk disk in devices.OfType<VirtualDisk>())
            {
                VirtualController controller;
                // When the disk's controller key is not in the list, TryGetValue leaves controller
                // null and the defaults below apply.
                controllers.TryGetValue(disk.controllerKey, out controller);
                string uuid;
                string objectId;
                string descriptor;
                string diskMode;
                VmRestoreDiskBackingKind kind;
                ReadBacking(disk.backing, out uuid, out objectId, out descriptor, out diskMode, out kind);
                // A disk whose controller is absent gets bus -1 and family "missing", and a disk
                // without a unit number gets unit -1, so a logical id still forms, for example
                // "disk:missing:-1:-1".
                int busNumber = controller == null ? -1 : controller.busNumber;
                int unitNumber = disk.unitNumberSpecified ? disk.unitNumber : -1;
                string controllerFamily = controller == null ? "missing" : controller.GetType().Name;
                // The logical id is the controller's SDK type name, bus and unit, cut to 128
                // characters. A type named VirtualLsiLogicController on bus 0 with unit 1 gives
                // "disk:VirtualLsiLogicController:0:1". UUID and object id are trimmed and
                // lower-cased, while the descriptor path keeps its case.
                inventory.Disks.Add(new VmRestoreDiskInventoryItem
                {
                    LogicalId = Bound("disk:" + controllerFamily + ":" + busNumber + ":" + unitNumber), DeviceKey = disk.key, Uuid = Normalize(uuid),
                    BackingObjectId = Normalize(objectId), DescriptorPath = descriptor ?? string.Empty,
                    ControllerFamily = controllerFamily, BusNumber = busNumber, UnitNumber = unitNumber,
                    CapacityInBytes = disk.capacityInBytes, BackingKind = kind, DiskMode = diskMode ?? string.Empty,
                    Sharing = ReadStringProperty(disk, "sharing")
                });
            }
            VirtualMachineBootOptionsBootableDevice[] boot = config != null && config.bootOptions != null && config.bootOptions.bootOrder != null
                ? config.bootOptions.bootOrder
                : new VirtualMachineBootOptionsBootableDevice[0];
            foreach (VirtualMachineBootOptionsBootableDevice item in boot)
            {
                VirtualMachineBootOptionsBootableDiskDevice disk = item as VirtualMachineBootOptionsBootableDiskDevice;
                VirtualMachineBootOptionsBootableEthernetDevice network = item as VirtualMachineBootOptionsBootableEthernetDevice;
                // Each boot entry is classified by its SDK type; only disk and ethernet entries
                // carry a device key, so CD-ROM and other entries get 0.
                inventory.BootOrder.Add(new VmRestoreBootInventoryItem { Kind = disk != null ? "disk" : network != null ? "network" : item is VirtualMachineBootOptionsBootableCdromDevice ? "cdrom" : "other", DeviceKey = disk != null ? disk.deviceKey : network != null ? network.deviceKey : 0 });
            }
            return inventory;
        }

        /// <summary>
        /// Only flat version 2 and raw device mapping version 1 backings yield identity; any other
        /// or null backing sets every out value to empty and the kind to Unknown.
        /// </summary>
        private static void ReadBacking(VirtualDeviceBackingInfo backing, out string uuid, out string objectId, out string descriptor, out string diskMode, out VmRestoreDiskBackingKind kind)
        {
            VirtualDiskFlatVer2BackingInfo flat = backing as VirtualDiskFlatVer2BackingInfo;
            if (flat != null)
            {
                uuid = flat.uuid;
                // backingObjectId is read by name through reflection, so a backing type without
                // that property gives an empty string instead of failing.
                objectId = ReadStringProperty(flat, "backingObjectId");
                descriptor = flat.fileName;
                diskMode = flat.diskMode;
                kind = VmRestoreDiskBackingKind.FlatVmdk;
                return;
            }
            VirtualDiskRawDiskMappingVer1BackingInfo rdm = backing as VirtualDiskRawDiskMappingVer1BackingInfo;
            if (rdm != null)
            {
                uuid = rdm.uuid;
                objectId = ReadStringProperty(rdm, "backingObjectId");
                descriptor = rdm.fileName;
                diskMode = rdm.diskMode;
                kind = VmRestoreDiskBackingKind.RawDiskMapping;
                return;
            }
            uuid = string.Empty;
            objectId = string.Empty;
            descriptor = string.Empty;
            diskMode = string.Empty;
            kind = VmRestoreDiskBackingKind.Unknown;
        }

        /// <summary>
        /// Returns the named public property's value as text, or empty when the object is null, the
        /// property does not exist or its value is null.
        /// </summary>
        private static string ReadStringProperty(object value, string name)
        {
            if (value == null) return string.Empty;
            PropertyInfo property = value.GetType().GetProperty(name);
            object raw = property == null ? null : property.GetValue(value, null);
            return raw == null ? string.Empty : raw.ToString();
        }

        internal static string Normalize(string value) { return (value ?? string.Empty).Trim().ToLowerInvariant(); }
        /// <summary>
        /// Keeps at most the first 128 characters; null becomes empty.
        /// </summary>
        internal static string Bound(string value)
        {
            string text = value ?? string.Empty;
            return text.Length <= 128 ? text : text.Substring(0, 128);
        }
    }
}
