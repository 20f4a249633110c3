// Stand-in for the storage side of a vCenter/ESXi: NAS datastores, host configuration, the datastore browser, the
// file manager and the virtual disk manager, working on the datastore folders of the host model (HostModel.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using MOR = Vim25Api.ManagedObjectReference;

namespace Vim25Api
{
    public partial class VimPortTypeClient
    {
        [DllImport("libc", SetLastError = true)] static extern int symlink(string target, string linkpath);
        [DllImport("libc", SetLastError = true)] static extern int unlink(string path);

        ModelHost HostOfManager(Inventory inv, MOR mor, string suffix)
        {
            var h = inv.hosts.FirstOrDefault(x => mor != null && (mor.Value == x.id + suffix || mor.Value == x.id));
            if (h == null) throw Fault(new ManagedObjectNotFound { obj = mor }, "The object has already been deleted or has not been completely created");
            return h;
        }

        /// <summary>
        /// An NFS export of this machine (remote host 127.0.0.1 or localhost, path an existing folder) is mounted as a
        /// link to that folder; any other export gets an empty folder.
        /// </summary>
        public MOR CreateNasDatastore(MOR _this, HostNasVolumeSpec spec)
        {
            lock (HostModel.Sync)
            {
                var inv = Inv();
                var h = HostOfManager(inv, _this, "-datastoresystem");
                if (spec == null || string.IsNullOrEmpty(spec.localPath) || string.IsNullOrEmpty(spec.remotePath))
                    throw Fault(new InvalidArgument { invalidProperty = "spec" }, "A specified parameter was not correct: spec");
                var existing = inv.datastores.FirstOrDefault(d => d.name == spec.localPath);
                if (existing != null)
                {
                    if (existing.type == "NFS" && existing.remoteHost == spec.remoteHost && existing.remotePath == spec.remotePath && !h.datastores.Contains(existing.name))
                    {
                        h.datastores.Add(existing.name);
                        m_model.Save(inv);
                        return Mor("Datastore", existing.id);
                    }
                    throw Fault(new DuplicateName { name = spec.localPath }, "The name '" + spec.localPath + "' already exists.");
                }
                string folder = m_model.DatastoreFolder(spec.localPath);
                Directory.CreateDirectory(Path.GetDirectoryName(folder));
                bool local = spec.remoteHost == "127.0.0.1" || spec.remoteHost == "localhost";
                if (local && Directory.Exists(spec.remotePath)) symlink(spec.remotePath, folder);
                else Directory.CreateDirectory(folder);
                // Every NAS datastore this stub creates gets a fixed capacity of 1048576 MB.
                // vSphere instead reports the capacity that the NFS server offers.
                var ds = new ModelDatastore { id = "nfs-" + spec.localPath, name = spec.localPath, type = "NFS", remoteHost = spec.remoteHost, remotePath = spec.remotePath, capacityMB = 1048576 };
                inv.datastores.Add(ds);
                h.datastores.Add(ds.name);
                m_model.Save(inv);
                return Mor("Datastore", ds.id);
            }
        }

