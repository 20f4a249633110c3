// Stand-in for the storage and inventory of a VMware ESXi host or vCenter: the host model folder described in
// HostModel.md (inventory.json, datastores as folders, VMs as .vmx/.vmdk/-flat.vmdk/.nvram files, snapshots as delta
// disks, changed-block tracking in -ctk.vmdk files). Shared with the ESXi shell and VDDK stand-ins.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Vim25Api
{
    public class ModelHost
    {
        public string id = "ha-host", name = "127.0.0.1", licence = "free";
        public string vendor = "VMware, Inc.", model = "VMware7,1", biosVendor = "VMware, Inc.", cpuModel = "Intel(R) Xeon(R) CPU";
        public int cpuMhz = 2400, numCpuPackages = 1, numCpuCores = 4, numCpuThreads = 8;
        public long memoryMB = 16384;
        public List<string> datastores = new List<string>();
        public List<string> portgroups = new List<string> { "VM Network" };
        public Dictionary<string, string> options = new Dictionary<string, string> { { "NFS.MaxVolumes", "8" } };
    }

    public class ModelDatastore
    {
        public string id, name, type = "VMFS", remoteHost, remotePath;
        public long capacityMB = 512000;
    }

    public class ModelSnapshot
    {
        public int id, parent;
        public string name, description, created, vmsn;
        public bool quiesced;
        public Dictionary<string, string> changeIds = new Dictionary<string, string>();
    }

    public class ModelFolder
    {
        public string id, name, parent;
    }

    public class ModelVm
    {
        public string id, name, host, vmx, power = "poweredOff", folder;
        public int currentSnapshot;
        public List<ModelSnapshot> snapshots = new List<ModelSnapshot>();
    }

    public class Inventory
    {
        public string apiType = "HostAgent", version = "6.7.0", build = "8169922";
        public string user = "root", password = "vmware", datacenter = "ha-datacenter";
        public int nextId = 1;
        public List<ModelHost> hosts = new List<ModelHost>();
        public List<ModelDatastore> datastores = new List<ModelDatastore>();
        public List<ModelVm> vms = new List<ModelVm>();
        public List<ModelFolder> folders = new List<ModelFolder>();
    }

    /// <summary>The host model on disk: the inventory plus the datastore folders.</summary>
    public class HostModel
    {
        public static readonly object Sync = new object();
        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)] static extern int rename(string from, string to);
        public string Root { get; private set; }

        public HostModel(string root = null)
        {
            Root = root ?? DefaultRoot();
        }

        public static string DefaultRoot()
        {
            string r = Environment.GetEnvironmentVariable("VSPHERE_STANDIN_ROOT");
            if (string.IsNullOrEmpty(r)) r = ConfigurationManager.AppSettings["VsphereStandInRoot"];
            return string.IsNullOrEmpty(r) ? Path.Combine(Path.GetTempPath(), "vsphere-standin") : r;
        }

        string InventoryPath { get { return Path.Combine(Root, "inventory.json"); } }

        public Inventory Load()
        {
            if (!File.Exists(InventoryPath))
            {
                var inv = new Inventory();
                inv.datastores.Add(new ModelDatastore { id = "datastore1", name = "datastore1" });
                inv.hosts.Add(new ModelHost { datastores = { "datastore1" } });
                Save(inv);
            }
            var loaded = JsonConvert.DeserializeObject<Inventory>(File.ReadAllText(InventoryPath), new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
            foreach (var ds in loaded.datastores) Directory.CreateDirectory(DatastoreFolder(ds.name));
            return loaded;
        }

        public void Save(Inventory inv)
        {
            Directory.CreateDirectory(Root);
            string tmp = InventoryPath + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(inv, Formatting.Indented));
            // rename(2) swaps the file in one step, so a reader never finds it missing
            if (rename(tmp, InventoryPath) != 0) throw new IOException("cannot replace " + InventoryPath);
        }

        public string DatastoreFolder(string ds) { return Path.Combine(Root, "vmfs", "volumes", ds); }

        /// <summary>"[ds] a/b" to (ds, "a/b").</summary>
        public static bool SplitDsPath(string dsPath, out string ds, out string rel)
        {
            ds = rel = null;
            if (dsPath == null) return false;
            dsPath = dsPath.Trim();
            if (!dsPath.StartsWith("[") || dsPath.IndexOf(']') < 0) return false;
            ds = dsPath.Substring(1, dsPath.IndexOf(']') - 1);
            rel = dsPath.Substring(dsPath.IndexOf(']') + 1).Trim().Replace('\\', '/').Trim('/');
            return true;
        }

        /// <summary>Local file of a datastore path, or null when the datastore is unknown.</summary>
        public string LocalPath(Inventory inv, string dsPath)
        {
            string ds, rel;
            if (!SplitDsPath(dsPath, out ds, out rel) || !inv.datastores.Any(d => d.name == ds)) return null;
            return LocalPath(ds, rel);
        }

        public string LocalPath(string ds, string rel)
        {
            if (rel.Split('/').Any(s => s == "..")) return null;
            return rel.Length == 0 ? DatastoreFolder(ds) : Path.Combine(DatastoreFolder(ds), rel);
        }

        /// <summary>Datastore path of a local file under vmfs/volumes.</summary>
        public string DsPathOf(string local)
        {
            string vol = Path.Combine(Root, "vmfs", "volumes") + "/";
            if (!local.StartsWith(vol)) return local;
            string rest = local.Substring(vol.Length);
            int i = rest.IndexOf('/');
            return i < 0 ? "[" + rest + "]" : "[" + rest.Substring(0, i) + "] " + rest.Substring(i + 1);
        }

        public string VmxLocal(Inventory inv, ModelVm vm) { return LocalPath(inv, vm.vmx); }
    }

    /// <summary>A .vmx (or .vmsn) file: "key = "value"" lines, order kept.</summary>
    public class Vmx
    {
        public readonly List<KeyValuePair<string, string>> Lines = new List<KeyValuePair<string, string>>();

        public static Vmx Read(string path)
        {
            var v = new Vmx();
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq <= 0) continue;
                string val = line.Substring(eq + 1).Trim();
                if (val.Length >= 2 && val.StartsWith("\"") && val.EndsWith("\"")) val = val.Substring(1, val.Length - 2);
                v.Lines.Add(new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), val));
            }
            return v;
        }

        public void Write(string path)
        {
            var sb = new StringBuilder();
            sb.Append(".encoding = \"UTF-8\"\n");
            foreach (var kv in Lines.Where(l => l.Key != ".encoding")) sb.Append(kv.Key + " = \"" + kv.Value + "\"\n");
            File.WriteAllText(path, sb.ToString());
        }

        public string this[string key]
        {
            get
            {
                foreach (var kv in Lines) if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return kv.Value;
                return null;
            }
            set
            {
                int i = Lines.FindIndex(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase));
                if (value == null) { if (i >= 0) Lines.RemoveAt(i); return; }
                if (i >= 0) Lines[i] = new KeyValuePair<string, string>(Lines[i].Key, value);
                else Lines.Add(new KeyValuePair<string, string>(key, value));
            }
        }

        public bool IsTrue(string key) { return string.Equals(this[key], "TRUE", StringComparison.OrdinalIgnoreCase); }

        public void RemovePrefix(string prefix)
        {
            Lines.RemoveAll(kv => kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>A .vmdk descriptor and the extent it names.</summary>
    public class DiskDescriptor
    {
        public string Path;                 // local path of the descriptor
        public List<string> Lines = new List<string>();

        public static DiskDescriptor Read(string path)
        {
            return new DiskDescriptor { Path = path, Lines = File.ReadAllLines(path).ToList() };
        }

        public void Write() { File.WriteAllText(Path, string.Join("\n", Lines) + "\n"); }

        public string Get(string key)
        {
            foreach (var l in Lines)
            {
                int eq = l.IndexOf('=');
                if (eq > 0 && l.Substring(0, eq).Trim() == key) return l.Substring(eq + 1).Trim().Trim('"');
            }
            return null;
        }

        public void Set(string key, string value, bool quoted = true)
        {
            int i = Lines.FindIndex(l => l.IndexOf('=') > 0 && l.Substring(0, l.IndexOf('=')).Trim() == key);
            if (value == null) { if (i >= 0) Lines.RemoveAt(i); return; }
            string line = key.StartsWith("ddb.") ? key + " = \"" + value + "\"" : key + "=" + (quoted ? "\"" + value + "\"" : value);
            if (i >= 0) Lines[i] = line;
            else if (key.StartsWith("ddb.")) Lines.Add(line);
            else
            {
                int ext = Lines.FindIndex(l => l.StartsWith("# Extent description"));
                Lines.Insert(ext < 0 ? Lines.Count : ext, line);
            }
        }

        int ExtentIndex { get { return Lines.FindIndex(l => l.StartsWith("RW ") || l.StartsWith("RDONLY ")); } }

        public long Sectors
        {
            get { var p = Lines[ExtentIndex].Split(' '); return long.Parse(p[1]); }
            set { var p = Lines[ExtentIndex].Split(new[] { ' ' }, 3); Lines[ExtentIndex] = p[0] + " " + value + " " + p[2]; }
        }

        public string ExtentFile
        {
            get { string l = Lines[ExtentIndex]; int q = l.IndexOf('"'); return l.Substring(q + 1, l.LastIndexOf('"') - q - 1); }
        }

        public string ExtentLocal { get { return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), ExtentFile); } }
        public long CapacityBytes { get { return Sectors * 512; } }
        public string ParentHint { get { return Get("parentFileNameHint"); } }
        public string CtkLocal { get { return Resolve(Get("changeTrackPath")); } }
        public string ParentLocal { get { return Resolve(ParentHint); } }

        /// <summary>A file a descriptor names: beside it, or "/vmfs/volumes/ds/..." under the same host model root.</summary>
        public string Resolve(string name)
        {
            if (name == null) return null;
            int vol = Path.IndexOf("/vmfs/volumes/");
            if (name.StartsWith("/vmfs/volumes/") && vol >= 0) return Path.Substring(0, vol) + name;
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), name);
        }

        public static DiskDescriptor Create(string path, long capacityBytes, string adapterType, bool thin)
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(path);
            var d = new DiskDescriptor { Path = path };
            d.Lines.AddRange(new[] {
                "# Disk DescriptorFile", "version=1", "encoding=\"UTF-8\"", "CID=" + NewHex(8), "parentCID=ffffffff", "createType=\"vmfs\"", "",
                "# Extent description", "RW " + ((capacityBytes + 511) / 512) + " VMFS \"" + name + "-flat.vmdk\"", "",
                "# The Disk Data Base", "#DDB", "",
                "ddb.adapterType = \"" + (adapterType ?? "lsilogic") + "\"", "ddb.uuid = \"" + NewUuidBytes() + "\"",
                "ddb.thinProvisioned = \"" + (thin ? "1" : "0") + "\"", "ddb.virtualHWVersion = \"13\"" });
            using (var f = new FileStream(d.ExtentLocal, FileMode.Create)) f.SetLength((capacityBytes + 511) / 512 * 512);
            d.Write();
            return d;
        }

        static readonly Random Rnd = new Random();
        public static string NewHex(int n) { lock (Rnd) { var sb = new StringBuilder(); for (int i = 0; i < n; i++) sb.Append("0123456789abcdef"[Rnd.Next(16)]); return sb.ToString(); } }
        /// <summary>16 bytes as "60 00 c2 ..." (the form of ddb.uuid, uuid.bios and ctk ids).</summary>
        public static string NewUuidBytes() { return string.Join(" ", Guid.NewGuid().ToByteArray().Select(b => b.ToString("x2"))); }
    }

    /// <summary>The changed-block tracking file of one disk chain.</summary>
    public class ChangeTracking
    {
        public string Path, Uuid;
        public int Epoch;
        public List<long[]> Writes = new List<long[]>();   // {epoch, offset, length}

        public static ChangeTracking Read(string path)
        {
            var c = new ChangeTracking { Path = path };
            foreach (var l in File.ReadAllLines(path))
            {
                if (l.StartsWith("uuid=")) c.Uuid = l.Substring(5);
                else if (l.StartsWith("epoch=")) c.Epoch = int.Parse(l.Substring(6));
                else
                {
                    var p = l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length >= 3 && !l.StartsWith("#")) c.Writes.Add(new[] { long.Parse(p[0]), long.Parse(p[1]), long.Parse(p[2]) });
                }
            }
            return c;
        }

        public static ChangeTracking Create(string path)
        {
            var c = new ChangeTracking { Path = path, Uuid = DiskDescriptor.NewUuidBytes(), Epoch = 1 };
            c.Write();
            return c;
        }

        /// <summary>
        /// The tracking file is written here as text: a comment line, uuid= and epoch= lines, then
        /// one "epoch offset length" line per recorded write. ESXi's own -ctk.vmdk files are
        /// binary, so Read cannot parse a real one.
        /// </summary>
        public void Write()
        {
            var sb = new StringBuilder("# stand-in change tracking\nuuid=" + Uuid + "\nepoch=" + Epoch + "\n");
            foreach (var w in Writes) sb.Append(w[0] + " " + w[1] + " " + w[2] + "\n");
            File.WriteAllText(Path, sb.ToString());
        }

        public string ChangeId { get { return Uuid + "/" + Epoch; } }

        /// <summary>Records a write to the disk (what the guest, the disk stand-in or the shell do).</summary>
        public static void RecordWrite(DiskDescriptor d, long offset, long length)
        {
            string ctk = d.CtkLocal;
            if (ctk == null || !File.Exists(ctk)) return;
            var c = Read(ctk);
            File.AppendAllText(ctk, c.Epoch + " " + offset + " " + length + "\n");
        }
    }
}
