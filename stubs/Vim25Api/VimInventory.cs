// Stand-in for the managed objects of a vCenter/ESXi inventory (folders, datacenter, compute resources, hosts,
// datastores, networks, VMs, snapshots, tasks, licence manager): their properties computed from the host model.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MOR = Vim25Api.ManagedObjectReference;

namespace Vim25Api
{
    public partial class VimPortTypeClient
    {
        internal static string ComputeId(ModelHost h) { return h.id + "-compute-res"; }
        internal static string PoolId(ModelHost h) { return h.id + "-root-pool"; }
        internal static string NetworkId(string pg) { return "HaNetwork-" + pg; }
        internal static string SnapshotId(ModelVm vm, ModelSnapshot s) { return vm.id + "-snapshot-" + s.id; }

        static readonly Dictionary<string, string[]> PropertyNames = new Dictionary<string, string[]>
        {
            { "Folder", new[] { "name", "parent", "childEntity", "childType" } },
            { "Datacenter", new[] { "name", "parent", "vmFolder", "hostFolder", "datastoreFolder", "networkFolder", "datastore", "network" } },
            { "ComputeResource", new[] { "name", "parent", "host", "resourcePool", "datastore", "network", "environmentBrowser" } },
            { "ResourcePool", new[] { "name", "parent", "owner", "vm", "resourcePool" } },
            { "HostSystem", new[] { "name", "parent", "vm", "datastore", "network", "config", "runtime", "summary", "hardware", "capability", "configManager", "datastoreBrowser" } },
            { "Datastore", new[] { "name", "parent", "summary", "info", "host", "vm", "browser", "capability" } },
            { "Network", new[] { "name", "parent", "host", "vm", "summary" } },
            { "VirtualMachine", new[] { "name", "parent", "config", "runtime", "summary", "snapshot", "rootSnapshot", "datastore", "network", "resourcePool", "guest", "environmentBrowser" } },
            { "VirtualMachineSnapshot", new[] { "config", "childSnapshot", "vm" } },
            { "Task", new[] { "info" } },
            { "LicenseManager", new[] { "licenses", "licensedEdition" } },
            { "HostDatastoreBrowser", new[] { "datastore" } },
        };

        static IEnumerable<string> AllProperties(string type)
        {
            string[] names;
            return PropertyNames.TryGetValue(type, out names) ? names : new string[0];
        }