        public RemoveDatastoreEx_TaskResponse RemoveDatastoreEx_Task(RemoveDatastoreEx_TaskRequest request)
        {
            var inv = Inv();
            var h = HostOfManager(inv, request._this, "-datastoresystem");
            return new RemoveDatastoreEx_TaskResponse
            {
                returnval = RunTask(request._this, "host.DatastoreSystem.removeDatastoreEx", () =>
                {
                    inv = m_model.Load();
                    h = inv.hosts.First(x => x.id == h.id);
                    foreach (var mor in request.datastore ?? new MOR[0])
                    {
                        var ds = inv.datastores.FirstOrDefault(d => d.id == mor.Value);
                        if (ds == null) throw Fault(new ManagedObjectNotFound { obj = mor }, "The object has already been deleted or has not been completely created");
                        if (inv.vms.Any(v => v.host == h.id && v.vmx.StartsWith("[" + ds.name + "]")))
                            throw Fault(new ResourceInUse { name = ds.name }, "The resource '" + ds.name + "' is in use.");
                        h.datastores.Remove(ds.name);
                        if (inv.hosts.Any(x => x.datastores.Contains(ds.name))) continue;
                        inv.datastores.Remove(ds);
                        if (ds.type != "NFS") continue;
                        string folder = m_model.DatastoreFolder(ds.name);
                        // unlink takes the link to a local export away and fails on a folder of its own
                        if (unlink(folder) != 0 && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
                    }
                    m_model.Save(inv);
                    // The task result is null here. vSphere's removeDatastoreEx returns a result
                    // object that lists the outcome for each datastore.
                    return null;
                }),
            };
        }

        /// <summary>Folders are read at every request, so rescans and refreshes find nothing new to load.</summary>
        public void RescanVmfs(MOR _this) { HostOfManager(Inv(), _this, "-storagesystem"); }
        public void RefreshStorageSystem(MOR _this) { HostOfManager(Inv(), _this, "-storagesystem"); }
        public void RefreshServices(MOR _this) { HostOfManager(Inv(), _this, "-servicesystem"); }
        public void RefreshDatastore(MOR _this)
        {
            var inv = Inv();
            // This stub only checks that the datastore exists. vSphere also refreshes the
            // datastore's capacity and free space, which never change in this stub.
            if (!inv.datastores.Any(d => _this != null && d.id == _this.Value)) throw Fault(new ManagedObjectNotFound { obj = _this }, "The object has already been deleted or has not been completely created");
        }

        public ApplyHostConfig_TaskResponse ApplyHostConfig_Task(ApplyHostConfig_TaskRequest request)
        {
            var inv = Inv();
            HostOfManager(inv, request.host ?? request._this, "");
            return new ApplyHostConfig_TaskResponse
            {
                returnval = RunTask(request.host ?? request._this, "HostSystem.applyHostConfig", () =>
                {
                    inv = m_model.Load();
                    var h = HostOfManager(inv, request.host ?? request._this, "");
                    // Only the option and nasDatastore members of the config spec take effect
                    // here. vSphere also applies the other HostConfigSpec members, such as network
                    // and firewall settings, which this stub ignores.
                    if (request.configSpec != null && request.configSpec.option != null)
                        foreach (var o in request.configSpec.option) h.options[o.key] = o.value == null ? null : o.value.ToString();
                    m_model.Save(inv);
                    if (request.configSpec != null && request.configSpec.nasDatastore != null)
                        foreach (var nas in request.configSpec.nasDatastore) CreateNasDatastore(Mor("HostDatastoreSystem", h.id + "-datastoresystem"), nas);
                    return null;
                }),
            };
        }

        // ---------------- datastore browser ----------------
        public MOR SearchDatastore_Task(MOR _this, string datastorePath, HostDatastoreBrowserSearchSpec searchSpec)
        {
            var inv = Inv();
            return RunTask(_this, "host.DatastoreBrowser.search", () => Search(m_model.Load(), datastorePath, searchSpec, false)[0]);
        }

        public MOR SearchDatastoreSubFolders_Task(MOR _this, string datastorePath, HostDatastoreBrowserSearchSpec searchSpec)
        {
            var inv = Inv();
            return RunTask(_this, "host.DatastoreBrowser.searchSubFolders", () => Search(m_model.Load(), datastorePath, searchSpec, true).ToArray());
        }

        List<HostDatastoreBrowserSearchResults> Search(Inventory inv, string datastorePath, HostDatastoreBrowserSearchSpec spec, bool sub)
        {
            string ds, rel;
            if (!HostModel.SplitDsPath(datastorePath, out ds, out rel) || !inv.datastores.Any(d => d.name == ds))
                throw Fault(new InvalidDatastorePath { datastorePath = datastorePath, name = ds }, "Invalid datastore path '" + datastorePath + "'.");
            string local = m_model.LocalPath(ds, rel);
            if (local == null || !Directory.Exists(local)) throw Fault(new FileNotFound { file = datastorePath }, "File " + datastorePath + " was not found");
            var results = new List<HostDatastoreBrowserSearchResults>();
            var pending = new Queue<string>();
            pending.Enqueue(rel);
            while (pending.Count > 0)
            {
                string r = pending.Dequeue();
                var dir = new DirectoryInfo(m_model.LocalPath(ds, r));
                var files = new List<FileInfo>();
                var entries = dir.EnumerateFileSystemInfos().OrderBy(e => (spec != null && spec.sortFoldersFirst && e is DirectoryInfo) ? 0 : 1).ThenBy(e => e.Name, StringComparer.Ordinal);
                foreach (var e in entries)
                {
                    if (e.Name.StartsWith(".")) continue;
                    if (sub && e is DirectoryInfo) pending.Enqueue(r.Length == 0 ? e.Name : r + "/" + e.Name);
                    if (!MatchesPattern(e.Name, spec)) continue;
                    var fi = Describe(e);
                    if (!MatchesQuery(fi, spec)) continue;
                    var details = spec == null ? null : spec.details;
                    fi.path = e.Name;
                    if (details == null || details.fileSize)
                    {
                        fi.fileSize = e is System.IO.FileInfo ? ((System.IO.FileInfo)e).Length : 0;
                        // a disk's size counts its data file too
                        var extent = fi is VmDiskFileInfo ? new System.IO.FileInfo(Path.Combine(dir.FullName, ((VmDiskFileInfo)fi).diskExtents[0])) : null;
                        if (extent != null && extent.Exists) fi.fileSize += extent.Length;
                        fi.fileSizeSpecified = true;
                    }
                    if (details == null || details.modification) { fi.modification = e.LastWriteTimeUtc; fi.modificationSpecified = true; }
                    if (details != null && details.fileOwner) fi.owner = "root";
                    files.Add(fi);
                }
                results.Add(new HostDatastoreBrowserSearchResults { datastore = Mor("Datastore", DsId(inv, ds)), folderPath = "[" + ds + "]" + (r.Length == 0 ? "" : " " + r), file = files.Count == 0 ? null : files.ToArray() });
            }
            return results;
        }

        static bool MatchesPattern(string name, HostDatastoreBrowserSearchSpec spec)
        {
            if (spec == null || spec.matchPattern == null || spec.matchPattern.Length == 0) return true;
            var opt = spec.searchCaseInsensitive ? RegexOptions.IgnoreCase : RegexOptions.None;
            return spec.matchPattern.Any(p => Regex.IsMatch(name, "^" + Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".") + "$", opt));
        }

