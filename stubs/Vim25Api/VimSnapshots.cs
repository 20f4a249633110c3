// Stand-in for VM snapshots, changed block tracking and the environment browser of a vCenter/ESXi, over the host
// model's delta disks, .vmsn copies and -ctk.vmdk files (HostModel.md, "Snapshots" and "Changed block tracking").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MOR = Vim25Api.ManagedObjectReference;

namespace Vim25Api
{
    public partial class VimPortTypeClient
    {
        static string BaseName(string descriptorName)
        {
            string n = Path.GetFileNameWithoutExtension(descriptorName);
            int dash = n.LastIndexOf('-');
            return dash > 0 && n.Length - dash == 7 && n.Substring(dash + 1).All(char.IsDigit) ? n.Substring(0, dash) : n;
        }

        static string DeltaName(string baseName, int snapId) { return baseName + "-" + snapId.ToString("000000") + ".vmdk"; }

        public MOR CreateSnapshot_Task(MOR _this, string name, string description, bool memory, bool quiesce)
        {
            var inv = Inv();
            FindVm(inv, _this);
            return RunTask(_this, "VirtualMachine.createSnapshot", () =>
            {
                inv = m_model.Load();
                var vm = FindVm(inv, _this);
                string local = m_model.VmxLocal(inv, vm);
                var vmx = Vmx.Read(local);
                // Real vSphere captures the memory of a powered-on VM when memory is true, but
                // this stub throws NotSupported in that case, so a running VM can only get a
                // disk-only snapshot here.
                if (memory && vm.power == "poweredOn") throw Fault(new NotSupported(), "The operation is not supported on the object.");
                // as on a host, a .vmx written with ctkEnabled tracks changes from its next snapshot on
                if (vmx.IsTrue("ctkEnabled")) SetChangeTracking(inv, vm, vmx, true);
                int id = inv.nextId++;
                var snap = new ModelSnapshot
                {
                    id = id, parent = vm.currentSnapshot, name = name, description = description ?? "", quiesced = quiesce && vm.power == "poweredOn",
                    created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), vmsn = Path.GetFileNameWithoutExtension(local) + "-Snapshot" + id + ".vmsn",
                };
                File.Copy(local, Path.Combine(Path.GetDirectoryName(local), snap.vmsn), true);
                foreach (var slot in DiskSlots(vmx))
                {
                    string dsPath = DiskDsPath(inv, vm, vmx[slot + ".fileName"]);
                    var top = DiskDescriptor.Read(m_model.LocalPath(inv, dsPath));
                    if (top.CtkLocal != null && File.Exists(top.CtkLocal))
                    {
                        var ctk = ChangeTracking.Read(top.CtkLocal);
                        snap.changeIds[slot] = ctk.ChangeId;
                        ctk.Epoch++;
                        ctk.Write();
                    }
                    string deltaName = DeltaName(BaseName(top.Path), id);
                    string deltaLocal = Path.Combine(Path.GetDirectoryName(top.Path), deltaName);
                    var delta = new DiskDescriptor { Path = deltaLocal, Lines = top.Lines.ToList() };
                    string dataName = Path.GetFileNameWithoutExtension(deltaName) + "-delta.vmdk";
                    int ext = delta.Lines.FindIndex(l => l.StartsWith("RW "));
                    delta.Lines[ext] = "RW " + top.Sectors + " VMFSSPARSE \"" + dataName + "\"";
                    delta.Set("parentCID", top.Get("CID"), false);
                    delta.Set("CID", DiskDescriptor.NewHex(8), false);
                    delta.Set("createType", "vmfsSparse");
                    delta.Set("parentFileNameHint", Path.GetFileName(top.Path));
                    File.Copy(top.ExtentLocal, Path.Combine(Path.GetDirectoryName(deltaLocal), dataName), true);
                    delta.Write();
                    string ds, rel;
                    HostModel.SplitDsPath(dsPath, out ds, out rel);
                    vmx[slot + ".fileName"] = VmxFileName(vm, "[" + ds + "] " + rel.Substring(0, rel.LastIndexOf('/') + 1) + deltaName);
                }
                vmx.Write(local);
                vm.snapshots.Add(snap);
                vm.currentSnapshot = id;
                m_model.Save(inv);
                return Mor("VirtualMachineSnapshot", SnapshotId(vm, snap));
            });
        }