        /// <summary>The value of the longest property path prefix this object knows; used = segments taken.</summary>
        object RootProperty(Inventory inv, MOR obj, string[] parts, out int used)
        {
            used = 1;
            string p = parts[0];
            switch (obj.type)
            {
                case "Folder": return FolderProperty(inv, obj.Value, p, ref used);
                case "Datacenter": return DatacenterProperty(inv, p, ref used);
                case "ComputeResource":
                case "ResourcePool":
                case "HostSystem":
                    {
                        var h = inv.hosts.FirstOrDefault(x => obj.Value == (obj.type == "HostSystem" ? x.id : obj.type == "ComputeResource" ? ComputeId(x) : PoolId(x)));
                        if (h == null) break;
                        if (obj.type == "ComputeResource") return ComputeProperty(inv, h, p, ref used);
                        if (obj.type == "ResourcePool") return PoolProperty(inv, h, p, ref used);
                        return HostProperty(inv, h, parts, ref used);
                    }
                case "Datastore":
                    {
                        var ds = inv.datastores.FirstOrDefault(x => x.id == obj.Value);
                        if (ds != null) return DatastoreProperty(inv, ds, p, ref used);
                        break;
                    }
                case "HostDatastoreBrowser":
                    if (p == "datastore") return inv.datastores.Select(d => Mor("Datastore", d.id)).ToArray();
                    break;
                case "Network":
                    {
                        string pg = obj.Value.StartsWith("HaNetwork-") ? obj.Value.Substring(10) : null;
                        var hosts = inv.hosts.Where(h => h.portgroups.Contains(pg)).ToList();
                        if (hosts.Count == 0) break;
                        switch (p)
                        {
                            case "name": return pg;
                            case "parent": return Mor("Folder", "ha-folder-network");
                            case "host": return hosts.Select(h => Mor("HostSystem", h.id)).ToArray();
                            case "vm": return inv.vms.Where(v => VmNetworks(inv, v).Contains(pg)).Select(v => Mor("VirtualMachine", v.id)).ToArray();
                            case "summary": return new NetworkSummary { network = obj, name = pg, accessible = true };
                        }
                        break;
                    }
                case "VirtualMachine":
                    {
                        var vm = inv.vms.FirstOrDefault(x => x.id == obj.Value);
                        if (vm != null) return VmProperty(inv, vm, p, ref used);
                        break;
                    }
                case "VirtualMachineSnapshot":
                    foreach (var vm in inv.vms)
                        foreach (var s in vm.snapshots)
                            if (SnapshotId(vm, s) == obj.Value)
                                switch (p)
                                {
                                    case "config": return VmConfig(inv, vm, Vmx.Read(Path.Combine(Path.GetDirectoryName(m_model.VmxLocal(inv, vm)), s.vmsn)), s);
                                    case "childSnapshot": return vm.snapshots.Where(c => c.parent == s.id).Select(c => Mor("VirtualMachineSnapshot", SnapshotId(vm, c))).ToArray();
                                    case "vm": return Mor("VirtualMachine", vm.id);
                                }
                    break;
                case "Task":
                    {
                        TaskInfo info;
                        if (p == "info" && Tasks.TryGetValue(obj.Value, out info)) return info;
                        break;
                    }
                case "LicenseManager":
                    {
                        // a host's own licence manager (configManager.licenseManager) answers for that host only
                        var hosts = inv.hosts.Where(h => !obj.Value.EndsWith("-licensemanager") || h.id + "-licensemanager" == obj.Value).ToList();
                        if (p == "licenses") return hosts.Select(h => h.licence).Distinct().Select(Licence).ToArray();
                        if (p == "licensedEdition") return Licence(hosts.Count > 0 ? hosts[0].licence : "free").editionKey;
                        break;
                    }
            }
            used = 0;
            return null;
        }

        static LicenseManagerLicenseInfo Licence(string licence)
        {
            bool free = licence != "paid";
            return new LicenseManagerLicenseInfo
            {
                licenseKey = free ? "00000-00000-00000-00000-00000" : "4N0A1-0000K-00000-00000-00000",
                editionKey = free ? "esxBasic" : "esx.enterprisePlus.cpuPackage",
                name = free ? "VMware vSphere 7 Hypervisor" : "VMware vSphere 7 Enterprise Plus",
                total = free ? 0 : 2, used = 1, usedSpecified = true, costUnit = "cpuPackage",
            };
        }

        object FolderProperty(Inventory inv, string id, string p, ref int used)
        {
            string[] known = { "ha-folder-root", "ha-folder-vm", "ha-folder-host", "ha-folder-datastore", "ha-folder-network" };
            var sub = inv.folders.FirstOrDefault(f => f.id == id);
            if (sub != null)
                switch (p)
                {
                    case "name": return sub.name;
                    case "parent": return Mor("Folder", sub.parent);
                    case "childType": return new[] { "Folder", "VirtualMachine" };
                    case "childEntity": return VmFolderChildren(inv, id);
                }
            if (!known.Contains(id)) { used = 0; return null; }
            switch (p)
            {
                case "name": return id == "ha-folder-root" ? "Datacenters" : id.Substring(10);
                case "parent": return id == "ha-folder-root" ? null : Mor("Datacenter", "ha-datacenter");
                case "childType":
                    return id == "ha-folder-root" ? new[] { "Folder", "Datacenter" } : id == "ha-folder-vm" ? new[] { "Folder", "VirtualMachine" }
                        : id == "ha-folder-host" ? new[] { "Folder", "ComputeResource" } : id == "ha-folder-datastore" ? new[] { "Folder", "Datastore" } : new[] { "Folder", "Network" };
                case "childEntity":
                    switch (id)
                    {
                        case "ha-folder-root": return new[] { Mor("Datacenter", "ha-datacenter") };
                        case "ha-folder-vm": return VmFolderChildren(inv, id);
                        case "ha-folder-host": return inv.hosts.Select(h => Mor("ComputeResource", ComputeId(h))).ToArray();
                        case "ha-folder-datastore": return inv.datastores.Select(d => Mor("Datastore", d.id)).ToArray();
                        default: return inv.hosts.SelectMany(h => h.portgroups).Distinct().Select(n => Mor("Network", NetworkId(n))).ToArray();
                    }
            }
            used = 0;
            return null;
        }