        static bool MatchesQuery(FileInfo fi, HostDatastoreBrowserSearchSpec spec)
        {
            if (spec == null || spec.query == null || spec.query.Length == 0) return true;
            foreach (var q in spec.query)
            {
                if (q.GetType() == typeof(FileQuery)) return true;
                if (q is FolderFileQuery && fi is FolderFileInfo || q is VmConfigFileQuery && fi is VmConfigFileInfo || q is VmDiskFileQuery && fi is VmDiskFileInfo
                    || q is VmNvramFileQuery && fi is VmNvramFileInfo || q is VmSnapshotFileQuery && fi is VmSnapshotFileInfo || q is VmLogFileQuery && fi is VmLogFileInfo
                    || q is IsoImageFileQuery && fi is IsoImageFileInfo || q is FloppyImageFileQuery && fi is FloppyImageFileInfo) return true;
            }
            return false;
        }

        static FileInfo Describe(FileSystemInfo e)
        {
            if (e is DirectoryInfo) return new FolderFileInfo();
            string n = e.Name.ToLowerInvariant();
            // Every .vmx file is reported with configVersion 8, whatever the file contains.
            // vSphere reads the version from the configuration file itself.
            if (n.EndsWith(".vmx")) return new VmConfigFileInfo { configVersion = 8, configVersionSpecified = true };
            if (n.EndsWith(".nvram")) return new VmNvramFileInfo();
            if (n.EndsWith(".vmsn")) return new VmSnapshotFileInfo();
            if (n.EndsWith(".log")) return new VmLogFileInfo();
            if (n.EndsWith(".iso")) return new IsoImageFileInfo();
            if (n.EndsWith(".flp")) return new FloppyImageFileInfo();
            if (n.EndsWith(".vmdk") && !n.EndsWith("-flat.vmdk") && !n.EndsWith("-delta.vmdk") && !n.EndsWith("-ctk.vmdk"))
            {
                try
                {
                    var d = DiskDescriptor.Read(e.FullName);
                    return new VmDiskFileInfo { capacityKb = d.CapacityBytes / 1024, capacityKbSpecified = true, diskType = d.ParentHint == null ? "VirtualDiskFlatVer2BackingInfo" : "VirtualDiskSparseVer2BackingInfo", uuid = ToUuid(d.Get("ddb.uuid")), thin = d.Get("ddb.thinProvisioned") == "1", thinSpecified = true, diskExtents = new[] { d.ExtentFile }, controllerType = d.Get("ddb.adapterType") };
                }
                catch (Exception) { }
            }
            return new FileInfo();
        }

