// Stand-in for the virtual machine side of a vCenter/ESXi: a VM's configuration and devices read from its .vmx,
// configuration changes written back to it, VM lifecycle, snapshots with delta disks and changed-block queries over
// the -ctk.vmdk files, and the environment browser (HostModel.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MOR = Vim25Api.ManagedObjectReference;

namespace Vim25Api
{
    public partial class VimPortTypeClient
    {
        // ---------------- .vmx <-> configuration ----------------
        static readonly string[][] Guests =
        {
            // vmx guestOS, API guestId, full name
            new[] { "windows9-64", "windows9_64Guest", "Microsoft Windows 10 (64-bit)" },
            new[] { "windows2019srv-64", "windows2019srv_64Guest", "Microsoft Windows Server 2019 (64-bit)" },
            new[] { "windows9srv-64", "windows9Server64Guest", "Microsoft Windows Server 2016 (64-bit)" },
            new[] { "windows8srv-64", "windows8Server64Guest", "Microsoft Windows Server 2012 (64-bit)" },
            new[] { "windows7-64", "windows7_64Guest", "Microsoft Windows 7 (64-bit)" },
            new[] { "centos7-64", "centos7_64Guest", "CentOS 7 (64-bit)" },
            new[] { "rhel7-64", "rhel7_64Guest", "Red Hat Enterprise Linux 7 (64-bit)" },
            new[] { "ubuntu-64", "ubuntu64Guest", "Ubuntu Linux (64-bit)" },
            new[] { "otherlinux-64", "otherLinux64Guest", "Other Linux (64-bit)" },
            new[] { "other-64", "otherGuest64", "Other (64-bit)" },
            new[] { "other", "otherGuest", "Other (32-bit)" },
        };

        static string GuestId(string vmxGuest)
        {
            var g = Guests.FirstOrDefault(x => string.Equals(x[0], vmxGuest, StringComparison.OrdinalIgnoreCase));
            if (g != null) return g[1];
            return string.IsNullOrEmpty(vmxGuest) ? "otherGuest" : vmxGuest.Replace("-64", "_64") + "Guest";
        }

        static string VmxGuest(string guestId)
        {
            var g = Guests.FirstOrDefault(x => x[1] == guestId);
            if (g != null) return g[0];
            return guestId.EndsWith("Guest") ? guestId.Substring(0, guestId.Length - 5).Replace("_64", "-64") : guestId;
        }

        static string GuestName(string guestId)
        {
            var g = Guests.FirstOrDefault(x => x[1] == guestId);
            return g != null ? g[2] : guestId;
        }

        /// <summary>"56 4d 0d ...-a8 21 ..." (vmx, descriptor) to "564d0d..-....-....-....-............".</summary>
        internal static string ToUuid(string spaced)
        {
            if (spaced == null) return null;
            string h = spaced.Replace(" ", "").Replace("-", "");
            if (h.Length != 32) return spaced;
            return h.Substring(0, 8) + "-" + h.Substring(8, 4) + "-" + h.Substring(12, 4) + "-" + h.Substring(16, 4) + "-" + h.Substring(20);
        }

        internal static string ToSpaced(string uuid, bool dash)
        {
            string h = uuid.Replace("-", "").Replace(" ", "").ToLowerInvariant();
            var b = Enumerable.Range(0, h.Length / 2).Select(i => h.Substring(2 * i, 2)).ToList();
            return dash && b.Count == 16 ? string.Join(" ", b.Take(8)) + "-" + string.Join(" ", b.Skip(8)) : string.Join(" ", b);
        }

        static readonly string[] Buses = { "scsi", "sata", "nvme", "ide" };

        static bool IsDiskSlot(Vmx vmx, string slot)
        {
            string type = vmx[slot + ".deviceType"], file = vmx[slot + ".fileName"];
            return vmx.IsTrue(slot + ".present") && file != null && file.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase)
                && (type == null || type.EndsWith("hardDisk", StringComparison.OrdinalIgnoreCase) || type == "disk");
        }

        /// <summary>The vmx slots holding disks, e.g. "scsi0:0".</summary>
        static List<string> DiskSlots(Vmx vmx)
        {
            return vmx.Lines.Select(kv => kv.Key).Where(k => k.EndsWith(".present") && k.Contains(":"))
                .Select(k => k.Substring(0, k.Length - 8)).Where(s => IsDiskSlot(vmx, s)).Distinct().ToList();
        }

        static bool ParseSlot(string slot, out string bus, out int n, out int u)
        {
            bus = null; n = u = -1;
            int c = slot.IndexOf(':');
            if (c < 0) return false;
            bus = Buses.FirstOrDefault(b => slot.StartsWith(b));
            return bus != null && int.TryParse(slot.Substring(bus.Length, c - bus.Length), out n) && int.TryParse(slot.Substring(c + 1), out u);
        }

        static int ControllerKey(string bus, int n)
        {
            return bus == "scsi" ? 1000 + n : bus == "sata" ? 15000 + n : bus == "nvme" ? 31000 + n : 200 + n;
        }

        static int DeviceKey(string bus, int n, int u)
        {
            return bus == "scsi" ? 2000 + 16 * n + u : bus == "sata" ? 16000 + 30 * n + u : bus == "nvme" ? 32000 + 64 * n + u : 3000 + 2 * n + u;
        }

        /// <summary>"[ds] path" of a vmx disk fileName (relative to the VM folder, or /vmfs/volumes/ds/...).</summary>
        internal string DiskDsPath(Inventory inv, ModelVm vm, string fileName)
        {
            if (fileName == null) return null;
            if (fileName.StartsWith("/vmfs/volumes/"))
            {
                string rest = fileName.Substring(14);
                int i = rest.IndexOf('/');
                // /vmfs/volumes/<id> (the datastore's url) names the same volume as /vmfs/volumes/<name>
                var byId = inv.datastores.FirstOrDefault(d => d.id == (i < 0 ? rest : rest.Substring(0, i)));
                if (byId != null) rest = byId.name + (i < 0 ? "" : rest.Substring(i));
                return i < 0 ? "[" + rest + "]" : "[" + rest.Substring(0, rest.IndexOf('/')) + "] " + rest.Substring(rest.IndexOf('/') + 1);
            }
            if (fileName.StartsWith("[")) return fileName;
            string ds, rel;
            HostModel.SplitDsPath(vm.vmx, out ds, out rel);
            int slash = rel.LastIndexOf('/');
            return "[" + ds + "] " + (slash < 0 ? "" : rel.Substring(0, slash + 1)) + fileName;
        }

        /// <summary>The vmx form of a "[ds] path": a bare name inside the VM folder, else /vmfs/volumes/ds/path.</summary>
        string VmxFileName(ModelVm vm, string dsPath)
        {
            string ds, rel, vds, vrel;
            if (!HostModel.SplitDsPath(dsPath, out ds, out rel)) return dsPath;
            HostModel.SplitDsPath(vm.vmx, out vds, out vrel);
            string folder = vrel.LastIndexOf('/') < 0 ? "" : vrel.Substring(0, vrel.LastIndexOf('/') + 1);
            if (ds == vds && rel.StartsWith(folder) && rel.IndexOf('/', folder.Length) < 0) return rel.Substring(folder.Length);
            return "/vmfs/volumes/" + ds + "/" + rel;
        }

