/*
 * Builds a host tree in a temp folder holding an inventory, vm1's configuration and one 1 MiB
 * disk. It then starts a Python script from stubs/EsxiSsh on that tree and learns the script's
 * port from its first output line. Tests use Port, Root and Inventory, and Dispose kills the
 * process and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Tests.EsxiSsh
{
    /// <summary>
    /// A host model folder holding vm1 (one 1 MiB disk) and the ESXi shell stand-in
    /// (stubs/EsxiSsh) serving it on a free 127.0.0.1 port; disposing stops it and removes the folder.
    /// </summary>
    public sealed class EsxiShellHost : IDisposable
    {
        public const string User = "root", Password = "pw";
        /// <summary>
        /// Each instance gets its own folder, so hosts can run side by side.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "esxissh-" + Guid.NewGuid().ToString("N"));
        public readonly string VmDir;
        public readonly int Port;
        private readonly Process _server;

        public EsxiShellHost()
        {
            VmDir = Path.Combine(Root, "vmfs/volumes/datastore1/vm1");
            Directory.CreateDirectory(VmDir);
            // vm1 has id 1 and nextId is 2, the id the register test expects a new registration to
            // get.
            File.WriteAllText(Path.Combine(Root, "inventory.json"), "{\"apiType\":\"HostAgent\",\"version\":\"6.7.0\",\"build\":\"13006603\",\"user\":\"root\",\"password\":\"pw\",\"datacenter\":\"ha-datacenter\",\"nextId\":2,"
                + "\"hosts\":[{\"id\":\"ha-host\",\"name\":\"127.0.0.1\",\"licence\":\"free\",\"numCpuPackages\":1,\"numCpuCores\":4,\"numCpuThreads\":8,\"memoryMB\":16384,\"datastores\":[\"datastore1\"],\"portgroups\":[\"VM Network\"]}],"
                + "\"datastores\":[{\"id\":\"datastore1\",\"name\":\"datastore1\",\"type\":\"VMFS\",\"capacityMB\":512000}],"
                + "\"vms\":[{\"id\":\"1\",\"name\":\"vm1\",\"host\":\"ha-host\",\"vmx\":\"[datastore1] vm1/vm1.vmx\",\"power\":\"poweredOff\",\"currentSnapshot\":0,\"snapshots\":[]}]}");
            File.WriteAllText(Path.Combine(VmDir, "vm1.vmx"), ".encoding = \"UTF-8\"\nconfig.version = \"8\"\nvirtualHW.version = \"13\"\ndisplayName = \"vm1\"\nguestOS = \"otherGuest64\"\n"
                + "scsi0.present = \"TRUE\"\nscsi0.virtualDev = \"lsilogic\"\nscsi0:0.present = \"TRUE\"\nscsi0:0.fileName = \"vm1.vmdk\"\nscsi0:0.deviceType = \"scsi-hardDisk\"\n");
            // 2048 sectors × 512 bytes = 1 MiB, the length the flat file is set to below.
            File.WriteAllText(Path.Combine(VmDir, "vm1.vmdk"), "# Disk DescriptorFile\nversion=1\nCID=fffffffe\nparentCID=ffffffff\ncreateType=\"vmfs\"\n\n# Extent description\nRW 2048 VMFS \"vm1-flat.vmdk\"\n");
            using (var flat = File.Create(Path.Combine(VmDir, "vm1-flat.vmdk"))) flat.SetLength(1 << 20);

            // Walks up from the output folder until it finds the script; if no ancestor holds it,
            // GetDirectoryName reaches null and Path.Combine throws.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs/EsxiSsh/esxi_ssh.py"))) dir = Path.GetDirectoryName(dir);
            // Port 0 lets the script choose a free port; stdout is redirected so the constructor
            // can read the line that reports it.
            _server = Process.Start(new ProcessStartInfo("/usr/bin/python3", "\"" + Path.Combine(dir, "stubs/EsxiSsh/esxi_ssh.py") + "\" --port 0 --model \"" + Root + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            var line = _server.StandardOutput.ReadLineAsync();
            // Waits up to 30 s for the first line; on timeout or closed output, Dispose kills the
            // process and removes the folder before the exception is thrown.
            if (!line.Wait(TimeSpan.FromSeconds(30)) || line.Result == null) { Dispose(); throw new InvalidOperationException("the ESXi shell stand-in did not start"); }
            Port = int.Parse(line.Result.Substring(line.Result.LastIndexOf(':') + 1));
        }

        public string Inventory => File.ReadAllText(Path.Combine(Root, "inventory.json"));

        public void Dispose()
        {
            // Kill throws InvalidOperationException once the process has exited; that is ignored
            // so the folder is still deleted.
            try { _server.Kill(); _server.WaitForExit(5000); } catch (InvalidOperationException) { }
            Directory.Delete(Root, true);
        }
    }
}