        static MOR[] VmFolderChildren(Inventory inv, string id)
        {
            return inv.folders.Where(f => f.parent == id).Select(f => Mor("Folder", f.id))
                .Concat(inv.vms.Where(v => (v.folder ?? "ha-folder-vm") == id).Select(v => Mor("VirtualMachine", v.id))).ToArray();
        }

        object DatacenterProperty(Inventory inv, string p, ref int used)
        {
            switch (p)
            {
                case "name": return inv.datacenter;
                case "parent": return Mor("Folder", "ha-folder-root");
                case "vmFolder": return Mor("Folder", "ha-folder-vm");
                case "hostFolder": return Mor("Folder", "ha-folder-host");
                case "datastoreFolder": return Mor("Folder", "ha-folder-datastore");
                case "networkFolder": return Mor("Folder", "ha-folder-network");
                case "datastore": return inv.datastores.Select(d => Mor("Datastore", d.id)).ToArray();
                case "network": return inv.hosts.SelectMany(h => h.portgroups).Distinct().Select(n => Mor("Network", NetworkId(n))).ToArray();
            }
            used = 0;
            return null;
        }

        object ComputeProperty(Inventory inv, ModelHost h, string p, ref int used)
        {
            switch (p)
            {
                case "name": return h.name;
                case "parent": return Mor("Folder", "ha-folder-host");
                case "host": return new[] { Mor("HostSystem", h.id) };
                case "resourcePool": return Mor("ResourcePool", PoolId(h));
                case "datastore": return h.datastores.Select(d => Mor("Datastore", DsId(inv, d))).ToArray();
                case "network": return h.portgroups.Select(n => Mor("Network", NetworkId(n))).ToArray();
                case "environmentBrowser": return Mor("EnvironmentBrowser", h.id + "-env-browser");
            }
            used = 0;
            return null;
        }

        object PoolProperty(Inventory inv, ModelHost h, string p, ref int used)
        {
            switch (p)
            {
                case "name": return "Resources";
                case "parent":
                case "owner": return Mor("ComputeResource", ComputeId(h));
                case "vm": return inv.vms.Where(v => v.host == h.id).Select(v => Mor("VirtualMachine", v.id)).ToArray();
                case "resourcePool": return new MOR[0];
            }
            used = 0;
            return null;
        }

        static string DsId(Inventory inv, string name)
        {
            var d = inv.datastores.FirstOrDefault(x => x.name == name);
            return d == null ? name : d.id;
        }