        VirtualDiskFlatVer2BackingInfo DiskBacking(Inventory inv, string dsPath, string mode, string changeId)
        {
            string local = m_model.LocalPath(inv, dsPath);
            string ds, rel;
            HostModel.SplitDsPath(dsPath, out ds, out rel);
            var b = new VirtualDiskFlatVer2BackingInfo { fileName = dsPath, datastore = Mor("Datastore", DsId(inv, ds)), diskMode = mode ?? "persistent", sharing = "sharingNone", split = false, splitSpecified = true, writeThrough = false, writeThroughSpecified = true };
            if (local == null || !File.Exists(local)) return b;
            var d = DiskDescriptor.Read(local);
            b.thinProvisioned = d.Get("ddb.thinProvisioned") == "1"; b.thinProvisionedSpecified = true;
            b.eagerlyScrub = false; b.eagerlyScrubSpecified = true;
            // ESXi gives a base disk without ddb.uuid one when it opens it; a delta disk reports its base's
            if (d.Get("ddb.uuid") == null && d.ParentHint == null) { d.Set("ddb.uuid", DiskDescriptor.NewUuidBytes()); d.Write(); }
            b.uuid = ToUuid(d.Get("ddb.uuid"));
            b.contentId = d.Get("CID");
            if (d.CtkLocal != null && File.Exists(d.CtkLocal)) b.changeId = changeId ?? ChangeTracking.Read(d.CtkLocal).ChangeId;
            if (d.ParentHint != null)
            {
                b.parent = DiskBacking(inv, m_model.DsPathOf(d.ParentLocal), mode, null);
                b.parent.changeId = null;
                b.uuid = b.uuid ?? b.parent.uuid;
                b.deltaDiskFormat = "redoLogFormat";
            }
            return b;
        }

        /// <summary>The devices of every VM (also the environment browser's default devices).</summary>
        internal static List<VirtualDevice> FixedDevices()
        {
            var devices = new List<VirtualDevice>();
            devices.Add(new VirtualIDEController { key = 200, busNumber = 0, deviceInfo = new Description { label = "IDE 0", summary = "IDE 0" } });
            devices.Add(new VirtualIDEController { key = 201, busNumber = 1, deviceInfo = new Description { label = "IDE 1", summary = "IDE 1" } });
            devices.Add(new VirtualPS2Controller { key = 300, busNumber = 0, device = new[] { 600, 700 }, deviceInfo = new Description { label = "PS2 controller 0", summary = "PS2 controller 0" } });
            devices.Add(new VirtualPCIController { key = 100, busNumber = 0, deviceInfo = new Description { label = "PCI controller 0", summary = "PCI controller 0" } });
            devices.Add(new VirtualSIOController { key = 400, busNumber = 0, deviceInfo = new Description { label = "SIO controller 0", summary = "SIO controller 0" } });
            devices.Add(new VirtualKeyboard { key = 600, controllerKey = 300, controllerKeySpecified = true, unitNumber = 0, unitNumberSpecified = true, deviceInfo = new Description { label = "Keyboard", summary = "Keyboard" } });
            devices.Add(new VirtualPointingDevice { key = 700, controllerKey = 300, controllerKeySpecified = true, unitNumber = 1, unitNumberSpecified = true, backing = new VirtualPointingDeviceDeviceBackingInfo { deviceName = "", hostPointingDevice = "autodetect", useAutoDetect = false, useAutoDetectSpecified = true }, deviceInfo = new Description { label = "Pointing device", summary = "Pointing device; Device" } });
            devices.Add(new VirtualMachineVideoCard { key = 500, controllerKey = 100, controllerKeySpecified = true, unitNumber = 0, unitNumberSpecified = true, videoRamSizeInKB = 4096, videoRamSizeInKBSpecified = true, numDisplays = 1, numDisplaysSpecified = true, graphicsMemorySizeInKB = 262144, graphicsMemorySizeInKBSpecified = true, deviceInfo = new Description { label = "Video card ", summary = "Video card" } });
            devices.Add(new VirtualMachineVMCIDevice { key = 12000, controllerKey = 100, controllerKeySpecified = true, unitNumber = 17, unitNumberSpecified = true, id = 1, idSpecified = true, filterEnable = true, filterEnableSpecified = true, deviceInfo = new Description { label = "VMCI device", summary = "Device on the virtual machine PCI bus that provides support for the virtual machine communication interface" } });
            return devices;
        }

