using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Vim25Api;
using VMM65;
using Xunit;

namespace Tests.VMM65
{
    /// <summary>
    /// 003's jobs as 012's handler starts them, against the vSphere stand-in: one ESXi with one VM.
    /// </summary>
    public class VMM65Tests : IDisposable
    {
        readonly string m_root = Path.Combine(Path.GetTempPath(), "vmm65-test-" + Guid.NewGuid().ToString("N"));
        readonly int m_port;

        public VMM65Tests()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            m_port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var model = new HostModel(m_root);
            var inv = model.Load();
            inv.vms.Add(new ModelVm { id = "1", name = "vm1", host = "ha-host", vmx = "[datastore1] vm1/vm1.vmx" });
            inv.nextId = 2;
            model.Save(inv);
            string dir = model.LocalPath("datastore1", "vm1");
            Directory.CreateDirectory(dir);
            DiskDescriptor.Create(Path.Combine(dir, "vm1.vmdk"), 4 << 20, "lsilogic", true);
            File.WriteAllText(Path.Combine(dir, "vm1.vmx"), "displayName = \"vm1\"\nguestOS = \"centos7-64\"\nvirtualHW.version = \"13\"\nmemSize = \"1024\"\nnumvcpus = \"2\"\n"
                + "uuid.bios = \"56 4d 0d 6b 1a 47 2c 5b-a8 21 2b 4b 2e 37 1e 9b\"\nscsi0.present = \"TRUE\"\nscsi0.virtualDev = \"pvscsi\"\n"
                + "scsi0:0.present = \"TRUE\"\nscsi0:0.fileName = \"vm1.vmdk\"\n");
            Environment.SetEnvironmentVariable("VSPHERE_STANDIN_ROOT", m_root);
        }

        public void Dispose()
        {
            DatastoreFileService.Stop(m_port);
            Environment.SetEnvironmentVariable("VSPHERE_STANDIN_ROOT", null);
            Directory.Delete(m_root, true);
        }

        [Fact]
        public void InventoryOfAnEsxi()
        {
            // 012 GetVCenter: connect, version check, hosts with their VMs, the host's device uuid
            var vc = new CvCenter();
            Assert.Equal(0, vc.connect("127.0.0.1", "root", "vmware", m_port));
            Assert.False(vc.m_bvCenter);
            Assert.True(string.Compare(vc.GetVersion(), "6.0") >= 0);
            Assert.Equal(1, vc.ListEsxiHost(null, true, true));
            CvExsi esxi = vc.GetExsi(0);
            Assert.False(string.IsNullOrEmpty(esxi.GetDeviceUudi()));
            Assert.True(esxi.m_bFree);
            Assert.Equal("datastore1", esxi.m_lstDatastores.Cast<CvDatastore>().Single().m_strDevName);
            CVirtualMachine vm = esxi.m_lstVMachine.Cast<CVirtualMachine>().Single();
            Assert.Equal("vm1", vm.m_strName);
            Assert.Equal("564d0d6b-1a47-2c5b-a821-2b4b2e371e9b_1", vm.m_strRealUuid);
            vc.disconnect();
        }

        [Fact]
        public void DetailOfAMachine()
        {
            // 012 GetVMDetail: every host with its VMs, the machine found by its real uuid
            var vc = new CvCenter();
            Assert.Equal(0, vc.connect("127.0.0.1", "root", "vmware", m_port));
            vc.FastEnumAllExsiAndVirtualMachine();
            CVirtualMachine vm = vc.GetExsi(0).m_lstVMachine.Cast<CVirtualMachine>().Single(m => m.m_strRealUuid == "564d0d6b-1a47-2c5b-a821-2b4b2e371e9b_1");
            Assert.Equal(2, vm.m_iCpu);
            Assert.Equal(1L << 30, vm.m_iMemorySize);
            Assert.Equal("[datastore1] vm1/vm1.vmx", vm.m_strVmFile);
            vc.disconnect();
        }

        [Fact]
        public void FullBackupThroughVddk()
        {
            // 012 BackupExec on a paid host: the host, its thumbprint, the VM, COperater's backup
            var model = new HostModel(m_root);
            var inv = model.Load();
            inv.hosts[0].licence = "paid";
            model.Save(inv);
            byte[] data = Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray();
            using (var f = new FileStream(Path.Combine(model.LocalPath("datastore1", "vm1"), "vm1-flat.vmdk"), FileMode.Open)) f.Write(data, 0, data.Length);
            var vc = new CvCenter();
            Assert.Equal(0, vc.connect("127.0.0.1", "root", "vmware", m_port));
            vc.ListEsxiHost(null, true, true);
            CvExsi esxi = vc.GetExsi("127.0.0.1");
            Assert.False(esxi.m_bFree);
            string thumbprint = esxi.GetThumbprint();
            Assert.NotEqual("", thumbprint);
            CVirtualMachine vm = esxi.GetSpecificVirtualMachine("564d0d6b-1a47-2c5b-a821-2b4b2e371e9b_1", "vm1");
            string backup = Path.Combine(m_root, "backup", "vm1", "20261214");
            var op = new COperater(vc.GetConnect());
            Assert.Equal(0, op.BackupVirtualMachine(vm, 1, 0, thumbprint, "", backup, "", "", esxi.m_bFree));
            // the disk as it was at the snapshot, and the snapshot gone again
            string flat = Directory.GetFiles(Path.Combine(m_root, "backup"), "*vm1-flat.vmdk", SearchOption.AllDirectories).Single();
            Assert.Equal(data, File.ReadAllBytes(flat).Take(data.Length));
            Assert.Empty(model.Load().vms[0].snapshots);
            vc.disconnect();
        }

        [Fact]
        public void WrongPasswordIsAConnectError()
        {
            Assert.Equal(RPC.CMN.emErrorCode.ERROR_NET_CONNECT, new CvCenter().connect("127.0.0.1", "root", "wrong", m_port));
        }
    }
}
