// Stand-in for VMware VDDK (the native vixDiskLib: ConnectEx, Open, GetInfo, Read, Write, Close, Disconnect).
// It works on the vCenter/ESXi host model folder (stubs/Vim25Api/HostModel.md): a connection names a VM of
// inventory.json ("moref=<vm id>") and, for a backup, one of its snapshots ("<vm id>-snapshot-<id>"); the datastore
// path "[ds] vm/vm.vmdk" (or "/vmfs/volumes/ds/vm/vm.vmdk") is the file <root>/vmfs/volumes/ds/vm/vm.vmdk, a text
// descriptor whose extent lines ("RW <sectors> VMFS|VMFSSPARSE|FLAT "<file>" [offset]") name raw data files beside it
// (a delta's file holds the full state of its snapshot). Writes append "<epoch> <offset> <length>" to the disk's
// changeTrackPath file when it exists. A path that is not a datastore path is a local (hosted) .vmdk, as a VDDK
// local connection opens it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace VDDK
{
    public class VixError : Exception
    {
        public VixError(string message) : base(message) { }
    }

    /// <summary>
    /// A connection to a host (serverName set) for one VM (vmxSpec "moref=vm-N") and, for a backup,
    /// one of its snapshots (snapSpec), or a local connection (no serverName).
    /// </summary>
    public class VixConnection
    {
        public string ServerName;
        public string VmxSpec;
        public string SnapSpec;
        public string Root;
    }

    public static class VixDiskLib
    {
        public const int SectorSize = 512;

        /// <summary>The host model folder: env VSPHERE_STANDIN_ROOT, else app setting VsphereStandInRoot, else &lt;temp&gt;/vsphere-standin.</summary>
        public static string HostModelRoot()
        {
            string root = Environment.GetEnvironmentVariable("VSPHERE_STANDIN_ROOT");
            if (string.IsNullOrEmpty(root))
                root = ConfigurationManager.AppSettings["VsphereStandInRoot"];
            return string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "vsphere-standin") : root;
        }

        public static VixConnection Connect(string serverName, string userName, string password, string thumbPrint, string vmxSpec, string snapSpec)
        {
            var conn = new VixConnection { ServerName = serverName, VmxSpec = vmxSpec, SnapSpec = snapSpec };
            if (!string.IsNullOrEmpty(serverName))
            {
                conn.Root = HostModelRoot();
                string inventory = Path.Combine(conn.Root, "inventory.json");
                if (!File.Exists(inventory))
                    throw new VixError("cannot connect to " + serverName + ": no host model at " + conn.Root);
                JObject inv = JObject.Parse(File.ReadAllText(inventory));
                if ((string)inv["user"] != userName || (string)inv["password"] != password)
                    throw new VixError("cannot connect to " + serverName + ": login failed for " + userName);
                string vmId = (vmxSpec ?? "").StartsWith("moref=") ? vmxSpec.Substring(6) : null;
                JToken vm = vmId == null ? null : inv["vms"]?.FirstOrDefault(v => (string)v["id"] == vmId);
                if (!string.IsNullOrEmpty(vmxSpec) && vm == null)
                    throw new VixError("VM not found: " + vmxSpec);
                if (!string.IsNullOrEmpty(snapSpec) && vm["snapshots"]?.Any(sn => vmId + "-snapshot-" + (string)sn["id"] == snapSpec) != true)
                    throw new VixError("snapshot " + snapSpec + " not found on VM " + vmId);
            }
            return conn;
        }

        /// <summary>Maps "[ds] dir/name.vmdk" to its file in the host model, or returns a local path as it is.</summary>
        public static string ResolvePath(VixConnection conn, string path)
        {
            Match m = Regex.Match(path ?? "", @"^\[([^\]]+)\]\s*(.*)$");
            if (!m.Success && conn.Root != null && (path ?? "").StartsWith("/vmfs/volumes/"))
                return Path.Combine(conn.Root, path.Substring(1));
            if (!m.Success)
                return path;
            if (conn.Root == null)
                throw new VixError("datastore path on a local connection: " + path);
            return Path.Combine(conn.Root, "vmfs", "volumes", m.Groups[1].Value, m.Groups[2].Value.Replace('\\', '/'));
        }

        public static VixDisk Open(VixConnection conn, string path, bool readOnly)
        {
            string descriptor = ResolvePath(conn, path);
            if (!File.Exists(descriptor))
                throw new VixError("disk not found: " + path);
            return new VixDisk(descriptor, readOnly);
        }

        /// <summary>Creates a local monolithic flat disk: the descriptor and its "-flat.vmdk" extent.</summary>
        public static VixDisk Create(string path, long sectors)
        {
            string flat = Path.GetFileNameWithoutExtension(path) + "-flat.vmdk";
            File.WriteAllText(path, "# Disk DescriptorFile\nversion=1\nCID=fffffffe\nparentCID=ffffffff\ncreateType=\"monolithicFlat\"\n\n"
                + "# Extent description\nRW " + sectors + " FLAT \"" + flat + "\" 0\n");
            using (var fs = new FileStream(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), flat), FileMode.Create))
                fs.SetLength(sectors * SectorSize);
            return new VixDisk(path, false);
        }
    }

    /// <summary>An open disk: its extents in order, each a (file, offset, sectors).</summary>
    public class VixDisk : IDisposable
    {
        private readonly List<Tuple<FileStream, long, long>> _extents = new List<Tuple<FileStream, long, long>>();
        private string _changeTrackFile;

        public long Capacity { get; private set; }

        internal VixDisk(string descriptor, bool readOnly)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(descriptor));
            foreach (string line in File.ReadAllLines(descriptor))
            {
                Match ctk = Regex.Match(line, "^\\s*changeTrackPath\\s*=\\s*\"([^\"]+)\"");
                if (ctk.Success && File.Exists(Path.Combine(dir, ctk.Groups[1].Value)))
                    _changeTrackFile = Path.Combine(dir, ctk.Groups[1].Value);
                Match m = Regex.Match(line, "^\\s*(RW|RDONLY)\\s+(\\d+)\\s+(\\w+)\\s+\"([^\"]+)\"\\s*(\\d*)");
                if (!m.Success)
                    continue;
                if (m.Groups[3].Value != "VMFS" && m.Groups[3].Value != "VMFSSPARSE" && m.Groups[3].Value != "FLAT")
                    throw new VixError("unsupported extent type " + m.Groups[3].Value + " in " + descriptor);
                long sectors = long.Parse(m.Groups[2].Value);
                long offset = m.Groups[5].Value.Length > 0 ? long.Parse(m.Groups[5].Value) : 0;
                var fs = new FileStream(Path.Combine(dir, m.Groups[4].Value), FileMode.Open,
                    readOnly ? FileAccess.Read : FileAccess.ReadWrite, FileShare.ReadWrite);
                _extents.Add(Tuple.Create(fs, offset, sectors));
                Capacity += sectors;
            }
            if (_extents.Count == 0)
                throw new VixError("no extent in " + descriptor);
        }

        public void Read(long startSector, long numSectors, byte[] buffer)
        {
            Transfer(startSector, numSectors, buffer, false);
        }

        public void Write(long startSector, long numSectors, byte[] buffer)
        {
            Transfer(startSector, numSectors, buffer, true);
            if (_changeTrackFile != null)
            {
                string epoch = File.ReadAllLines(_changeTrackFile).First(l => l.StartsWith("epoch=")).Substring(6).Trim();
                File.AppendAllText(_changeTrackFile, epoch + " " + startSector * VixDiskLib.SectorSize + " " + numSectors * VixDiskLib.SectorSize + "\n");
            }
        }

        private void Transfer(long startSector, long numSectors, byte[] buffer, bool write)
        {
            if (startSector < 0 || startSector + numSectors > Capacity)
                throw new VixError("sectors " + startSector + "+" + numSectors + " beyond capacity " + Capacity);
            long pos = 0;
            int done = 0;
            foreach (var e in _extents)
            {
                long from = Math.Max(startSector, pos), to = Math.Min(startSector + numSectors, pos + e.Item3);
                if (from < to)
                {
                    int len = (int)((to - from) * VixDiskLib.SectorSize);
                    e.Item1.Position = (e.Item2 + from - pos) * VixDiskLib.SectorSize;
                    if (write)
                        e.Item1.Write(buffer, done, len);
                    else
                    {
                        // Reading past the end of a short flat file yields zeros, as unallocated sectors do.
                        int got = 0, n;
                        while (got < len && (n = e.Item1.Read(buffer, done + got, len - got)) > 0)
                            got += n;
                        Array.Clear(buffer, done + got, len - got);
                    }
                    done += len;
                }
                pos += e.Item3;
            }
        }

        public void Dispose()
        {
            foreach (var e in _extents)
                e.Item1.Dispose();
            _extents.Clear();
        }
    }
}
