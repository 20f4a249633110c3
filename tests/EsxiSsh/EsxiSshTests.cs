using System.IO;
using System.Threading;
using VMHelper;
using VMHelper.Backup;
using VMHelper.Restore;
using Xunit;

namespace Tests.EsxiSsh
{
    /// <summary>
    /// VMHelper's free-ESXi clients, called as VMM65 calls them, against the ESXi shell stand-in.
    /// </summary>
    public class EsxiSshTests
    {
        [Fact]
        public void WebLoginSnapshotsEditsTheVmxAndRegisters()
        {
            using (var host = new EsxiShellHost())
            {
                var login = AmEsxiWeb.Login("https://127.0.0.1:" + host.Port, EsxiShellHost.User, EsxiShellHost.Password);
                // Item1 is the success flag, Item2 the message shown if it fails, and Item3 the
                // web client that every later step uses.
                Assert.True(login.Item1, login.Item2);
                var snap = login.Item3.CreateSnapshot(new OpContext { VmId = "1", VmName = "vm1", SnapshotName = "bk" });
                Assert.True(snap.Item1, snap.Item2);
                // The vmx goes through a local temp file (download, append, upload), so the later
                // read of VmDir's copy proves the upload replaced it and kept the existing disk
                // line.
                string local = Path.GetTempFileName();
                Assert.Equal(0, login.Item3.DownloadConfig("1", "vm1", local).Item1);
                File.AppendAllText(local, "annotation = \"edited\"\n");
                Assert.Equal(0, login.Item3.UploadConfig("1", "vm1", local).Item1);
                File.Delete(local);
                Assert.True(login.Item3.RemoveSnapshot(new OpContext { VmId = "1", VmName = "vm1", SnapshotName = "bk", SnapshotId = "0" }).Item1);
                string vmx = File.ReadAllText(Path.Combine(host.VmDir, "vm1.vmx"));
                Assert.Contains("annotation = \"edited\"", vmx);
                Assert.Contains("scsi0:0.fileName = \"vm1.vmdk\"", vmx);
                // Removing the snapshot must also drop its name from the host's inventory.
                Assert.DoesNotContain("\"name\": \"bk\"", host.Inventory);
                Assert.Equal(0, login.Item3.UnregisterVM("1").Item1);
                // RegisterVM's Item1 is the id the VM gets on registering again, so it must exceed
                // "1", the id vm1 had before.
                Assert.True(login.Item3.RegisterVM("[datastore1] vm1/vm1.vmx").Item1 > 1);
            }
        }

        [Fact]
        public void AddDiskReportsAFailedAttach()
        {
            using (var host = new EsxiShellHost())
            {
                var login = AmEsxiWeb.Login("https://127.0.0.1:" + host.Port, EsxiShellHost.User, EsxiShellHost.Password);
                Assert.True(login.Item1, login.Item2);
                // Builds a context for vm1 holding one new 1024-size thin disk on SCSI bus 0 at
                // the given unit.
                OpContext Disk(string name, int unit)
                {
                    var ctx = new OpContext { VmId = "1", VmName = "vm1" };
                    ctx.Devices.Add(new SShDevice { IsNew = true, DataStore = "datastore1", DiskName = name, DiskSize = 1024, DiskType = "thin", ControllerType = "scsi", BusNumber = 0, UnitNumber = unit });
                    return ctx;
                }
                // scsi0:0 already holds vm1.vmdk, so the attach fails
                Assert.Equal(-5, login.Item3.AddDisk(Disk("vm1_1.vmdk", 0)).Item1);
                // Unit 1 is free, so the attach succeeds and the vmx gains a scsi0:1 line naming
                // the new file.
                Assert.Equal(0, login.Item3.AddDisk(Disk("vm1_2.vmdk", 1)).Item1);
                Assert.Contains("scsi0:1.fileName = \"vm1_2.vmdk\"", File.ReadAllText(Path.Combine(host.VmDir, "vm1.vmx")));
            }
        }

        [Fact]
        public void V3BackupControlEnablesCbtAndSnapshots()
        {
            using (var host = new EsxiShellHost())
            {
                // The SSH backup client takes the VM id as an int, where the web client takes it
                // as a string.
                var client = new EsxiBackupSshClient(new EsxiBackupSshTransport("127.0.0.1", host.Port, EsxiShellHost.User, EsxiShellHost.Password), 5, 100);
                Assert.True(client.ProbeCapabilities(1).Success);
                Assert.True(client.EnsureCbtEnabled(1).Success);
                // The returned SnapshotId is what RemoveSnapshot needs.
                var snap = client.CreateSnapshot(1, "acb", false);
                Assert.True(snap.Success, snap.ErrorMessage);
                Assert.True(client.RemoveSnapshot(1, snap.SnapshotId).Success);
                // CBT must still read as enabled after the snapshot is removed, and the ctk file
                // beside vm1.vmdk shows it on disk.
                Assert.Equal(EsxiBackupSshCbtState.Enabled, client.ReadCbtState(1).State);
                Assert.True(File.Exists(Path.Combine(host.VmDir, "vm1-ctk.vmdk")));
            }
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            using (var host = new EsxiShellHost())
            {
                // TestConnection names the stage that failed, so a wrong password must fail at
                // authentication rather than at connecting.
                Assert.Equal("authentication", new EsxiBackupSshTransport("127.0.0.1", host.Port, EsxiShellHost.User, "wrong").TestConnection().Stage);
            }
        }

        /// <summary>
        /// Runs the same spec and assertions once for each VM creation mode.
        /// </summary>
        [Theory]
        [InlineData(RestoreSshVmCreationMode.LegacyDummyVm)]
        [InlineData(RestoreSshVmCreationMode.DirectVmx)]
        public void RestoreProvisionsAVmWithItsDisk(RestoreSshVmCreationMode mode)
        {
            using (var host = new EsxiShellHost())
            using (var client = new EsxiRestoreSshClient(new RestoreSshTransport("127.0.0.1", host.Port, EsxiShellHost.User, EsxiShellHost.Password), mode, null))
            {
                var spec = new RestoreSshVmSpec
                {
                    InventoryName = "r1", VmDirectoryName = "r1", RemoteDirectoryPath = "/vmfs/volumes/datastore1/r1",
                    RemoteVmxPath = "/vmfs/volumes/datastore1/r1/r1.vmx", LocalSourceVmxPath = Path.Combine(host.VmDir, "vm1.vmx"),
                    CpuCount = 1, MemoryMegabytes = 256, HardwareVersion = "13", VmxGuestOs = "otherGuest64"
                };
                spec.ExtraConfigLines.Add("guestOS = \"otherGuest64\"");
                // The disk's RemotePath is inside the new VM's folder, so the vmx is expected to
                // name it by its bare file name on scsi0:0.
                spec.Disks.Add(new RestoreSshDiskSpec { ControllerType = "scsi", VirtualDevice = "lsilogic", SizeKilobytes = 1024, DiskType = "thin", RemotePath = "/vmfs/volumes/datastore1/r1/r1_0.vmdk" });
                int created = 0;
                // The callback hands over the new VM's id, which is kept to check against
                // result.VmId and the host inventory.
                var result = client.Provision(spec, (id, context) => created = id, CancellationToken.None);
                Assert.True(result.Success, result.Message);
                Assert.Equal(created, result.VmId);
                Assert.Contains("scsi0:0.fileName = \"r1_0.vmdk\"", File.ReadAllText(Path.Combine(host.Root, "vmfs/volumes/datastore1/r1/r1.vmx")));
                Assert.Contains("\"id\": \"" + created + "\"", host.Inventory);
            }
        }
    }
}