        bool FindSnapshot(Inventory inv, MOR mor, out ModelVm vm, out ModelSnapshot snap)
        {
            foreach (var v in inv.vms)
                foreach (var s in v.snapshots)
                    if (mor != null && SnapshotId(v, s) == mor.Value) { vm = v; snap = s; return true; }
            vm = null; snap = null;
            return false;
        }

        /// <summary>Merges the delta made by a snapshot into its parent and drops the snapshot.</summary>
        void RemoveOne(Inventory inv, ModelVm vm, ModelSnapshot snap)
        {
            string local = m_model.VmxLocal(inv, vm);
            string dir = Path.GetDirectoryName(local);
            var vmx = Vmx.Read(local);
            var vmsnFiles = vm.snapshots.Where(s => s != snap).Select(s => Path.Combine(dir, s.vmsn)).Where(File.Exists).ToList();
            foreach (var slot in DiskSlots(vmx))
            {
                var chain = Chain(m_model.LocalPath(inv, DiskDsPath(inv, vm, vmx[slot + ".fileName"])));
                int i = chain.FindIndex(d => Path.GetFileName(d.Path) == DeltaName(BaseName(d.Path), snap.id));
                if (i < 0 || i == chain.Count - 1) continue;
                var delta = chain[i];
                var parent = chain[i + 1];
                File.Copy(delta.ExtentLocal, parent.ExtentLocal, true);
                if (i > 0) { chain[i - 1].Set("parentFileNameHint", Path.GetFileName(parent.Path)); chain[i - 1].Set("parentCID", parent.Get("CID"), false); chain[i - 1].Write(); }
                string deltaName = Path.GetFileName(delta.Path), parentName = Path.GetFileName(parent.Path);
                foreach (var cfg in new[] { local }.Concat(vmsnFiles))
                {
                    var v = Vmx.Read(cfg);
                    string f = v[slot + ".fileName"];
                    if (f != null && (f == deltaName || f.EndsWith("/" + deltaName))) { v[slot + ".fileName"] = f.Substring(0, f.Length - deltaName.Length) + parentName; v.Write(cfg); }
                }
                File.Delete(delta.ExtentLocal);
                File.Delete(delta.Path);
            }
            string vmsn = Path.Combine(dir, snap.vmsn);
            if (File.Exists(vmsn)) File.Delete(vmsn);
            foreach (var c in vm.snapshots.Where(s => s.parent == snap.id)) c.parent = snap.parent;
            if (vm.currentSnapshot == snap.id) vm.currentSnapshot = snap.parent;
            vm.snapshots.Remove(snap);
        }

        /// <summary>
        /// The consolidate argument is ignored: the snapshot's delta is always merged into its
        /// parent, whereas vSphere removes the snapshot without merging its disks when consolidate
        /// is false.
        /// </summary>
        public MOR RemoveSnapshot_Task(MOR _this, bool removeChildren, bool? consolidate)
        {
            var inv = Inv();
            ModelVm vm; ModelSnapshot snap;
            if (!FindSnapshot(inv, _this, out vm, out snap)) throw Fault(new ManagedObjectNotFound { obj = _this }, "The object has already been deleted or has not been completely created");
            return RunTask(_this, "vm.Snapshot.remove", () =>
            {
                inv = m_model.Load();
                if (!FindSnapshot(inv, _this, out vm, out snap)) throw Fault(new ManagedObjectNotFound { obj = _this }, "The object has already been deleted or has not been completely created");
                var doomed = new List<ModelSnapshot> { snap };
                if (removeChildren)
                    for (int i = 0; i < doomed.Count; i++) doomed.AddRange(vm.snapshots.Where(s => s.parent == doomed[i].id));
                foreach (var s in doomed.OrderByDescending(s => s.id)) RemoveOne(inv, vm, s);
                m_model.Save(inv);
                return null;
            });
        }

        /// <summary>
        /// As in RemoveSnapshot_Task, consolidate is ignored and every delta is merged, unlike
        /// vSphere, which leaves the disks unmerged when consolidate is false.
        /// </summary>
        public MOR RemoveAllSnapshots_Task(MOR _this, bool? consolidate)
        {
            var inv = Inv();
            FindVm(inv, _this);
            return RunTask(_this, "VirtualMachine.removeAllSnapshots", () =>
            {
                inv = m_model.Load();
                var vm = FindVm(inv, _this);
                foreach (var s in vm.snapshots.OrderByDescending(s => s.id).ToList()) RemoveOne(inv, vm, s);
                m_model.Save(inv);
                return null;
            });
        }