        object HostProperty(Inventory inv, ModelHost h, string[] parts, ref int used)
        {
            switch (parts[0])
            {
                case "name": return h.name;
                case "parent": return Mor("ComputeResource", ComputeId(h));
                case "vm": return inv.vms.Where(v => v.host == h.id).Select(v => Mor("VirtualMachine", v.id)).ToArray();
                case "datastore": return h.datastores.Select(d => Mor("Datastore", DsId(inv, d))).ToArray();
                case "network": return h.portgroups.Select(n => Mor("Network", NetworkId(n))).ToArray();
                case "datastoreBrowser": return Mor("HostDatastoreBrowser", h.id + "-datastorebrowser");
                case "configManager": return ConfigManager(h);
                case "runtime": return HostRuntime();
                // Capability is one fixed set of limits and flags for every host in this stub,
                // unlike vSphere, where each host reports what its own hardware and build support.
                case "capability": return new HostCapability { maxSupportedVMs = 1024, maxSupportedVMsSpecified = true, maxSupportedVcpus = 256, maxSupportedVcpusSpecified = true, nestedHVSupported = true, nestedHVSupportedSpecified = true, tpmSupported = false, tpmSupportedSpecified = true, nfsSupported = true, deltaDiskBackingsSupported = true, supportedVmfsMajorVersion = new[] { "6" } };
                case "hardware":
                    return new HostHardwareInfo
                    {
                        systemInfo = new HostSystemInfo { vendor = h.vendor, model = h.model, uuid = "4c4c4544-0000-1000-8000-" + h.id.GetHashCode().ToString("x8") + "0000" },
                        cpuInfo = new HostCpuInfo { numCpuPackages = (short)h.numCpuPackages, numCpuCores = (short)h.numCpuCores, numCpuThreads = (short)h.numCpuThreads, hz = h.cpuMhz * 1000000L },
                        cpuPkg = Enumerable.Range(0, h.numCpuPackages).Select(i => new HostCpuPackage { index = (short)i, vendor = "intel", description = h.cpuModel, hz = h.cpuMhz * 1000000L }).ToArray(),
                        memorySize = h.memoryMB * 1024 * 1024,
                        biosInfo = new HostBIOSInfo { vendor = h.biosVendor, biosVersion = "VMW71.00V", firmwareType = "UEFI" },
                    };
                // The summary fixes overallStatus at green and numNics and numHBAs at 1, while
                // vSphere derives the status from the host's health and alarms and counts the
                // adapters the host really has.
                case "summary":
                    return new HostListSummary
                    {
                        host = Mor("HostSystem", h.id),
                        hardware = new HostHardwareSummary { vendor = h.vendor, model = h.model, cpuModel = h.cpuModel, cpuMhz = h.cpuMhz, memorySize = h.memoryMB * 1024 * 1024, numCpuPkgs = (short)h.numCpuPackages, numCpuCores = (short)h.numCpuCores, numCpuThreads = (short)h.numCpuThreads, numNics = 1, numHBAs = 1 },
                        runtime = HostRuntime(),
                        config = new HostConfigSummary { name = h.name, port = 443, product = About(inv) },
                        overallStatus = ManagedEntityStatus.green,
                    };
                // Config lists the same single vmk0 virtual nic, vmhba0 adapter and local disk for
                // every host, while vSphere lists the host's actual network adapters and storage
                // devices.
                case "config":
                    return new HostConfigInfo
                    {
                        host = Mor("HostSystem", h.id),
                        product = About(new Inventory { apiType = "HostAgent", version = inv.version, build = inv.build }),
                        network = new HostNetworkInfo
                        {
                            portgroup = h.portgroups.Select(n => new HostPortGroup { key = "key-vim.host.PortGroup-" + n, spec = new HostPortGroupSpec { name = n, vswitchName = "vSwitch0" } }).ToArray(),
                            vnic = new[] { new HostVirtualNic { device = "vmk0", key = "key-vim.host.VirtualNic-vmk0", portgroup = "Management Network", spec = new HostVirtualNicSpec { mac = "00:50:56:00:00:01", ip = new HostIpConfig { ipAddress = h.name, subnetMask = "255.255.255.0" } } } },
                        },
                        storageDevice = new HostStorageDeviceInfo
                        {
                            hostBusAdapter = new[] { new HostHostBusAdapter { key = "key-vim.host.BlockHba-vmhba0", device = "vmhba0", model = "PVSCSI SCSI Controller", driver = "pvscsi", status = "unknown" } },
                            scsiLun = new ScsiLun[] { new HostScsiDisk { key = "key-vim.host.ScsiDisk-0000", canonicalName = "mpx.vmhba0:C0:T0:L0", deviceName = "/vmfs/devices/disks/mpx.vmhba0:C0:T0:L0", lunType = "disk", vendor = "VMware", model = "Virtual disk", displayName = "Local VMware Disk", capacity = new HostDiskDimensionsLba { blockSize = 512, block = 1L << 30 } } },
                        },
                        certificate = DatastoreFileService.CertificateDer(m_model.Root),
                        nasVolumes = inv.datastores.Where(d => d.type == "NFS" && h.datastores.Contains(d.name)).Select(d => new HostNasVolume { type = "NFS", name = d.name, remoteHost = d.remoteHost, remotePath = d.remotePath, capacity = d.capacityMB << 20 }).ToArray(),
                        option = h.options.Select(kv => new OptionValue { key = kv.Key, value = kv.Value }).ToArray(),
                    };
            }
            used = 0;
            return null;
        }