        // ---------------- file manager ----------------
        string Local(Inventory inv, string dsPath)
        {
            string l = m_model.LocalPath(inv, dsPath);
            if (l == null) throw Fault(new InvalidDatastorePath { datastorePath = dsPath }, "Invalid datastore path '" + dsPath + "'.");
            return l;
        }

        public void MakeDirectory(MOR _this, string name, MOR datacenter, bool? createParentDirectories)
        {
            lock (HostModel.Sync)
            {
                var inv = Inv();
                string l = Local(inv, name);
                if (Directory.Exists(l) || File.Exists(l)) throw Fault(new FileAlreadyExists { file = name }, "Cannot complete the operation because the file or folder " + name + " already exists");
                if (createParentDirectories != true && !Directory.Exists(Path.GetDirectoryName(l))) throw Fault(new FileNotFound { file = name }, "File " + name + " was not found");
                Directory.CreateDirectory(l);
            }
        }

        public MOR DeleteDatastoreFile_Task(MOR _this, string name, MOR datacenter)
        {
            var inv = Inv();
            return RunTask(null, "FileManager.deleteFile", () =>
            {
                string l = Local(m_model.Load(), name);
                if (Directory.Exists(l)) Directory.Delete(l, true);
                else if (File.Exists(l)) File.Delete(l);
                else throw Fault(new FileNotFound { file = name }, "File " + name + " was not found");
                return null;
            });
        }

        MOR CopyOrMove(string op, string sourceName, string destinationName, bool? force, bool move)
        {
            var inv = Inv();
            return RunTask(null, op, () =>
            {
                inv = m_model.Load();
                string s = Local(inv, sourceName), d = Local(inv, destinationName);
                bool dir = Directory.Exists(s);
                if (!dir && !File.Exists(s)) throw Fault(new FileNotFound { file = sourceName }, "File " + sourceName + " was not found");
                if ((File.Exists(d) || Directory.Exists(d)) && force != true) throw Fault(new FileAlreadyExists { file = destinationName }, "Cannot complete the operation because the file or folder " + destinationName + " already exists");
                if (!Directory.Exists(Path.GetDirectoryName(d))) throw Fault(new FileNotFound { file = destinationName }, "File " + destinationName + " was not found");
                if (dir) CopyTree(s, d);
                else File.Copy(s, d, true);
                if (move) { if (dir) Directory.Delete(s, true); else File.Delete(s); }
                return null;
            });
        }

        static void CopyTree(string s, string d)
        {
            Directory.CreateDirectory(d);
            foreach (var f in Directory.GetFiles(s)) File.Copy(f, Path.Combine(d, Path.GetFileName(f)), true);
            foreach (var sub in Directory.GetDirectories(s)) CopyTree(sub, Path.Combine(d, Path.GetFileName(sub)));
        }

        public MOR CopyDatastoreFile_Task(MOR _this, string sourceName, MOR sourceDatacenter, string destinationName, MOR destinationDatacenter, bool? force)
        {
            return CopyOrMove("FileManager.copyFile", sourceName, destinationName, force, false);
        }