        internal VirtualMachineConfigInfo VmConfig(Inventory inv, ModelVm vm, Vmx vmx, ModelSnapshot snap)
        {
            string ds, rel;
            HostModel.SplitDsPath(vm.vmx, out ds, out rel);
            string folder = "[" + ds + "] " + (rel.LastIndexOf('/') < 0 ? "" : rel.Substring(0, rel.LastIndexOf('/') + 1));
            string guestId = GuestId(vmx["guestOS"]);
            var devices = FixedDevices();
            // controllers
            for (int n = 0; n < 4; n++)
            {
                if (vmx.IsTrue("scsi" + n + ".present"))
                {
                    VirtualSCSIController c;
                    switch ((vmx["scsi" + n + ".virtualDev"] ?? "lsilogic").ToLowerInvariant())
                    {
                        case "pvscsi": c = new ParaVirtualSCSIController(); break;
                        case "lsisas1068": c = new VirtualLsiLogicSASController(); break;
                        case "buslogic": c = new VirtualBusLogicController(); break;
                        default: c = new VirtualLsiLogicController(); break;
                    }
                    string share = vmx["scsi" + n + ".sharedBus"];
                    c.sharedBus = share == "virtual" ? VirtualSCSISharing.virtualSharing : share == "physical" ? VirtualSCSISharing.physicalSharing : VirtualSCSISharing.noSharing;
                    c.scsiCtlrUnitNumber = 7; c.scsiCtlrUnitNumberSpecified = true; c.hotAddRemove = true; c.hotAddRemoveSpecified = true;
                    AddController(devices, c, "scsi", n, "SCSI controller " + n);
                }
                if (vmx.IsTrue("sata" + n + ".present")) AddController(devices, new VirtualAHCIController(), "sata", n, "SATA controller " + n);
                if (vmx.IsTrue("nvme" + n + ".present")) AddController(devices, new VirtualNVMEController(), "nvme", n, "NVME controller " + n);
            }
            // disks, cd-roms
            var slots = vmx.Lines.Select(kv => kv.Key).Where(k => k.EndsWith(".present") && k.Contains(":")).Select(k => k.Substring(0, k.Length - 8)).Distinct().ToList();
            int diskNo = 0, cdNo = 0;
            foreach (var slot in slots)
            {
                string bus; int n, u;
                if (!ParseSlot(slot, out bus, out n, out u) || !vmx.IsTrue(slot + ".present")) continue;
                int ckey = ControllerKey(bus, n);
                var ctl = devices.OfType<VirtualController>().FirstOrDefault(c => c.key == ckey);
                if (ctl == null) continue;
                VirtualDevice dev;
                string type = vmx[slot + ".deviceType"] ?? "";
                if (IsDiskSlot(vmx, slot))
                {
                    string dsPath = DiskDsPath(inv, vm, vmx[slot + ".fileName"]);
                    string cid = null;
                    if (snap != null) snap.changeIds.TryGetValue(slot, out cid);
                    var backing = DiskBacking(inv, dsPath, vmx[slot + ".mode"], cid);
                    string local = m_model.LocalPath(inv, dsPath);
                    long bytes = local != null && File.Exists(local) ? DiskDescriptor.Read(local).CapacityBytes : 0;
                    dev = new VirtualDisk { backing = backing, capacityInKB = bytes / 1024, capacityInBytes = bytes, capacityInBytesSpecified = true, deviceInfo = new Description { label = "Hard disk " + (++diskNo), summary = (bytes / 1024).ToString("N0") + " KB" } };
                }
                else if (type.StartsWith("cdrom") || type.Contains("cdrom"))
                {
                    VirtualDeviceBackingInfo b = type == "cdrom-image"
                        ? (VirtualDeviceBackingInfo)new VirtualCdromIsoBackingInfo { fileName = DiskDsPath(inv, vm, vmx[slot + ".fileName"]) }
                        : new VirtualCdromRemotePassthroughBackingInfo { deviceName = vmx[slot + ".fileName"] ?? "", useAutoDetect = false, useAutoDetectSpecified = true, exclusive = false };
                    dev = new VirtualCdrom { backing = b, deviceInfo = new Description { label = "CD/DVD drive " + (++cdNo), summary = type } };
                }
                else continue;
                bool start = vmx[slot + ".startConnected"] == null || vmx.IsTrue(slot + ".startConnected");
                dev.connectable = dev is VirtualCdrom ? new VirtualDeviceConnectInfo { startConnected = start, allowGuestControl = true, connected = start && vm.power == "poweredOn", status = "ok" } : null;
                dev.key = DeviceKey(bus, n, u);
                dev.controllerKey = ckey; dev.controllerKeySpecified = true;
                dev.unitNumber = u; dev.unitNumberSpecified = true;
                ctl.device = (ctl.device ?? new int[0]).Concat(new[] { dev.key }).ToArray();
                devices.Add(dev);
            }
            // network cards
            for (int n = 0; n < 10; n++)
            {
                string e = "ethernet" + n;
                if (!vmx.IsTrue(e + ".present")) continue;
                VirtualEthernetCard card;
                switch ((vmx[e + ".virtualDev"] ?? "e1000").ToLowerInvariant())
                {
                    case "e1000e": card = new VirtualE1000e(); break;
                    case "vmxnet3": card = new VirtualVmxnet3(); break;
                    case "vmxnet2": card = new VirtualVmxnet2(); break;
                    case "vlance": card = new VirtualPCNet32(); break;
                    default: card = new VirtualE1000(); break;
                }
                string at = vmx[e + ".addressType"] ?? "generated";
                card.addressType = at == "static" ? "manual" : at == "vpx" ? "assigned" : "generated";
                card.macAddress = at == "static" ? vmx[e + ".address"] : vmx[e + ".generatedAddress"];
                string net = vmx[e + ".networkName"] ?? "VM Network";
                card.backing = new VirtualEthernetCardNetworkBackingInfo { deviceName = net, network = Mor("Network", NetworkId(net)), useAutoDetect = false, useAutoDetectSpecified = true };
                bool start = vmx[e + ".startConnected"] == null || vmx.IsTrue(e + ".startConnected");
                card.connectable = new VirtualDeviceConnectInfo { startConnected = start, allowGuestControl = true, connected = start && vm.power == "poweredOn", status = "ok" };
                card.key = 4000 + n; card.controllerKey = 100; card.controllerKeySpecified = true; card.unitNumber = 7 + n; card.unitNumberSpecified = true;
                card.wakeOnLanEnabled = true; card.wakeOnLanEnabledSpecified = true;
                card.deviceInfo = new Description { label = "Network adapter " + (n + 1), summary = net };
                devices.Add(card);
            }
            if (vmx.IsTrue("usb.present")) devices.Add(new VirtualUSBController { key = 7000, busNumber = 0, controllerKey = 100, controllerKeySpecified = true, autoConnectDevices = true, autoConnectDevicesSpecified = true, ehciEnabled = vmx.IsTrue("ehci.present"), ehciEnabledSpecified = true, deviceInfo = new Description { label = "USB controller", summary = "Auto connect Enabled" } });
            if (vmx.IsTrue("usb_xhci.present")) devices.Add(new VirtualUSBXHCIController { key = 14000, busNumber = 0, controllerKey = 100, controllerKeySpecified = true, autoConnectDevices = true, autoConnectDevicesSpecified = true, deviceInfo = new Description { label = "USB xHCI controller ", summary = "USB xHCI controller" } });
            if (vmx.IsTrue("floppy0.present")) devices.Add(new VirtualFloppy { key = 8000, controllerKey = 400, controllerKeySpecified = true, unitNumber = 0, unitNumberSpecified = true, backing = new VirtualFloppyDeviceBackingInfo { deviceName = vmx["floppy0.fileName"] ?? "", useAutoDetect = false, useAutoDetectSpecified = true }, deviceInfo = new Description { label = "Floppy drive 1", summary = "Floppy" } });

            int hw;
            int.TryParse(vmx["virtualHW.version"], out hw);
            long delay;
            long.TryParse(vmx["bios.bootDelay"], out delay);
            int cores = 1, cpus = 1, mem = 0;
            int.TryParse(vmx["cpuid.coresPerSocket"], out cores);
            int.TryParse(vmx["numvcpus"], out cpus);
            int.TryParse(vmx["memSize"], out mem);
            // The configuration built here differs from vSphere in two places: modified is the
            // time of this request, where vSphere reports when the configuration was last changed,
            // and extraConfig carries only the nvram, guestinfo.* and change-tracking keys of the
            // .vmx, where vSphere also returns other advanced settings.
            return new VirtualMachineConfigInfo
            {
                changeVersion = File.GetLastWriteTimeUtc(m_model.VmxLocal(inv, vm)).ToString("o"),
                modified = DateTime.UtcNow,
                name = vmx["displayName"] ?? vm.name, guestFullName = GuestName(guestId), guestId = guestId,
                version = "vmx-" + (hw == 0 ? 13 : hw).ToString("00"),
                uuid = ToUuid(vmx["uuid.bios"]), instanceUuid = ToUuid(vmx["vc.uuid"]),
                annotation = vmx["annotation"] ?? "",
                firmware = string.Equals(vmx["firmware"], "efi", StringComparison.OrdinalIgnoreCase) ? "efi" : "bios",
                template = false, swapPlacement = "inherit",
                files = new VirtualMachineFileInfo { vmPathName = vm.vmx, snapshotDirectory = folder, suspendDirectory = folder, logDirectory = folder },
                tools = new ToolsConfigInfo { toolsVersion = 0, toolsVersionSpecified = true, afterPowerOn = "true", toolsUpgradePolicy = "manual" },
                flags = new VirtualMachineFlagInfo { monitorType = "release", snapshotPowerOffBehavior = "powerOff", virtualMmuUsage = "automatic", virtualExecUsage = "hvAuto" },
                defaultPowerOps = new VirtualMachineDefaultPowerOpInfo { powerOffType = "soft", suspendType = "hard", resetType = "soft", defaultPowerOffType = "soft", defaultSuspendType = "hard", defaultResetType = "soft", standbyAction = "checkpoint" },
                hardware = new VirtualHardware { numCPU = Math.Max(cpus, 1), numCoresPerSocket = Math.Max(cores, 1), numCoresPerSocketSpecified = true, memoryMB = mem, device = devices.ToArray() },
                bootOptions = new VirtualMachineBootOptions
                {
                    bootDelay = delay, bootDelaySpecified = true, enterBIOSSetup = vmx.IsTrue("bios.forceSetupOnce"), enterBIOSSetupSpecified = true,
                    efiSecureBootEnabled = vmx.IsTrue("uefi.secureBoot.enabled"), efiSecureBootEnabledSpecified = true,
                    bootRetryEnabled = false, bootRetryEnabledSpecified = true, bootRetryDelay = 10000, bootRetryDelaySpecified = true, networkBootProtocol = "ipv4",
                },
                changeTrackingEnabled = vmx.IsTrue("ctkEnabled"), changeTrackingEnabledSpecified = true,
                extraConfig = vmx.Lines.Where(kv => kv.Key == "nvram" || kv.Key.StartsWith("guestinfo.") || kv.Key.StartsWith("ctkEnabled") || kv.Key.EndsWith(".ctkEnabled")).Select(kv => new OptionValue { key = kv.Key, value = kv.Value }).ToArray(),
                datastoreUrl = new[] { new VirtualMachineConfigInfoDatastoreUrlPair { name = ds, url = "/vmfs/volumes/" + ds } },
                cpuFeatureMask = CpuFeatureMask(vmx),
                latencySensitivity = new LatencySensitivity { level = LatencySensitivitySensitivityLevel.normal },
                cpuHotAddEnabled = vmx.IsTrue("vcpu.hotadd"), cpuHotAddEnabledSpecified = true, memoryHotAddEnabled = vmx.IsTrue("mem.hotadd"), memoryHotAddEnabledSpecified = true,
            };
        }