        static HostRuntimeInfo HostRuntime()
        {
            // Every host here is always connected, powered on and out of maintenance mode, whereas
            // vSphere reports each host's actual connection, power and maintenance state.
            return new HostRuntimeInfo { connectionState = HostSystemConnectionState.connected, powerState = HostSystemPowerState.poweredOn, inMaintenanceMode = false };
        }

        static HostConfigManager ConfigManager(ModelHost h)
        {
            return new HostConfigManager
            {
                datastoreSystem = Mor("HostDatastoreSystem", h.id + "-datastoresystem"),
                storageSystem = Mor("HostStorageSystem", h.id + "-storagesystem"),
                networkSystem = Mor("HostNetworkSystem", h.id + "-networksystem"),
                serviceSystem = Mor("HostServiceSystem", h.id + "-servicesystem"),
                advancedOption = Mor("OptionManager", h.id + "-advopt"),
                licenseManager = Mor("LicenseManager", h.id + "-licensemanager"),
            };
        }

        object DatastoreProperty(Inventory inv, ModelDatastore ds, string p, ref int used)
        {
            var self = Mor("Datastore", ds.id);
            var hosts = inv.hosts.Where(h => h.datastores.Contains(ds.name)).ToList();
            switch (p)
            {
                case "name": return ds.name;
                case "parent": return Mor("Folder", "ha-folder-datastore");
                case "summary": return DsSummary(inv, ds);
                case "info":
                    {
                        long free = FreeSpace(inv, ds);
                        string url = DsUrl(inv, ds);
                        if (ds.type == "NFS")
                            return new NasDatastoreInfo { name = ds.name, url = url, freeSpace = free, maxFileSize = 62L << 40, maxVirtualDiskCapacity = 62L << 40, maxVirtualDiskCapacitySpecified = true, nas = new HostNasVolume { type = "NFS", name = ds.name, remoteHost = ds.remoteHost, remotePath = ds.remotePath, capacity = ds.capacityMB << 20 } };
                        return new VmfsDatastoreInfo { name = ds.name, url = url, freeSpace = free, maxFileSize = 62L << 40, maxVirtualDiskCapacity = 62L << 40, maxVirtualDiskCapacitySpecified = true, vmfs = new HostVmfsVolume { type = "VMFS", name = ds.name, capacity = ds.capacityMB << 20, blockSizeMb = 1, majorVersion = 6, version = "6.82", uuid = ds.id, local = true, localSpecified = true, extent = new[] { new HostScsiDiskPartition { diskName = "mpx.vmhba0:C0:T0:L0", partition = 3 } } } };
                    }
                // Each mount here carries only the host key and no mountInfo, which vSphere fills
                // in for every mount with its path, access mode and mounted state.
                case "host": return hosts.Select(h => new DatastoreHostMount { key = Mor("HostSystem", h.id) }).ToArray();
                case "vm": return inv.vms.Where(v => v.vmx != null && v.vmx.StartsWith("[" + ds.name + "]")).Select(v => Mor("VirtualMachine", v.id)).ToArray();
                case "browser": return Mor("HostDatastoreBrowser", (hosts.Count > 0 ? hosts[0].id : "ha-host") + "-datastorebrowser");
                case "capability": return new DatastoreCapability { directoryHierarchySupported = true, perFileThinProvisioningSupported = true, rawDiskMappingsSupported = ds.type != "NFS" };
            }
            used = 0;
            return null;
        }

        long FreeSpace(Inventory inv, ModelDatastore ds)
        {
            long usedBytes = 0;
            var dir = new DirectoryInfo(m_model.DatastoreFolder(ds.name));
            if (dir.Exists) foreach (var f in dir.EnumerateFiles("*", SearchOption.AllDirectories)) usedBytes += f.Length;
            return Math.Max(0, (ds.capacityMB << 20) - usedBytes);
        }