        public MOR MoveDatastoreFile_Task(MOR _this, string sourceName, MOR sourceDatacenter, string destinationName, MOR destinationDatacenter, bool? force)
        {
            return CopyOrMove("FileManager.moveFile", sourceName, destinationName, force, true);
        }

        // ---------------- virtual disk manager ----------------
        public MOR CreateVirtualDisk_Task(MOR _this, string name, MOR datacenter, VirtualDiskSpec spec)
        {
            var inv = Inv();
            return RunTask(null, "VirtualDiskManager.createVirtualDisk", () =>
            {
                string l = Local(m_model.Load(), name);
                var fb = spec as FileBackedVirtualDiskSpec;
                if (fb == null || !name.EndsWith(".vmdk")) throw Fault(new InvalidArgument { invalidProperty = "spec" }, "A specified parameter was not correct: spec");
                if (File.Exists(l)) throw Fault(new FileAlreadyExists { file = name }, "Cannot complete the operation because the file or folder " + name + " already exists");
                if (!Directory.Exists(Path.GetDirectoryName(l))) throw Fault(new FileNotFound { file = name }, "File " + name + " was not found");
                // Any diskType other than "thin" is passed on as not thin. As a result, types such
                // as eagerZeroedThick, which vSphere allocates differently, are not told apart
                // here.
                DiskDescriptor.Create(l, fb.capacityKb * 1024, AdapterOf(fb.adapterType), fb.diskType == "thin");
                return name;
            });
        }

        static string AdapterOf(string apiAdapter)
        {
            switch (apiAdapter) { case "ide": return "ide"; case "busLogic": return "buslogic"; case "lsiLogic": return "lsilogic"; default: return apiAdapter ?? "lsilogic"; }
        }

        public MOR CopyVirtualDisk_Task(MOR _this, string sourceName, MOR sourceDatacenter, string destName, MOR destDatacenter, VirtualDiskSpec destSpec, bool? force)
        {
            var inv = Inv();
            return RunTask(null, "VirtualDiskManager.copyVirtualDisk", () =>
            {
                inv = m_model.Load();
                string s = Local(inv, sourceName), d = Local(inv, destName);
                if (!File.Exists(s)) throw Fault(new FileNotFound { file = sourceName }, "File " + sourceName + " was not found");
                if (File.Exists(d) && force != true) throw Fault(new FileAlreadyExists { file = destName }, "Cannot complete the operation because the file or folder " + destName + " already exists");
                var chain = Chain(s);
                var src = chain[0];
                // the copy is one flat disk holding the chain's current data
                var copy = DiskDescriptor.Create(d, src.CapacityBytes, destSpec != null ? AdapterOf(destSpec.adapterType) : src.Get("ddb.adapterType"), destSpec != null ? destSpec.diskType == "thin" : src.Get("ddb.thinProvisioned") == "1");
                File.Copy(src.ExtentLocal, copy.ExtentLocal, true);
                return null;
            });
        }

        public MOR DeleteVirtualDisk_Task(MOR _this, string name, MOR datacenter)
        {
            var inv = Inv();
            return RunTask(null, "VirtualDiskManager.deleteVirtualDisk", () =>
            {
                string l = Local(m_model.Load(), name);
                if (!File.Exists(l)) throw Fault(new FileNotFound { file = name }, "File " + name + " was not found");
                DeleteDiskChain(l);
                return null;
            });
        }

        public void SetVirtualDiskUuid(MOR _this, string name, MOR datacenter, string uuid)
        {
            lock (HostModel.Sync)
            {
                string l = Local(Inv(), name);
                if (!File.Exists(l)) throw Fault(new FileNotFound { file = name }, "File " + name + " was not found");
                var d = DiskDescriptor.Read(l);
                d.Set("ddb.uuid", ToSpaced(uuid, false));
                d.Write();
            }
        }
    }

    [System.Serializable] public class ResourceInUse : VimFault { public string type, name; }
}