        /// <summary>The VM's CPUID masks: .vmx keys cpuid.&lt;hex level&gt;.&lt;register&gt;[.&lt;vendor&gt;] (none: an empty list).</summary>
        static HostCpuIdInfo[] CpuFeatureMask(Vmx vmx)
        {
            var masks = new Dictionary<string, HostCpuIdInfo>();
            foreach (var kv in vmx.Lines)
            {
                var p = kv.Key.Split('.');
                int level;
                if (p.Length < 3 || p[0] != "cpuid" || !int.TryParse(p[1], System.Globalization.NumberStyles.HexNumber, null, out level) || !new[] { "eax", "ebx", "ecx", "edx" }.Contains(p[2])) continue;
                string vendor = p.Length > 3 ? p[3] : null;
                HostCpuIdInfo m;
                if (!masks.TryGetValue(p[1] + "." + vendor, out m)) masks[p[1] + "." + vendor] = m = new HostCpuIdInfo { level = level, vendor = vendor };
                typeof(HostCpuIdInfo).GetField(p[2]).SetValue(m, kv.Value);
            }
            return masks.Values.ToArray();
        }

        static void AddController(List<VirtualDevice> devices, VirtualController c, string bus, int n, string label)
        {
            c.key = ControllerKey(bus, n); c.busNumber = n; c.controllerKey = 100; c.controllerKeySpecified = true;
            c.deviceInfo = new Description { label = label, summary = c.GetType().Name };
            c.device = new int[0];
            devices.Add(c);
        }

        static string VirtualDev(VirtualDevice c)
        {
            if (c is ParaVirtualSCSIController) return "pvscsi";
            if (c is VirtualLsiLogicSASController) return "lsisas1068";
            if (c is VirtualBusLogicController) return "buslogic";
            if (c is VirtualLsiLogicController) return "lsilogic";
            if (c is VirtualE1000e) return "e1000e";
            if (c is VirtualVmxnet3) return "vmxnet3";
            if (c is VirtualVmxnet2) return "vmxnet2";
            if (c is VirtualPCNet32) return "vlance";
            return "e1000";
        }

        /// <summary>The vmx slot of a device key (inverse of DeviceKey/ControllerKey), e.g. 2001 -> "scsi0:1".</summary>
        static string SlotOfKey(int key)
        {
            if (key >= 1000 && key < 1004) return "scsi" + (key - 1000);
            if (key >= 15000 && key < 15004) return "sata" + (key - 15000);
            if (key >= 31000 && key < 31004) return "nvme" + (key - 31000);
            if (key >= 200 && key < 202) return "ide" + (key - 200);
            if (key >= 2000 && key < 2064) return "scsi" + (key - 2000) / 16 + ":" + (key - 2000) % 16;
            if (key >= 16000 && key < 16120) return "sata" + (key - 16000) / 30 + ":" + (key - 16000) % 30;
            if (key >= 32000 && key < 32256) return "nvme" + (key - 32000) / 64 + ":" + (key - 32000) % 64;
            if (key >= 3000 && key < 3004) return "ide" + (key - 3000) / 2 + ":" + (key - 3000) % 2;
            if (key >= 4000 && key < 4010) return "ethernet" + (key - 4000);
            return null;
        }

        // ---------------- configuration changes ----------------
        void ApplySpec(Inventory inv, ModelVm vm, Vmx vmx, VirtualMachineConfigSpec spec)
        {
            if (spec.name != null) { vmx["displayName"] = spec.name; vm.name = spec.name; }
            if (spec.guestId != null) vmx["guestOS"] = VmxGuest(spec.guestId);
            if (spec.version != null) vmx["virtualHW.version"] = spec.version.Replace("vmx-", "").TrimStart('0');
            if (spec.numCPUsSpecified) vmx["numvcpus"] = spec.numCPUs.ToString();
            if (spec.numCoresPerSocketSpecified) vmx["cpuid.coresPerSocket"] = spec.numCoresPerSocket.ToString();
            if (spec.memoryMBSpecified) vmx["memSize"] = spec.memoryMB.ToString();
            if (spec.firmware != null) vmx["firmware"] = spec.firmware;
            if (spec.annotation != null) vmx["annotation"] = spec.annotation;
            if (spec.uuid != null) vmx["uuid.bios"] = ToSpaced(spec.uuid, true);
            if (spec.instanceUuid != null) vmx["vc.uuid"] = ToSpaced(spec.instanceUuid, true);
            if (spec.bootOptions != null)
            {
                if (spec.bootOptions.efiSecureBootEnabledSpecified) vmx["uefi.secureBoot.enabled"] = spec.bootOptions.efiSecureBootEnabled ? "TRUE" : "FALSE";
                if (spec.bootOptions.bootDelaySpecified) vmx["bios.bootDelay"] = spec.bootOptions.bootDelay.ToString();
                if (spec.bootOptions.enterBIOSSetupSpecified) vmx["bios.forceSetupOnce"] = spec.bootOptions.enterBIOSSetup ? "TRUE" : "FALSE";
            }
            if (spec.extraConfig != null)
                foreach (var o in spec.extraConfig) vmx[o.key] = o.value == null || o.value.ToString() == "" ? null : o.value.ToString();
            if (spec.deviceChange != null)
            {
                var added = new Dictionary<int, string>();   // temporary (negative) keys of controllers added here
                foreach (var dc in spec.deviceChange.Where(d => d.device is VirtualController)) ChangeDevice(inv, vm, vmx, dc, added);
                foreach (var dc in spec.deviceChange.Where(d => !(d.device is VirtualController))) ChangeDevice(inv, vm, vmx, dc, added);
            }
            if (spec.changeTrackingEnabledSpecified) SetChangeTracking(inv, vm, vmx, spec.changeTrackingEnabled);
            else if (vmx.IsTrue("ctkEnabled")) SetChangeTracking(inv, vm, vmx, true);
        }