        /// <summary>A datastore's url: a vCenter's "ds:///vmfs/volumes/<id>/", an ESXi host agent's shell path "/vmfs/volumes/<id>".</summary>
        static string DsUrl(Inventory inv, ModelDatastore ds)
        {
            return inv.apiType == "VirtualCenter" ? "ds:///vmfs/volumes/" + ds.id + "/" : "/vmfs/volumes/" + ds.id;
        }

        DatastoreSummary DsSummary(Inventory inv, ModelDatastore ds)
        {
            return new DatastoreSummary
            {
                datastore = Mor("Datastore", ds.id), name = ds.name, url = DsUrl(inv, ds), type = ds.type,
                capacity = ds.capacityMB << 20, freeSpace = FreeSpace(inv, ds), accessible = Directory.Exists(m_model.DatastoreFolder(ds.name)),
                multipleHostAccess = inv.hosts.Count(h => h.datastores.Contains(ds.name)) > 1, multipleHostAccessSpecified = true, maintenanceMode = "normal",
            };
        }

        object VmProperty(Inventory inv, ModelVm vm, string p, ref int used)
        {
            var h = inv.hosts.FirstOrDefault(x => x.id == vm.host) ?? inv.hosts.First();
            var self = Mor("VirtualMachine", vm.id);
            string vmxLocal = m_model.VmxLocal(inv, vm);
            switch (p)
            {
                case "name": return vm.name;
                case "parent": return Mor("Folder", vm.folder ?? "ha-folder-vm");
                case "resourcePool": return Mor("ResourcePool", PoolId(h));
                case "environmentBrowser": return Mor("EnvironmentBrowser", h.id + "-env-browser");
                case "config": return vmxLocal != null && File.Exists(vmxLocal) ? VmConfig(inv, vm, Vmx.Read(vmxLocal), null) : null;
                case "runtime": return VmRuntime(inv, vm, h, vmxLocal);
                case "datastore": return VmDatastores(inv, vm).Select(d => Mor("Datastore", DsId(inv, d))).ToArray();
                case "network": return VmNetworks(inv, vm).Select(n => Mor("Network", NetworkId(n))).ToArray();
                // Guest always reports tools as not installed and not running in this stub, unlike
                // vSphere, which reports the guest tools' actual status and, while tools run, the
                // guest's IP address and host name.
                case "guest": return new GuestInfo { toolsStatus = VirtualMachineToolsStatus.toolsNotInstalled, toolsStatusSpecified = true, toolsRunningStatus = "guestToolsNotRunning", guestState = vm.power == "poweredOn" ? "running" : "notRunning" };
                case "snapshot":
                    if (vm.snapshots.Count == 0) return null;
                    return new VirtualMachineSnapshotInfo
                    {
                        currentSnapshot = vm.currentSnapshot == 0 ? null : Mor("VirtualMachineSnapshot", vm.id + "-snapshot-" + vm.currentSnapshot),
                        rootSnapshotList = SnapshotTrees(vm, 0),
                    };
                case "rootSnapshot": return vm.snapshots.Where(s => s.parent == 0).Select(s => Mor("VirtualMachineSnapshot", SnapshotId(vm, s))).ToArray();
                // QuickStats is left empty and overallStatus is fixed at green here, while vSphere
                // fills in live CPU and memory usage and derives the status from the VM's health
                // and alarms.
                case "summary":
                    {
                        var cfg = vmxLocal != null && File.Exists(vmxLocal) ? VmConfig(inv, vm, Vmx.Read(vmxLocal), null) : null;
                        var devs = cfg == null ? new VirtualDevice[0] : cfg.hardware.device;
                        return new VirtualMachineSummary
                        {
                            vm = self, runtime = VmRuntime(inv, vm, h, vmxLocal), overallStatus = ManagedEntityStatus.green,
                            guest = new VirtualMachineGuestSummary { guestId = cfg == null ? null : cfg.guestId, guestFullName = cfg == null ? null : cfg.guestFullName, toolsStatus = VirtualMachineToolsStatus.toolsNotInstalled, toolsStatusSpecified = true },
                            config = cfg == null ? new VirtualMachineConfigSummary { name = vm.name, vmPathName = vm.vmx } : new VirtualMachineConfigSummary
                            {
                                name = cfg.name, vmPathName = vm.vmx, guestId = cfg.guestId, guestFullName = cfg.guestFullName, uuid = cfg.uuid, instanceUuid = cfg.instanceUuid,
                                annotation = cfg.annotation, memorySizeMB = cfg.hardware.memoryMB, memorySizeMBSpecified = true, numCpu = cfg.hardware.numCPU, numCpuSpecified = true,
                                numEthernetCards = devs.Count(d => d is VirtualEthernetCard), numEthernetCardsSpecified = true, numVirtualDisks = devs.Count(d => d is VirtualDisk), numVirtualDisksSpecified = true,
                                hwVersion = cfg.version,
                            },
                            storage = new VirtualMachineStorageSummary { committed = VmCommitted(vmxLocal), timestamp = DateTime.UtcNow },
                            quickStats = new VirtualMachineQuickStats(),
                        };
                    }
            }
            used = 0;
            return null;
        }

