using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Vim25Api;
using Xunit;

namespace Tests.Vim25Api
{
    /// <summary>
    /// The run 003 makes against a vCenter/ESXi, driven through the VimPortType calls it uses, on a stand-in host
    /// holding one VM with two disks.
    /// </summary>
    public class Vim25ApiTests : IDisposable
    {
        readonly string m_root = Path.Combine(Path.GetTempPath(), "vim25-test-" + Guid.NewGuid().ToString("N"));
        readonly int m_port;
        readonly VimPortTypeClient m_vim;
        readonly ServiceContent m_sc;

        public Vim25ApiTests()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            m_port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var model = new HostModel(m_root);
            var inv = model.Load();
            inv.hosts[0].licence = "paid";
            inv.vms.Add(new ModelVm { id = "1", name = "vm1", host = "ha-host", vmx = "[datastore1] vm1/vm1.vmx" });
            inv.nextId = 2;
            model.Save(inv);
            string dir = model.LocalPath("datastore1", "vm1");
            Directory.CreateDirectory(dir);
            DiskDescriptor.Create(Path.Combine(dir, "vm1.vmdk"), 4 << 20, "lsilogic", true);
            DiskDescriptor.Create(Path.Combine(dir, "vm1_1.vmdk"), 2 << 20, "lsilogic", true);
            File.WriteAllText(Path.Combine(dir, "vm1.vmx"), "displayName = \"vm1\"\nguestOS = \"centos7-64\"\nvirtualHW.version = \"13\"\nmemSize = \"1024\"\nnumvcpus = \"2\"\n"
                + "uuid.bios = \"56 4d 0d 6b 1a 47 2c 5b-a8 21 2b 4b 2e 37 1e 9b\"\nscsi0.present = \"TRUE\"\nscsi0.virtualDev = \"pvscsi\"\n"
                + "scsi0:0.present = \"TRUE\"\nscsi0:0.fileName = \"vm1.vmdk\"\nscsi0:1.present = \"TRUE\"\nscsi0:1.fileName = \"vm1_1.vmdk\"\n"
                + "ethernet0.present = \"TRUE\"\nethernet0.virtualDev = \"vmxnet3\"\nethernet0.networkName = \"VM Network\"\nethernet0.addressType = \"generated\"\n");
            m_vim = new VimPortTypeClient("https://127.0.0.1:" + m_port + "/sdk", m_root);
            m_sc = m_vim.RetrieveServiceContent(new ManagedObjectReference { type = "ServiceInstance", Value = "ServiceInstance" });
            m_vim.Login(m_sc.sessionManager, "root", "vmware", null);
        }

        public void Dispose()
        {
            DatastoreFileService.Stop(m_port);
            Directory.Delete(m_root, true);
        }

        ObjectContent[] Get(ManagedObjectReference obj, params string[] paths)
        {
            var spec = new PropertyFilterSpec { objectSet = new[] { new ObjectSpec { obj = obj } }, propSet = new[] { new PropertySpec { type = obj.type, pathSet = paths } } };
            return m_vim.RetrieveProperties(new RetrievePropertiesRequest { _this = m_sc.propertyCollector, specSet = new[] { spec } }).returnval;
        }

        object Prop(ManagedObjectReference obj, string path) { return Get(obj, path)[0].propSet.FirstOrDefault()?.val; }

        TaskInfo Wait(ManagedObjectReference task) { return (TaskInfo)Prop(task, "info"); }