        void ChangeDevice(Inventory inv, ModelVm vm, Vmx vmx, VirtualDeviceConfigSpec dc, Dictionary<int, string> added)
        {
            var dev = dc.device;
            if (dev == null) throw Fault(new InvalidDeviceSpec { property = "device" }, "Invalid configuration for device '0'.");
            var op = dc.operationSpecified || dc.operation != VirtualDeviceConfigSpecOperation.add ? dc.operation : VirtualDeviceConfigSpecOperation.add;
            string slot;
            if (op == VirtualDeviceConfigSpecOperation.add)
            {
                if (dev is VirtualController)
                {
                    string bus = dev is VirtualSCSIController ? "scsi" : dev is VirtualSATAController ? "sata" : dev is VirtualNVMEController ? "nvme" : null;
                    if (bus == null) return;   // PCI, PS/2, SIO, IDE controllers are always there
                    int n = ((VirtualController)dev).busNumber;
                    if (vmx.IsTrue(bus + n + ".present")) n = Enumerable.Range(0, 4).First(i => !vmx.IsTrue(bus + i + ".present"));
                    vmx[bus + n + ".present"] = "TRUE";
                    if (bus == "scsi")
                    {
                        vmx[bus + n + ".virtualDev"] = VirtualDev(dev);
                        var share = ((VirtualSCSIController)dev).sharedBus;
                        if (share != VirtualSCSISharing.noSharing) vmx[bus + n + ".sharedBus"] = share == VirtualSCSISharing.virtualSharing ? "virtual" : "physical";
                    }
                    added[dev.key] = bus + n;
                    return;
                }
                if (dev is VirtualEthernetCard)
                {
                    int n = Enumerable.Range(0, 10).First(i => !vmx.IsTrue("ethernet" + i + ".present"));
                    slot = "ethernet" + n;
                    vmx[slot + ".present"] = "TRUE";
                    vmx[slot + ".virtualDev"] = VirtualDev(dev);
                    SetCard(vmx, slot, (VirtualEthernetCard)dev);
                    return;
                }
                if (dev is VirtualDisk || dev is VirtualCdrom)
                {
                    string ctl;
                    if (!added.TryGetValue(dev.controllerKey, out ctl)) ctl = SlotOfKey(dev.controllerKey);
                    if (ctl == null || (!ctl.StartsWith("ide") && !vmx.IsTrue(ctl + ".present")))
                        throw Fault(new InvalidDeviceSpec { property = "device.controllerKey" }, "Invalid configuration for device '0'.");
                    int u = dev.unitNumberSpecified ? dev.unitNumber : -1;
                    if (u < 0 || vmx.IsTrue(ctl + ":" + u + ".present"))
                        u = Enumerable.Range(0, ctl.StartsWith("ide") ? 2 : 30).First(i => !(ctl.StartsWith("scsi") && i == 7) && !vmx.IsTrue(ctl + ":" + i + ".present"));
                    slot = ctl + ":" + u;
                    vmx[slot + ".present"] = "TRUE";
                    if (dev is VirtualDisk) AddDisk(inv, vm, vmx, slot, (VirtualDisk)dev, dc.fileOperationSpecified && dc.fileOperation == VirtualDeviceConfigSpecFileOperation.create);
                    else SetCdrom(inv, vm, vmx, slot, (VirtualCdrom)dev);
                    return;
                }
                return;   // other device kinds have no vmx form in this stand-in
            }
            slot = SlotOfKey(dev.key);
            if (slot == null || !vmx.IsTrue(slot + ".present"))
                throw Fault(new InvalidDeviceSpec { property = "device.key" }, "The device '" + dev.key + "' is not found.");
            if (op == VirtualDeviceConfigSpecOperation.remove)
            {
                if (dc.fileOperationSpecified && dc.fileOperation == VirtualDeviceConfigSpecFileOperation.destroy && IsDiskSlot(vmx, slot))
                    DeleteDiskChain(m_model.LocalPath(inv, DiskDsPath(inv, vm, vmx[slot + ".fileName"])));
                vmx.RemovePrefix(slot + ".");
                return;
            }
            // edit
            if (dev is VirtualEthernetCard) { SetCard(vmx, slot, (VirtualEthernetCard)dev); if (dev.GetType() != typeof(VirtualEthernetCard)) vmx[slot + ".virtualDev"] = VirtualDev(dev); }
            else if (dev is VirtualCdrom) SetCdrom(inv, vm, vmx, slot, (VirtualCdrom)dev);
            else if (dev is VirtualDisk)
            {
                var disk = (VirtualDisk)dev;
                var fb = disk.backing as VirtualDeviceFileBackingInfo;
                if (fb != null && !string.IsNullOrEmpty(fb.fileName) && fb.fileName != DiskDsPath(inv, vm, vmx[slot + ".fileName"]))
                {
                    if (!File.Exists(m_model.LocalPath(inv, fb.fileName) ?? "")) throw Fault(new FileNotFound { file = fb.fileName }, "File " + fb.fileName + " was not found");
                    vmx[slot + ".fileName"] = VmxFileName(vm, fb.fileName);
                }
                var flat = disk.backing as VirtualDiskFlatVer2BackingInfo;
                if (flat != null && flat.diskMode != null) vmx[slot + ".mode"] = flat.diskMode == "persistent" ? null : flat.diskMode;
                long want = disk.capacityInBytesSpecified && disk.capacityInBytes > 0 ? disk.capacityInBytes : disk.capacityInKB * 1024;
                string local = m_model.LocalPath(inv, DiskDsPath(inv, vm, vmx[slot + ".fileName"]));
                var d = DiskDescriptor.Read(local);
                if (want > d.CapacityBytes)
                {
                    if (d.ParentHint != null) throw Fault(new InvalidDeviceSpec { property = "device.capacityInKB" }, "Cannot extend a disk that has snapshots.");
                    d.Sectors = (want + 511) / 512;
                    d.Write();
                    using (var f = new FileStream(d.ExtentLocal, FileMode.Open)) f.SetLength(d.CapacityBytes);
                }
                else if (want > 0 && want < d.CapacityBytes)
                    throw Fault(new InvalidDeviceSpec { property = "device.capacityInKB" }, "Invalid operation for device '0': the disk cannot shrink.");
            }
            if (dev.connectable != null) vmx[slot + ".startConnected"] = dev.connectable.startConnected ? "TRUE" : "FALSE";
        }