        public MOR RevertToSnapshot_Task(MOR _this, MOR host, bool? suppressPowerOn)
        {
            var inv = Inv();
            ModelVm vm; ModelSnapshot snap;
            if (!FindSnapshot(inv, _this, out vm, out snap)) throw Fault(new ManagedObjectNotFound { obj = _this }, "The object has already been deleted or has not been completely created");
            return RunTask(_this, "vm.Snapshot.revert", () =>
            {
                inv = m_model.Load();
                FindSnapshot(inv, _this, out vm, out snap);
                string local = m_model.VmxLocal(inv, vm);
                var vmx = Vmx.Read(local);
                var old = Vmx.Read(Path.Combine(Path.GetDirectoryName(local), snap.vmsn));
                var tops = DiskSlots(vmx).ToDictionary(s => s, s => vmx[s + ".fileName"]);
                foreach (var slot in DiskSlots(old))
                {
                    string top;
                    if (!tops.TryGetValue(slot, out top)) continue;
                    var state = DiskDescriptor.Read(m_model.LocalPath(inv, DiskDsPath(inv, vm, old[slot + ".fileName"])));
                    var cur = DiskDescriptor.Read(m_model.LocalPath(inv, DiskDsPath(inv, vm, top)));
                    File.Copy(state.ExtentLocal, cur.ExtentLocal, true);
                    old[slot + ".fileName"] = top;
                }
                old.Write(local);
                vm.currentSnapshot = snap.id;
                vm.power = "poweredOff";
                m_model.Save(inv);
                return null;
            });
        }

        /// <summary>Deltas no snapshot owns any more are merged into their parents.</summary>
        public MOR ConsolidateVMDisks_Task(MOR _this)
        {
            var inv = Inv();
            FindVm(inv, _this);
            return RunTask(_this, "VirtualMachine.consolidateDisks", () =>
            {
                inv = m_model.Load();
                var vm = FindVm(inv, _this);
                var owned = new HashSet<int>(vm.snapshots.Select(s => s.id));
                string local = m_model.VmxLocal(inv, vm);
                var vmx = Vmx.Read(local);
                foreach (var slot in DiskSlots(vmx))
                {
                    var chain = Chain(m_model.LocalPath(inv, DiskDsPath(inv, vm, vmx[slot + ".fileName"])));
                    while (chain.Count > 1)
                    {
                        var top = chain[0];
                        string n = Path.GetFileNameWithoutExtension(top.Path);
                        int id;
                        if (!int.TryParse(n.Substring(n.LastIndexOf('-') + 1), out id) || owned.Contains(id)) break;
                        File.Copy(top.ExtentLocal, chain[1].ExtentLocal, true);
                        File.Delete(top.ExtentLocal);
                        File.Delete(top.Path);
                        vmx[slot + ".fileName"] = vmx[slot + ".fileName"].Substring(0, vmx[slot + ".fileName"].Length - Path.GetFileName(top.Path).Length) + Path.GetFileName(chain[1].Path);
                        chain.RemoveAt(0);
                    }
                }
                vmx.Write(local);
                return null;
            });
        }