        [Fact]
        public void InventorySnapshotChangedAreasAndReconfigure()
        {
            // hosts as the SDK samples' GetDecendentMoRefs find them: a traversal from the root folder
            var toHost = new TraversalSpec { name = "crToH", type = "ComputeResource", path = "host" };
            var folders = new TraversalSpec { name = "visitFolders", type = "Folder", path = "childEntity", selectSet = new SelectionSpec[] { new SelectionSpec { name = "visitFolders" }, new SelectionSpec { name = "dcToHf" }, toHost } };
            var dcToHf = new TraversalSpec { name = "dcToHf", type = "Datacenter", path = "hostFolder", selectSet = new SelectionSpec[] { new SelectionSpec { name = "visitFolders" } } };
            var spec = new PropertyFilterSpec { objectSet = new[] { new ObjectSpec { obj = m_sc.rootFolder, selectSet = new SelectionSpec[] { folders, dcToHf } } }, propSet = new[] { new PropertySpec { type = "HostSystem", pathSet = new[] { "name", "datastore", "vm" } } } };
            var hosts = m_vim.RetrievePropertiesEx(new RetrievePropertiesExRequest { _this = m_sc.propertyCollector, specSet = new[] { spec }, options = new RetrieveOptions() }).returnval.objects;
            var host = Assert.Single(hosts);
            var ds = (ManagedObjectReference[])host.propSet.Single(p => p.name == "datastore").val;
            Assert.Equal("datastore1", ((DatastoreSummary)Prop(ds[0], "summary")).name);
            Assert.Equal("esx.enterprisePlus.cpuPackage", ((LicenseManagerLicenseInfo[])Prop(m_sc.licenseManager, "licenses"))[0].editionKey);
            var vm = ((ManagedObjectReference[])host.propSet.Single(p => p.name == "vm").val).Single();
            var cfg = (VirtualMachineConfigInfo)Prop(vm, "config");
            Assert.Equal("centos7_64Guest", cfg.guestId);
            Assert.IsType<ParaVirtualSCSIController>(cfg.hardware.device.Single(d => d.key == 1000));
            Assert.IsType<VirtualVmxnet3>(cfg.hardware.device.Single(d => d.key == 4000));
            var disks = cfg.hardware.device.OfType<VirtualDisk>().OrderBy(d => d.key).ToArray();
            Assert.Equal(new[] { 2000, 2001 }, disks.Select(d => d.key));
            Assert.Equal("[datastore1] vm1/vm1_1.vmdk", ((VirtualDiskFlatVer2BackingInfo)disks[1].backing).fileName);

            // CBT on, a base snapshot, a guest write to the second disk, a second snapshot, the changes between them
            Assert.Equal(TaskInfoState.success, Wait(m_vim.ReconfigVM_Task(vm, new VirtualMachineConfigSpec { changeTrackingEnabled = true, changeTrackingEnabledSpecified = true })).state);
            var s1 = Wait(m_vim.CreateSnapshot_Task(vm, "acb_backup", "", false, false));
            var s1Ids = ((VirtualMachineConfigInfo)Prop((ManagedObjectReference)s1.result, "config")).hardware.device.OfType<VirtualDisk>().ToDictionary(d => d.key, d => ((VirtualDiskFlatVer2BackingInfo)d.backing).changeId);
            var top = DiskDescriptor.Read(Path.Combine(m_root, "vmfs/volumes/datastore1/vm1/vm1_1-000002.vmdk"));
            using (var f = new FileStream(top.ExtentLocal, FileMode.Open)) { f.Position = 65536; f.Write(new byte[] { 1, 2, 3 }, 0, 3); }
            ChangeTracking.RecordWrite(top, 65536, 3);
            var s2 = (ManagedObjectReference)Wait(m_vim.CreateSnapshot_Task(vm, "acb_backup", "", false, false)).result;
            var changed = m_vim.QueryChangedDiskAreas(vm, s2, 2001, 0, s1Ids[2001]);
            var area = Assert.Single(changed.changedArea);
            Assert.Equal(65536, area.start);
            Assert.Equal(3, area.length);
            Assert.Empty(m_vim.QueryChangedDiskAreas(vm, s2, 2000, 0, s1Ids[2000]).changedArea ?? new DiskChangeExtent[0]);

            // snapshots merged away, then the second disk grown and read back
            Assert.Equal(TaskInfoState.success, Wait(m_vim.RemoveAllSnapshots_Task(vm, true)).state);
            var grow = new VirtualDisk { key = 2001, controllerKey = 1000, unitNumber = 1, capacityInKB = 8192 };
            Assert.Equal(TaskInfoState.success, Wait(m_vim.ReconfigVM_Task(vm, new VirtualMachineConfigSpec { deviceChange = new[] { new VirtualDeviceConfigSpec { operation = VirtualDeviceConfigSpecOperation.edit, device = grow } } })).state);
            var after = ((VirtualDevice[])Prop(vm, "config.hardware.device")).OfType<VirtualDisk>().Single(d => d.key == 2001);
            Assert.Equal(8192, after.capacityInKB);
            Assert.Equal("[datastore1] vm1/vm1_1.vmdk", ((VirtualDiskFlatVer2BackingInfo)after.backing).fileName);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(m_root, "vmfs/volumes/datastore1/vm1/vm1_1-flat.vmdk")).Skip(65536).Take(3));
        }

        [Fact]
        public void ChangeIdOfAnEarlierTrackingIsRefused()
        {
            var vm = new ManagedObjectReference { type = "VirtualMachine", Value = "1" };
            Wait(m_vim.ReconfigVM_Task(vm, new VirtualMachineConfigSpec { changeTrackingEnabled = true, changeTrackingEnabledSpecified = true }));
            var s1 = (ManagedObjectReference)Wait(m_vim.CreateSnapshot_Task(vm, "a", "", false, false)).result;
            var disk = ((VirtualMachineConfigInfo)Prop(s1, "config")).hardware.device.OfType<VirtualDisk>().First();
            string old = ((VirtualDiskFlatVer2BackingInfo)disk.backing).changeId;
            Wait(m_vim.ReconfigVM_Task(vm, new VirtualMachineConfigSpec { changeTrackingEnabled = false, changeTrackingEnabledSpecified = true }));
            Wait(m_vim.ReconfigVM_Task(vm, new VirtualMachineConfigSpec { changeTrackingEnabled = true, changeTrackingEnabledSpecified = true }));
            var s2 = (ManagedObjectReference)Wait(m_vim.CreateSnapshot_Task(vm, "b", "", false, false)).result;
            Assert.Throws<System.ServiceModel.FaultException<InvalidArgument>>(() => m_vim.QueryChangedDiskAreas(vm, s2, disk.key, 0, old));
        }

        [Fact]
        public void FileRoundTripsThroughTheDatastoreFileService()
        {
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
            string url = "https://127.0.0.1:" + m_port + "/folder/vm1/vm1.nvram?dcPath=ha-datacenter&dsName=datastore1";
            string local = Path.Combine(m_root, "nvram.in");
            File.WriteAllBytes(local, new byte[] { 7, 8, 9 });
            var anonymous = new WebClient();
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)Assert.Throws<WebException>(() => anonymous.DownloadData(url.Replace("nvram", "vmx"))).Response).StatusCode);
            var client = new WebClient { Credentials = new NetworkCredential("root", "vmware") };
            client.UploadFile(url, "PUT", local);
            Assert.Equal(new byte[] { 7, 8, 9 }, client.DownloadData(url));
            var list = new WebClient();
            list.Headers.Add(HttpRequestHeader.Cookie, m_vim.CookieContainer.GetCookies(new Uri("https://127.0.0.1:" + m_port + "/sdk/vimService"))[0].ToString());
            string html = list.DownloadString("https://127.0.0.1:" + m_port + "/folder/vm1?dcPath=ha-datacenter&dsName=datastore1");
            Assert.Contains("<a href=\"/folder/vm1/vm1.nvram?dcPath=ha-datacenter&amp;dsName=datastore1\">", html);
        }
    }
}