        void SetCard(Vmx vmx, string slot, VirtualEthernetCard card)
        {
            var nb = card.backing as VirtualEthernetCardNetworkBackingInfo;
            if (nb != null && nb.deviceName != null) vmx[slot + ".networkName"] = nb.deviceName;
            if (card.addressType != null)
            {
                bool manual = string.Equals(card.addressType, "manual", StringComparison.OrdinalIgnoreCase);
                vmx[slot + ".addressType"] = manual ? "static" : "generated";
                if (manual) vmx[slot + ".address"] = card.macAddress;
                else vmx[slot + ".generatedAddress"] = card.macAddress ?? vmx[slot + ".generatedAddress"] ?? "00:0c:29:" + DiskDescriptor.NewHex(2) + ":" + DiskDescriptor.NewHex(2) + ":" + DiskDescriptor.NewHex(2);
            }
            else if (vmx[slot + ".addressType"] == null)
            {
                vmx[slot + ".addressType"] = "generated";
                vmx[slot + ".generatedAddress"] = "00:0c:29:" + DiskDescriptor.NewHex(2) + ":" + DiskDescriptor.NewHex(2) + ":" + DiskDescriptor.NewHex(2);
            }
            if (card.connectable != null) vmx[slot + ".startConnected"] = card.connectable.startConnected ? "TRUE" : "FALSE";
        }

        void SetCdrom(Inventory inv, ModelVm vm, Vmx vmx, string slot, VirtualCdrom cd)
        {
            var iso = cd.backing as VirtualCdromIsoBackingInfo;
            if (iso != null) { vmx[slot + ".deviceType"] = "cdrom-image"; vmx[slot + ".fileName"] = VmxFileName(vm, iso.fileName); }
            else { vmx[slot + ".deviceType"] = "atapi-cdrom"; vmx[slot + ".fileName"] = (cd.backing as VirtualDeviceRemoteDeviceBackingInfo)?.deviceName ?? (cd.backing as VirtualDeviceDeviceBackingInfo)?.deviceName ?? ""; }
            if (cd.connectable != null) vmx[slot + ".startConnected"] = cd.connectable.startConnected ? "TRUE" : "FALSE";
        }

        void AddDisk(Inventory inv, ModelVm vm, Vmx vmx, string slot, VirtualDisk disk, bool create)
        {
            var fb = disk.backing as VirtualDeviceFileBackingInfo;
            string file = fb == null ? null : fb.fileName;
            string ds, rel;
            if (create)
            {
                if (string.IsNullOrEmpty(file) || !HostModel.SplitDsPath(file, out ds, out rel) || rel.Length == 0 || !rel.EndsWith(".vmdk"))
                {
                    // no file name, or only "[ds]": a new name in the VM folder
                    string vds, vrel;
                    HostModel.SplitDsPath(vm.vmx, out vds, out vrel);
                    ds = file != null && HostModel.SplitDsPath(file, out ds, out rel) ? ds : vds;
                    string folder = vrel.Substring(0, vrel.LastIndexOf('/') + 1), baseName = Path.GetFileNameWithoutExtension(vrel);
                    if (ds != vds) Directory.CreateDirectory(m_model.LocalPath(ds, folder));
                    string candidate = baseName + ".vmdk";
                    for (int i = 1; File.Exists(m_model.LocalPath(ds, folder + candidate)); i++) candidate = baseName + "_" + i + ".vmdk";
                    file = "[" + ds + "] " + folder + candidate;
                }
                string local = m_model.LocalPath(inv, file);
                if (local == null) throw Fault(new InvalidDatastore { name = file }, "Invalid datastore path '" + file + "'.");
                if (File.Exists(local)) throw Fault(new FileAlreadyExists { file = file }, "Cannot complete the operation because the file or folder " + file + " already exists");
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                long bytes = disk.capacityInBytesSpecified && disk.capacityInBytes > 0 ? disk.capacityInBytes : disk.capacityInKB * 1024;
                var flat = disk.backing as VirtualDiskFlatVer2BackingInfo;
                string adapter = slot.StartsWith("ide") ? "ide" : slot.StartsWith("scsi") ? (vmx[slot.Substring(0, slot.IndexOf(':')) + ".virtualDev"] ?? "lsilogic") : "lsilogic";
                var d = DiskDescriptor.Create(local, bytes, adapter, flat != null && flat.thinProvisioned);
                if (flat != null && !string.IsNullOrEmpty(flat.uuid)) { d.Set("ddb.uuid", ToSpaced(flat.uuid, false)); d.Write(); }
            }
            else if (string.IsNullOrEmpty(file) || !File.Exists(m_model.LocalPath(inv, file) ?? ""))
                throw Fault(new FileNotFound { file = file }, "File " + file + " was not found");
            vmx[slot + ".deviceType"] = slot.StartsWith("scsi") ? "scsi-hardDisk" : null;
            vmx[slot + ".fileName"] = VmxFileName(vm, file);
            var fl = disk.backing as VirtualDiskFlatVer2BackingInfo;
            if (fl != null && fl.diskMode != null && fl.diskMode != "persistent") vmx[slot + ".mode"] = fl.diskMode;
        }

        static void DeleteDiskChain(string local)
        {
            while (local != null && File.Exists(local))
            {
                var d = DiskDescriptor.Read(local);
                if (File.Exists(d.ExtentLocal)) File.Delete(d.ExtentLocal);
                if (d.ParentHint == null && d.CtkLocal != null && File.Exists(d.CtkLocal)) File.Delete(d.CtkLocal);
                File.Delete(local);
                local = d.ParentLocal;
            }
        }

        /// <summary>All descriptors of a disk chain, top first.</summary>
        static List<DiskDescriptor> Chain(string topLocal)
        {
            var list = new List<DiskDescriptor>();
            for (string p = topLocal; p != null && File.Exists(p);)
            {
                var d = DiskDescriptor.Read(p);
                list.Add(d);
                p = d.ParentLocal;
            }
            return list;
        }