        public DiskChangeInfo QueryChangedDiskAreas(MOR _this, MOR snapshot, int deviceKey, long startOffset, string changeId)
        {
            lock (HostModel.Sync)
            {
                var inv = Inv();
                var vm = FindVm(inv, _this);
                ModelSnapshot snap = null;
                if (snapshot != null)
                {
                    ModelVm owner;
                    if (!FindSnapshot(inv, snapshot, out owner, out snap) || owner != vm) throw Fault(new ManagedObjectNotFound { obj = snapshot }, "The object has already been deleted or has not been completely created");
                }
                else if (vm.power == "poweredOn") throw Fault(new InvalidArgument { invalidProperty = "snapshot" }, "A specified parameter was not correct: snapshot");
                string local = m_model.VmxLocal(inv, vm);
                var cfg = VmConfig(inv, vm, Vmx.Read(snap == null ? local : Path.Combine(Path.GetDirectoryName(local), snap.vmsn)), snap);
                var disk = cfg.hardware.device.OfType<VirtualDisk>().FirstOrDefault(d => d.key == deviceKey);
                if (disk == null) throw Fault(new InvalidArgument { invalidProperty = "deviceKey" }, "A specified parameter was not correct: deviceKey");
                var backing = (VirtualDeviceFileBackingInfo)disk.backing;
                var d = DiskDescriptor.Read(m_model.LocalPath(inv, backing.fileName));
                long capacity = d.CapacityBytes;
                if (startOffset < 0 || startOffset > capacity) throw Fault(new InvalidArgument { invalidProperty = "startOffset" }, "A specified parameter was not correct: startOffset");
                if (d.CtkLocal == null || !File.Exists(d.CtkLocal)) throw Fault(new FileFault { file = backing.fileName }, "Error caused by file " + backing.fileName);
                var ctk = ChangeTracking.Read(d.CtkLocal);
                var areas = new List<long[]>();
                // For "*" this stub reports only the 64 KB blocks that hold a non-zero byte, so an
                // area written with zeros is left out, while vSphere reports every area in use on
                // the disk whatever its contents.
                if (changeId == "*")
                    areas = NonZeroAreas(d.ExtentLocal, startOffset);
                else
                {
                    int slash = changeId == null ? -1 : changeId.LastIndexOf('/');
                    int from, to;
                    if (slash < 0 || changeId.Substring(0, slash) != ctk.Uuid || !int.TryParse(changeId.Substring(slash + 1), out from))
                        throw Fault(new InvalidArgument { invalidProperty = "changeId" }, "A specified parameter was not correct: changeId");
                    string snapId = (backing as VirtualDiskFlatVer2BackingInfo)?.changeId;
                    to = snap == null || snapId == null ? int.MaxValue : int.Parse(snapId.Substring(snapId.LastIndexOf('/') + 1));
                    foreach (var w in ctk.Writes.Where(w => w[0] > from && w[0] <= to).OrderBy(w => w[1]))
                    {
                        long s = Math.Max(w[1], startOffset), e = Math.Min(w[1] + w[2], capacity);
                        if (e <= s) continue;
                        if (areas.Count > 0 && s <= areas[areas.Count - 1][1]) areas[areas.Count - 1][1] = Math.Max(areas[areas.Count - 1][1], e);
                        else areas.Add(new[] { s, e });
                    }
                }
                return new DiskChangeInfo
                {
                    startOffset = startOffset, length = capacity - startOffset,
                    changedArea = areas.Select(a => new DiskChangeExtent { start = a[0], length = a[1] - a[0] }).ToArray(),
                };
            }
        }

        /// <summary>The areas of the disk data holding anything but zeros, in 64 KB steps.</summary>
        static List<long[]> NonZeroAreas(string file, long from)
        {
            const int block = 65536;
            var areas = new List<long[]>();
            var buf = new byte[block];
            using (var f = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                f.Position = from;
                for (long pos = from; pos < f.Length; pos += block)
                {
                    int n = f.Read(buf, 0, block);
                    if (n <= 0) break;
                    bool zero = true;
                    for (int i = 0; i < n && zero; i++) zero = buf[i] == 0;
                    if (zero) continue;
                    if (areas.Count > 0 && areas[areas.Count - 1][1] == pos) areas[areas.Count - 1][1] = pos + n;
                    else areas.Add(new[] { pos, pos + n });
                }
            }
            return areas;
        }

        // ---------------- environment browser ----------------
        ModelHost BrowserHost(Inventory inv, MOR browser, MOR host)
        {
            if (host != null) { var h = inv.hosts.FirstOrDefault(x => x.id == host.Value); if (h != null) return h; }
            return inv.hosts.FirstOrDefault(x => browser != null && browser.Value == x.id + "-env-browser") ?? inv.hosts[0];
        }

        public QueryConfigOptionDescriptorResponse QueryConfigOptionDescriptor(QueryConfigOptionDescriptorRequest request)
        {
            var inv = Inv();
            int max = MaxHw(inv);
            var hosts = inv.hosts.Select(h => Mor("HostSystem", h.id)).ToArray();
            return new QueryConfigOptionDescriptorResponse
            {
                returnval = Enumerable.Range(4, max - 3).Where(v => v != 5 && v != 6).Select(v => new VirtualMachineConfigOptionDescriptor
                {
                    key = "vmx-" + v.ToString("00"), description = "ESXi hardware version " + v, host = hosts,
                    createSupported = v >= 7, createSupportedSpecified = true, defaultConfigOption = v == max, defaultConfigOptionSpecified = true,
                    runSupported = true, runSupportedSpecified = true, upgradeSupported = v >= 7, upgradeSupportedSpecified = true,
                }).ToArray(),
            };
        }