        static long VmCommitted(string vmxLocal)
        {
            if (vmxLocal == null || !File.Exists(vmxLocal)) return 0;
            return new DirectoryInfo(Path.GetDirectoryName(vmxLocal)).GetFiles().Sum(f => f.Length);
        }

        VirtualMachineRuntimeInfo VmRuntime(Inventory inv, ModelVm vm, ModelHost h, string vmxLocal)
        {
            bool ok = vmxLocal != null && File.Exists(vmxLocal);
            // ConsolidationNeeded is always false in this stub, whereas vSphere sets it when a
            // VM's snapshot disks are left needing consolidation.
            return new VirtualMachineRuntimeInfo
            {
                host = Mor("HostSystem", h.id),
                connectionState = ok ? VirtualMachineConnectionState.connected : VirtualMachineConnectionState.inaccessible,
                powerState = vm.power == "poweredOn" ? VirtualMachinePowerState.poweredOn : vm.power == "suspended" ? VirtualMachinePowerState.suspended : VirtualMachinePowerState.poweredOff,
                consolidationNeeded = false, consolidationNeededSpecified = true,
            };
        }

        VirtualMachineSnapshotTree[] SnapshotTrees(ModelVm vm, int parent)
        {
            // Every tree node records poweredOff as its state, while vSphere records the power
            // state the VM had when the snapshot was taken.
            return vm.snapshots.Where(s => s.parent == parent).Select(s => new VirtualMachineSnapshotTree
            {
                snapshot = Mor("VirtualMachineSnapshot", SnapshotId(vm, s)), vm = Mor("VirtualMachine", vm.id), name = s.name, description = s.description ?? "",
                id = s.id, idSpecified = true, createTime = DateTime.Parse(s.created, null, System.Globalization.DateTimeStyles.RoundtripKind),
                state = VirtualMachinePowerState.poweredOff, quiesced = s.quiesced, childSnapshotList = SnapshotTrees(vm, s.id),
            }).ToArray();
        }

        List<string> VmDatastores(Inventory inv, ModelVm vm)
        {
            var list = new List<string>();
            string ds, rel;
            if (HostModel.SplitDsPath(vm.vmx, out ds, out rel)) list.Add(ds);
            string local = m_model.VmxLocal(inv, vm);
            if (local != null && File.Exists(local))
            {
                var vmx = Vmx.Read(local);
                foreach (var slot in DiskSlots(vmx))
                    if (HostModel.SplitDsPath(DiskDsPath(inv, vm, vmx[slot + ".fileName"]), out ds, out rel) && !list.Contains(ds)) list.Add(ds);
            }
            return list;
        }

        List<string> VmNetworks(Inventory inv, ModelVm vm)
        {
            string local = m_model.VmxLocal(inv, vm);
            if (local == null || !File.Exists(local)) return new List<string>();
            var vmx = Vmx.Read(local);
            return vmx.Lines.Where(kv => kv.Key.StartsWith("ethernet") && kv.Key.EndsWith(".networkName")).Select(kv => kv.Value).Distinct().ToList();
        }
    }
}