        void SetChangeTracking(Inventory inv, ModelVm vm, Vmx vmx, bool on)
        {
            vmx["ctkEnabled"] = on ? "TRUE" : null;
            foreach (var slot in DiskSlots(vmx))
            {
                vmx[slot + ".ctkEnabled"] = on ? "TRUE" : null;
                var chain = Chain(m_model.LocalPath(inv, DiskDsPath(inv, vm, vmx[slot + ".fileName"])));
                if (chain.Count == 0) continue;
                var bottom = chain[chain.Count - 1];
                string ctkName = Path.GetFileNameWithoutExtension(bottom.Path) + "-ctk.vmdk";
                string ctkLocal = Path.Combine(Path.GetDirectoryName(bottom.Path), ctkName);
                if (on && !File.Exists(ctkLocal)) ChangeTracking.Create(ctkLocal);
                if (!on && File.Exists(ctkLocal)) File.Delete(ctkLocal);
                foreach (var d in chain)
                {
                    if ((d.Get("changeTrackPath") != null) == on) continue;
                    d.Set("changeTrackPath", on ? ctkName : null);
                    d.Write();
                }
            }
        }

        // ---------------- VM lifecycle ----------------
        ModelVm FindVm(Inventory inv, MOR mor)
        {
            var vm = mor == null ? null : inv.vms.FirstOrDefault(v => v.id == mor.Value && mor.type == "VirtualMachine");
            if (vm == null) throw Fault(new ManagedObjectNotFound { obj = mor }, "The object 'vim.VirtualMachine:" + (mor == null ? "" : mor.Value) + "' has already been deleted or has not been completely created");
            return vm;
        }

        ModelHost HostFor(Inventory inv, MOR pool, MOR host)
        {
            if (host != null) { var h = inv.hosts.FirstOrDefault(x => x.id == host.Value); if (h != null) return h; }
            if (pool != null) { var h = inv.hosts.FirstOrDefault(x => PoolId(x) == pool.Value); if (h != null) return h; }
            if (inv.hosts.Count == 1 || inv.apiType != "VirtualCenter") return inv.hosts[0];
            throw Fault(new InvalidArgument { invalidProperty = "host" }, "A specified parameter was not correct: host");
        }

        static string VmFolder(Inventory inv, MOR folder)
        {
            if (folder == null || folder.Value == "ha-folder-vm") return null;
            if (inv.folders.Any(f => f.id == folder.Value)) return folder.Value;
            throw Fault(new ManagedObjectNotFound { obj = folder }, "The object 'vim.Folder:" + folder.Value + "' has already been deleted or has not been completely created");
        }

        public MOR CreateFolder(MOR _this, string name)
        {
            lock (HostModel.Sync)
            {
                var inv = Inv();
                string parent = _this == null ? null : _this.Value;
                if (parent != "ha-folder-vm" && !inv.folders.Any(f => f.id == parent))
                    throw Fault(new NotSupported(), "The operation is not supported on the object.");
                if (string.IsNullOrEmpty(name) || name.Length > 80) throw Fault(new InvalidName { name = name }, "The name '" + name + "' is invalid.");
                if (inv.folders.Any(f => f.parent == parent && f.name == name) || inv.vms.Any(v => (v.folder ?? "ha-folder-vm") == parent && v.name == name))
                    throw Fault(new DuplicateName { name = name }, "The name '" + name + "' already exists.");
                var folder = new ModelFolder { id = "group-v" + inv.nextId++, name = name, parent = parent };
                inv.folders.Add(folder);
                m_model.Save(inv);
                return Mor("Folder", folder.id);
            }
        }

        public MOR CreateVM_Task(MOR _this, VirtualMachineConfigSpec config, MOR pool, MOR host)
        {
            var inv = Inv();
            return RunTask(_this, "Folder.createVm", () =>
            {
                inv = m_model.Load();
                var h = HostFor(inv, pool, host);
                string ds, rel;
                if (config == null || config.files == null || !HostModel.SplitDsPath(config.files.vmPathName, out ds, out rel) || !inv.datastores.Any(d => d.name == ds))
                    throw Fault(new InvalidDatastorePath { datastorePath = config?.files?.vmPathName }, "Invalid datastore path '" + config?.files?.vmPathName + "'.");
                string name = config.name ?? "vm";
                string vmxRel;
                if (rel.EndsWith(".vmx")) vmxRel = rel;
                else
                {
                    string folder = (rel.Length > 0 ? rel + "/" : "") + name;
                    for (int i = 1; Directory.Exists(m_model.LocalPath(ds, folder)) && Directory.EnumerateFileSystemEntries(m_model.LocalPath(ds, folder)).Any(); i++)
                        folder = (rel.Length > 0 ? rel + "/" : "") + name + "_" + i;
                    vmxRel = folder + "/" + name + ".vmx";
                }
                string local = m_model.LocalPath(ds, vmxRel);
                if (File.Exists(local)) throw Fault(new FileAlreadyExists { file = "[" + ds + "] " + vmxRel }, "Cannot complete the operation because the file or folder [" + ds + "] " + vmxRel + " already exists");
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                var vm = new ModelVm { id = (inv.nextId++).ToString(), name = name, host = h.id, vmx = "[" + ds + "] " + vmxRel, folder = VmFolder(inv, _this) };
                var vmx = new Vmx();
                vmx["config.version"] = "8";
                vmx["virtualHW.version"] = "13";
                vmx["displayName"] = name;
                vmx["nvram"] = Path.GetFileNameWithoutExtension(vmxRel) + ".nvram";
                vmx["guestOS"] = "other";
                vmx["memSize"] = "4";
                vmx["numvcpus"] = "1";
                vmx["uuid.bios"] = DiskDescriptor.NewUuidBytes().Insert(23, "-").Remove(24, 1);
                vmx["vc.uuid"] = DiskDescriptor.NewUuidBytes().Insert(23, "-").Remove(24, 1);
                ApplySpec(inv, vm, vmx, config);
                vmx.Write(local);
                inv.vms.Add(vm);
                m_model.Save(inv);
                return Mor("VirtualMachine", vm.id);
            });
        }

        /// <summary>
        /// The asTemplate argument is ignored here, so the VM is always registered as an ordinary
        /// VM; in vSphere a true value registers it as a template.
        /// </summary>
        public MOR RegisterVM_Task(MOR _this, string path, string name, bool asTemplate, MOR pool, MOR host)
        {
            var inv = Inv();
            return RunTask(_this, "Folder.registerVm", () =>
            {
                inv = m_model.Load();
                var h = HostFor(inv, pool, host);
                string local = m_model.LocalPath(inv, path);
                if (local == null || !File.Exists(local)) throw Fault(new FileNotFound { file = path }, "File " + path + " was not found");
                string ds, rel;
                HostModel.SplitDsPath(path, out ds, out rel);
                string norm = "[" + ds + "] " + rel;
                // the host names the VM that already has this configuration file by its id
                var registered = inv.vms.FirstOrDefault(v => v.vmx == norm);
                if (registered != null) throw Fault(new AlreadyExists { name = registered.id }, "The specified key, name, or identifier '" + registered.id + "' already exists.");
                var vmx = Vmx.Read(local);
                if (vmx["uuid.bios"] == null) vmx["uuid.bios"] = DiskDescriptor.NewUuidBytes().Insert(23, "-").Remove(24, 1);
                if (vmx["vc.uuid"] == null) vmx["vc.uuid"] = DiskDescriptor.NewUuidBytes().Insert(23, "-").Remove(24, 1);
                if (!string.IsNullOrEmpty(name)) vmx["displayName"] = name;
                vmx.Write(local);
                var vm = new ModelVm { id = (inv.nextId++).ToString(), name = vmx["displayName"] ?? Path.GetFileNameWithoutExtension(local), host = h.id, vmx = norm, folder = VmFolder(inv, _this) };
                inv.vms.Add(vm);
                m_model.Save(inv);
                return Mor("VirtualMachine", vm.id);
            });
        }