        public VirtualMachineConfigOption QueryConfigOption(MOR _this, string key, MOR host)
        {
            var inv = Inv();
            int max = MaxHw(inv), want = max;
            if (key != null && (!int.TryParse(key.Replace("vmx-", ""), out want) || want > max || want < 4))
                throw Fault(new InvalidArgument { invalidProperty = "key" }, "A specified parameter was not correct: key");
            var controllers = new List<string> { "VirtualIDEController", "VirtualLsiLogicController", "VirtualBusLogicController" };
            if (want >= 7) controllers.AddRange(new[] { "VirtualLsiLogicSASController", "ParaVirtualSCSIController" });
            if (want >= 10) controllers.Add("VirtualAHCIController");
            if (want >= 13) controllers.Add("VirtualNVMEController");
            var nics = new List<string> { "VirtualPCNet32", "VirtualE1000" };
            if (want >= 7) nics.AddRange(new[] { "VirtualVmxnet3", "VirtualE1000e" });
            return new VirtualMachineConfigOption
            {
                version = "vmx-" + want.ToString("00"), description = "ESXi hardware version " + want,
                guestOSDefaultIndex = 0,
                guestOSDescriptor = Guests.Select(g => new GuestOsDescriptor
                {
                    id = g[1], fullName = g[2], family = g[1].StartsWith("windows") ? "windowsGuest" : g[1].StartsWith("other") && !g[1].Contains("Linux") ? "otherGuestFamily" : "linuxGuest",
                    supportedMaxCPUs = want >= 14 ? 256 : 128, numSupportedPhysicalSockets = 128, numSupportedCoresPerSocket = 64,
                    supportedMinMemMB = 4, supportedMaxMemMB = want >= 14 ? 6128640 : 4194304, recommendedMemMB = 2048, supportedNumDisks = 60, recommendedDiskSizeMB = 40960,
                    recommendedSCSIController = g[1].StartsWith("windows") ? "VirtualLsiLogicSASController" : "ParaVirtualSCSIController",
                    recommendedEthernetCard = g[1].StartsWith("windows") ? "VirtualE1000e" : "VirtualVmxnet3",
                    recommendedDiskController = "VirtualLsiLogicSASController", recommendedFirmware = g[1].StartsWith("windows9") || g[1].StartsWith("windows2019") ? "efi" : "bios",
                    supportedDiskControllerList = controllers.ToArray(), supportedEthernetCard = nics.ToArray(), supportedFirmware = new[] { "bios", "efi" },
                    supportsSecureBoot = want >= 13 && (g[1].StartsWith("windows") || g[1].StartsWith("centos") || g[1].StartsWith("rhel") || g[1].StartsWith("ubuntu")), supportsSecureBootSpecified = true,
                    supportsCpuHotAdd = true, supportsMemoryHotAdd = true,
                }).ToArray(),
                supportedMonitorType = new[] { "release", "debug", "stats" },
                defaultDevice = FixedDevices().ToArray(),
            };
        }

        public ConfigTarget QueryConfigTarget(MOR _this, MOR host)
        {
            var inv = Inv();
            var h = BrowserHost(inv, _this, host);
            return new ConfigTarget
            {
                numCpus = h.numCpuThreads, numCpuCores = h.numCpuCores, numNumaNodes = h.numCpuPackages,
                datastore = inv.datastores.Where(d => h.datastores.Contains(d.name)).Select(d => new VirtualMachineDatastoreInfo
                {
                    name = d.name, datastore = DsSummary(inv, d), maxFileSize = 62L << 40, maxVirtualDiskCapacity = 62L << 40, maxVirtualDiskCapacitySpecified = true, mode = "readWrite",
                    capability = new DatastoreCapability { directoryHierarchySupported = true, perFileThinProvisioningSupported = true, rawDiskMappingsSupported = d.type != "NFS" },
                }).ToArray(),
                network = h.portgroups.Select(n => new VirtualMachineNetworkInfo { name = n, network = new NetworkSummary { network = Mor("Network", NetworkId(n)), name = n, accessible = true } }).ToArray(),
                distributedVirtualPortgroup = new DistributedVirtualPortgroupInfo[0],
                maxMemMBOptimalPerf = h.memoryMB, maxMemMBOptimalPerfSpecified = true,
            };
        }
    }
}