        public void UnregisterVM(MOR _this)
        {
            lock (HostModel.Sync)
            {
                var inv = Inv();
                var vm = FindVm(inv, _this);
                if (vm.power == "poweredOn") throw Fault(new InvalidPowerState { existingState = VirtualMachinePowerState.poweredOn }, "The attempted operation cannot be performed in the current state (Powered on).");
                inv.vms.Remove(vm);
                m_model.Save(inv);
            }
        }

        public MOR Destroy_Task(MOR _this)
        {
            var inv = Inv();
            var vm = FindVm(inv, _this);
            return RunTask(_this, "VirtualMachine.destroy", () =>
            {
                inv = m_model.Load();
                vm = FindVm(inv, _this);
                if (vm.power == "poweredOn") throw Fault(new InvalidPowerState { existingState = VirtualMachinePowerState.poweredOn }, "The attempted operation cannot be performed in the current state (Powered on).");
                string local = m_model.VmxLocal(inv, vm);
                if (local != null && File.Exists(local))
                {
                    var vmx = Vmx.Read(local);
                    foreach (var slot in DiskSlots(vmx)) DeleteDiskChain(m_model.LocalPath(inv, DiskDsPath(inv, vm, vmx[slot + ".fileName"])));
                    string dir = Path.GetDirectoryName(local);
                    foreach (var f in Directory.GetFiles(dir)) File.Delete(f);
                    if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
                }
                inv.vms.Remove(vm);
                m_model.Save(inv);
                return null;
            });
        }

        public MOR Rename_Task(MOR _this, string newName)
        {
            var inv = Inv();
            FindVm(inv, _this);
            return RunTask(_this, "VirtualMachine.rename", () =>
            {
                inv = m_model.Load();
                var vm = FindVm(inv, _this);
                string local = m_model.VmxLocal(inv, vm);
                var vmx = Vmx.Read(local);
                vmx["displayName"] = newName;
                vmx.Write(local);
                vm.name = newName;
                m_model.Save(inv);
                return null;
            });
        }

        /// <summary>Every property is read from the files at each request, so a reload has nothing left to do.</summary>
        public void Reload(MOR _this)
        {
            var inv = Inv();
            if (_this != null && _this.type == "VirtualMachine") FindVm(inv, _this);
        }

        public MOR ReconfigVM_Task(MOR _this, VirtualMachineConfigSpec spec)
        {
            var inv = Inv();
            FindVm(inv, _this);
            return RunTask(_this, "VirtualMachine.reconfigure", () =>
            {
                inv = m_model.Load();
                var vm = FindVm(inv, _this);
                string local = m_model.VmxLocal(inv, vm);
                var vmx = Vmx.Read(local);
                ApplySpec(inv, vm, vmx, spec);
                vmx.Write(local);
                m_model.Save(inv);
                return null;
            });
        }

        public MOR UpgradeVM_Task(MOR _this, string version)
        {
            var inv = Inv();
            FindVm(inv, _this);
            return RunTask(_this, "VirtualMachine.upgradeVirtualHardware", () =>
            {
                inv = m_model.Load();
                var vm = FindVm(inv, _this);
                if (vm.power != "poweredOff") throw Fault(new InvalidPowerState { existingState = VirtualMachinePowerState.poweredOn }, "The attempted operation cannot be performed in the current state (Powered on).");
                string local = m_model.VmxLocal(inv, vm);
                var vmx = Vmx.Read(local);
                int cur, want;
                int.TryParse(vmx["virtualHW.version"], out cur);
                string v = version ?? "vmx-" + MaxHw(inv);
                if (!int.TryParse(v.Replace("vmx-", ""), out want) || want > MaxHw(inv)) throw Fault(new NotSupported(), "The operation is not supported on the object.");
                if (want <= cur) throw Fault(new AlreadyExists { name = v }, "The virtual machine is already at version " + v);
                vmx["virtualHW.version"] = want.ToString();
                vmx.Write(local);
                return null;
            });
        }

        static int MaxHw(Inventory inv)
        {
            return inv.version.StartsWith("6.0") ? 11 : inv.version.StartsWith("6.5") ? 13 : inv.version.StartsWith("6.7") ? 14 : inv.version.StartsWith("7.") ? 17 : 19;
        }

        MOR SetPower(MOR _this, string descriptionId, string from, string to)
        {
            var inv = Inv();
            FindVm(inv, _this);
            return RunTask(_this, descriptionId, () =>
            {
                inv = m_model.Load();
                var vm = FindVm(inv, _this);
                if (vm.power == to) throw Fault(new InvalidPowerState { existingState = to == "poweredOn" ? VirtualMachinePowerState.poweredOn : VirtualMachinePowerState.poweredOff }, "The attempted operation cannot be performed in the current state (" + (to == "poweredOn" ? "Powered on" : "Powered off") + ").");
                if (to == "poweredOn")
                {
                    string local = m_model.VmxLocal(inv, vm);
                    var vmx = Vmx.Read(local);
                    foreach (var slot in DiskSlots(vmx))
                        if (!File.Exists(m_model.LocalPath(inv, DiskDsPath(inv, vm, vmx[slot + ".fileName"])) ?? ""))
                            throw Fault(new FileNotFound { file = vmx[slot + ".fileName"] }, "File " + vmx[slot + ".fileName"] + " was not found");
                    string nvram = Path.Combine(Path.GetDirectoryName(local), vmx["nvram"] ?? Path.GetFileNameWithoutExtension(local) + ".nvram");
                    if (!File.Exists(nvram)) File.WriteAllBytes(nvram, new byte[8684]);
                }
                vm.power = to;
                m_model.Save(inv);
                return null;
            });
        }

        /// <summary>
        /// The host argument is ignored in this stub; in vSphere it names the host on which the VM
        /// should be powered on.
        /// </summary>
        public MOR PowerOnVM_Task(MOR _this, MOR host) { return SetPower(_this, "VirtualMachine.powerOn", "poweredOff", "poweredOn"); }
        public MOR PowerOffVM_Task(MOR _this) { return SetPower(_this, "VirtualMachine.powerOff", "poweredOn", "poweredOff"); }

        /// <summary>No guest runs here, so no guest tools can take the request.</summary>
        public void ShutdownGuest(MOR _this)
        {
            var inv = Inv();
            var vm = FindVm(inv, _this);
            if (vm.power != "poweredOn") throw Fault(new InvalidPowerState { existingState = VirtualMachinePowerState.poweredOff }, "The attempted operation cannot be performed in the current state (Powered off).");
            throw Fault(new ToolsUnavailable(), "Cannot complete operation because VMware Tools is not running in this virtual machine.");
        }
    }

    [Serializable] public class ToolsUnavailable : VimFault { }
}
