using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vim25Api;
using VMM65;
using Xunit;

namespace Tests.VMM65
{
    /// <summary>
    /// VMM65's jobs as UtilService's handler starts them, against the vSphere stand-in: one ESXi with one VM.
    /// </summary>
    public class VMM65Tests : VsphereModel
    {
        [Fact]
        public void InventoryOfAnEsxi()
        {
            // UtilService GetVCenter: connect, version check, hosts with their VMs, the host's device uuid
            var vc = new CvCenter();
            Assert.Equal(0, vc.connect("127.0.0.1", "root", "vmware", m_port));
            Assert.False(vc.m_bvCenter);
            Assert.True(string.Compare(vc.GetVersion(), "6.0") >= 0);
            Assert.Equal(1, vc.ListEsxiHost(null, true, true));
            CvExsi esxi = vc.GetExsi(0);
            Assert.False(string.IsNullOrEmpty(esxi.GetDeviceUudi()));
            Assert.False(esxi.m_bFree);
            Assert.Equal("datastore1", esxi.m_lstDatastores.Cast<CvDatastore>().Single().m_strDevName);
            CVirtualMachine vm = esxi.m_lstVMachine.Cast<CVirtualMachine>().Single();
            Assert.Equal("vm1", vm.m_strName);
            Assert.Equal("564d0d6b-1a47-2c5b-a821-2b4b2e371e9b_1", vm.m_strRealUuid);
            vc.disconnect();
        }

        [Fact]
        public void ALoadedDatastoreIsValid()
        {
            var vc = new CvCenter();
            Assert.Equal(0, vc.connect("127.0.0.1", "root", "vmware", m_port));
            vc.ListEsxiHost(null, true, true);
            Assert.True(vc.GetExsi(0).m_lstDatastores.Cast<CvDatastore>().Single().IsValid());
            vc.disconnect();
        }

        [Fact]
        public void DetailOfAMachine()
        {
            // UtilService GetVMDetail: every host with its VMs, the machine found by its real uuid
            var vc = new CvCenter();
            Assert.Equal(0, vc.connect("127.0.0.1", "root", "vmware", m_port));
            vc.FastEnumAllExsiAndVirtualMachine();
            CVirtualMachine vm = vc.GetExsi(0).m_lstVMachine.Cast<CVirtualMachine>().Single(m => m.m_strRealUuid == "564d0d6b-1a47-2c5b-a821-2b4b2e371e9b_1");
            Assert.Equal(2, vm.m_iCpu);
            Assert.Equal(1L << 30, vm.m_iMemorySize);
            Assert.Equal("[datastore1] vm1/vm1.vmx", vm.m_strVmFile);
            vc.disconnect();
        }

        readonly byte[] m_data = Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray();

        /// <summary>UtilService BackupExec on a paid host: the host, its thumbprint, the VM, COperater's full backup.</summary>
        int Backup(out CvCenter vc, out CVirtualMachine vm, out string thumbprint)
        {
            Connect(out vc, out vm, out thumbprint);
            return new COperater(vc.GetConnect()).BackupVirtualMachine(vm, 1, 0, thumbprint, "", Point, "", "", false);
        }

        void Connect(out CvCenter vc, out CVirtualMachine vm, out string thumbprint)
        {
            using (var f = new FileStream(Flat, FileMode.Open)) f.Write(m_data, 0, m_data.Length);
            vc = new CvCenter();
            Assert.Equal(0, vc.connect("127.0.0.1", "root", "vmware", m_port));
            vc.ListEsxiHost(null, true, true);
            CvExsi esxi = vc.GetExsi("127.0.0.1");
            thumbprint = esxi.GetThumbprint();
            Assert.NotEqual("", thumbprint);
            vm = esxi.GetSpecificVirtualMachine("564d0d6b-1a47-2c5b-a821-2b4b2e371e9b_1", "vm1");
        }

        /// <summary>UtilService's task callback with no task service listening: the reports are dropped.</summary>
        static readonly CSharpRPC.TaskCallBack NoTaskService = new CSharpRPC.TaskCallBack("127.0.0.1", 9);

        string Flat { get { return Path.Combine(m_root, "vmfs/volumes/datastore1/vm1/vm1-flat.vmdk"); } }
        string Point { get { return Path.Combine(m_root, "backup", "vm1", "20261214"); } }

        [Fact]
        public void FullBackupThroughVddk()
        {
            CvCenter vc; CVirtualMachine vm; string thumbprint;
            Assert.Equal(0, Backup(out vc, out vm, out thumbprint));
            // the disk as it was at the snapshot, and the snapshot gone again
            string flat = Directory.GetFiles(Path.Combine(m_root, "backup"), "*vm1-flat.vmdk", SearchOption.AllDirectories).Single();
            Assert.Equal(m_data, File.ReadAllBytes(flat).Take(m_data.Length));
            Assert.Empty(new HostModel(m_root).Load().vms[0].snapshots);
            vc.disconnect();
        }

        [Fact]
        public void V55BackupFailsWhenTheChangedBlocksCannotBeSaved()
        {
            // a folder holds the change file's name in the point: the disk backup does not run without it
            CvCenter vc; CVirtualMachine vm; string thumbprint;
            Connect(out vc, out vm, out thumbprint);
            Directory.CreateDirectory(Path.Combine(Point + " FULL", "change.aci"));
            Assert.NotEqual(0, new COperater(vc.GetConnect()).BackupVirtualMachine_v55(vm, 1, 0, thumbprint, "", Point, "", ""));
            Assert.Empty(Directory.GetFiles(Point + " FULL", "*.vmdk", SearchOption.AllDirectories));
            vc.disconnect();
        }

        [Fact]
        public void BackupRemovesAnAcbSnapshotLeftBelowTheUsersSnapshot()
        {
            // a snapshot "acb_backup" left by an earlier run with the user's own snapshot taken after it: the stale one goes, the user's stays
            CvCenter vc; CVirtualMachine vm; string thumbprint;
            Connect(out vc, out vm, out thumbprint);
            Assert.NotNull(vm.create_snapshot("acb_backup", "", false));
            Assert.NotNull(vm.create_snapshot("before-update", "", false));
            Assert.Equal(0, new COperater(vc.GetConnect()).BackupVirtualMachine(vm, 1, 0, thumbprint, "", Point, "", "", false));
            Assert.Equal(new[] { "before-update" }, new HostModel(m_root).Load().vms[0].snapshots.Select(s => s.name));
            vc.disconnect();
        }

        [Fact]
        public void IncrementalBackupTakesTheChangedBlocks()
        {
            // UtilService BackupExec in mode 3 after a full point: CBT's changes since the full point's change ids
            CvCenter vc; CVirtualMachine vm; string thumbprint;
            Assert.Equal(0, Backup(out vc, out vm, out thumbprint));
            var top = DiskDescriptor.Read(Path.Combine(Path.GetDirectoryName(Flat), "vm1.vmdk"));
            using (var f = new FileStream(top.ExtentLocal, FileMode.Open)) { f.Position = 1 << 20; f.Write(new byte[512], 0, 512); }
            ChangeTracking.RecordWrite(top, 1 << 20, 512);
            using (var f = new FileStream(top.ExtentLocal, FileMode.Open)) { f.Position = (2 << 20) + 1000; f.Write(new byte[100], 0, 100); }
            ChangeTracking.RecordWrite(top, (2 << 20) + 1000, 100);
            string point2 = Path.Combine(m_root, "backup", "vm1", "20261215");
            Assert.Equal(0, new COperater(vc.GetConnect()).BackupVirtualMachine(vm, 3, 0, thumbprint, Point + " FULL", point2, "", "", false));
            string change = Directory.GetFiles(point2 + " INCR", "*change.aci").Single();
            byte[] areas = File.ReadAllBytes(change);   // (first sector, sectors) of each changed area
            Assert.Equal(new long[] { 2048, 1, 4097, 2 }, Enumerable.Range(0, areas.Length / 8).Select(i => BitConverter.ToInt64(areas, i * 8)));
            vc.disconnect();
        }

        [Fact]
        public void RestoreOfTheExistingMachine()
        {
            // UtilService RestoreExec on the same VM: its disk data come back from the backup point
            CvCenter vc; CVirtualMachine vm; string thumbprint;
            Assert.Equal(0, Backup(out vc, out vm, out thumbprint));
            File.WriteAllBytes(Flat, new byte[4 << 20]);
            var point = Point + " FULL";
            Assert.Equal(0, new COperater(vc.GetConnect()).RestoreExistVirtualMachine(vm, thumbprint, point, new List<string> { point },
                new List<RESTORE_DISK>(), 0, 0L, "", "", false));
            Assert.Equal(m_data, File.ReadAllBytes(Flat).Take(m_data.Length));
            vc.disconnect();
        }

        [Fact]
        public void RestoreToANewMachine()
        {
            // UtilService RestoreExec with a new target: a VM made from the point's configuration, its disk filled from the point
            CvCenter vc; CVirtualMachine vm; string thumbprint;
            Assert.Equal(0, Backup(out vc, out vm, out thumbprint));
            var point = Point + " FULL";
            Assert.Equal(0, new COperater(vc.GetConnect()).RestoreNewVirtualMachine(vc.GetExsi("127.0.0.1"), thumbprint, "src-uuid", "vm2", "/vmfs/volumes/datastore1", point,
                new List<string> { point }, new List<RESTORE_DISK>(), 0, 0L, "", ""));
            var vm2 = new HostModel(m_root).Load().vms.Single(v => v.name == "vm2");
            string flat = Directory.GetFiles(Path.Combine(m_root, "vmfs/volumes/datastore1/vm2"), "*-flat.vmdk").Single();
            Assert.Equal(m_data, File.ReadAllBytes(flat).Take(m_data.Length));
            vc.disconnect();
        }

        [Fact]
        public void FreeHostRestoreFromAPointWithoutItsVmxFails()
        {
            // RestoreExec on a free host: the point holds config.aci but no .vmx, so the machine's configuration cannot come back
            CvCenter vc; CVirtualMachine vm; string thumbprint;
            Assert.Equal(0, Backup(out vc, out vm, out thumbprint));
            var point = Point + " FULL";
            Assert.Empty(Directory.GetFiles(point, "*.vmx"));
            vc.disconnect();
            Connect(out vc, out vm, out thumbprint);
            vm.PowerOnVm();
            Assert.NotEqual(0, new COperater(vc.GetConnect()).RestoreExistVirtualMachine(vm, thumbprint, point, new List<string> { point },
                new List<RESTORE_DISK>(), 0, 0L, "", "", true));
            vc.disconnect();
        }

        [Fact]
        public void SavingTheConfigurationIntoAMissingFolderFails()
        {
            // the writer cannot create the file: the save says so
            CvCenter vc; CVirtualMachine vm; string thumbprint;
            Connect(out vc, out vm, out thumbprint);
            string cfg = Path.Combine(m_root, "missing", "config.aci");
            int changeIds;
            Assert.False(new VhdOperater(vc.GetConnect(), vc.GetExsi("127.0.0.1")).SaveVmCongfigInfo(cfg, vm.GetMor(), out changeIds));
            Assert.False(new COperater(vc.GetConnect()).SaveVmCongfigInfo(cfg, vm.GetMor()));
            vc.disconnect();
        }

        /// <summary>UtilService BackupExecV3 on the paid host into storage/vm1/"20261216 FULL" (a virtual disk image).</summary>
        string BackupV3(CvCenter vc, CVirtualMachine vm, string thumbprint)
        {
            string storage = Path.Combine(m_root, "v3");
            Assert.Equal(0, new VhdOperater(vc.GetConnect(), vc.GetExsi("127.0.0.1")).BackupVirtualMachineV3(vm, new VmBackupCoordinatorV3Request { TaskId = 1,
                VmUuid = "u1", VmInstanceUuid = "564d0d6b-1a47-2c5b-a821-2b4b2e371e9b_1", VmName = "vm1", BackupMode = 1, BackupFolder = "vm1", BackupTime = "20261216",
                StorageType = 1, StoragePath = storage, DestinationPath = Path.Combine(storage, "vm1", "20261216"), LastVersionPath = "", VHostIP = "127.0.0.1", Thumbprint = thumbprint }));
            return Path.Combine(storage, "vm1", "20261216 FULL");
        }

        [Fact]
        public void RelocateFromAV3Point()
        {
            // UtilService RelocateVMachine from a V3 point: a new VM on the target host built from the point's image
            CvCenter vc; CVirtualMachine vm; string thumbprint;
            Connect(out vc, out vm, out thumbprint);
            CvExsi esxi = vc.GetExsi("127.0.0.1");
            string image = BackupV3(vc, vm, thumbprint);
            var op = new VhdOperater(vc.GetConnect(), esxi);
            op.SetCallBack(NoTaskService, 1);
            int r = op.MigrateVmByBackupPoint(esxi, thumbprint, "u1", "vm1-moved", "/vmfs/volumes/datastore1", image, new List<string> { image },
                new List<RESTORE_DISK>(), 2, 0, "", "", vm.m_listDisks);
            Assert.Equal(0, r);
            Assert.Single(new HostModel(m_root).Load().vms, v => v.name == "vm1-moved");
            string flat = Directory.GetFiles(Path.Combine(m_root, "vmfs/volumes/datastore1/vm1-moved"), "*-flat.vmdk").Single();
            Assert.Equal(m_data, File.ReadAllBytes(flat).Take(m_data.Length));
            vc.disconnect();
        }

        [Fact]
        public void RestoreV3PointIntoTheExistingMachine()
        {
            // UtilService RestoreExecV2 with a V3 point (an image, not a folder): the paid-SDK flow brings the disk back
            CvCenter vc; CVirtualMachine vm; string thumbprint;
            Connect(out vc, out vm, out thumbprint);
            string image = BackupV3(vc, vm, thumbprint);
            File.WriteAllBytes(Flat, new byte[4 << 20]);
            var op = new VhdOperater(vc.GetConnect(), vc.GetExsi("127.0.0.1"), null, null);
            op.SetCallBack(NoTaskService, 1);
            int r = op.RestoreExistVirtualMachine(vm, thumbprint, image, new List<string> { image }, new List<RESTORE_DISK>(), 0, 0, "", "", false);
            Assert.Equal(0, r);
            Assert.Equal(m_data, File.ReadAllBytes(Flat).Take(m_data.Length));
            vc.disconnect();
        }

        [Fact]
        public void FailedRestoreIntoTheExistingMachineRemovesTheControllerItAdded()
        {
            // the machine's disk now sits on a SATA controller, and the point's disk file cannot be attached (a folder has
            // its name): the SCSI controller added for it goes again, the machine's own disk comes back
            CvCenter vc; CVirtualMachine vm; string thumbprint;
            Connect(out vc, out vm, out thumbprint);
            string image = BackupV3(vc, vm, thumbprint), folder = Path.GetDirectoryName(Flat);
            File.Move(Path.Combine(folder, "vm1.vmdk"), Path.Combine(folder, "vm1-cur.vmdk"));
            Directory.CreateDirectory(Path.Combine(folder, "vm1.vmdk"));
            var vmx = Vmx.Read(Path.Combine(folder, "vm1.vmx"));
            vmx.RemovePrefix("scsi0");
            vmx["sata0.present"] = "TRUE"; vmx["sata0:0.present"] = "TRUE"; vmx["sata0:0.fileName"] = "vm1-cur.vmdk";
            vmx.Write(Path.Combine(folder, "vm1.vmx"));
            var op = new VhdOperater(vc.GetConnect(), vc.GetExsi("127.0.0.1"), null, null);
            op.SetCallBack(NoTaskService, 1);
            Assert.NotEqual(0, op.RestoreExistVirtualMachine(vm, thumbprint, image, new List<string> { image }, new List<RESTORE_DISK>(), 0, 0, "", "", false));
            vmx = Vmx.Read(Path.Combine(folder, "vm1.vmx"));
            Assert.Null(vmx["scsi0.present"]);
            Assert.Equal("vm1-cur.vmdk", vmx["sata0:0.fileName"]);
            vc.disconnect();
        }

        [Fact]
        public void RestoreV3PointToANewMachine()
        {
            // UtilService RestoreExecV2 to a new VM from a V3 point
            CvCenter vc; CVirtualMachine vm; string thumbprint;
            Connect(out vc, out vm, out thumbprint);
            string image = BackupV3(vc, vm, thumbprint);
            var op = new VhdOperater(vc.GetConnect(), vc.GetExsi("127.0.0.1"), null, null);
            op.SetCallBack(NoTaskService, 1);
            int r = op.RestoreNewVirtualMachine(vc.GetExsi("127.0.0.1"), thumbprint, "u1", "vm3", "/vmfs/volumes/datastore1", image, new List<string> { image },
                new List<RESTORE_DISK>(), 0, 0, "", "");
            Assert.Equal(0, r);
            Assert.Single(new HostModel(m_root).Load().vms, v => v.vmx == "[datastore1] vm3/vm3.vmx");
            string flat = Directory.GetFiles(Path.Combine(m_root, "vmfs/volumes/datastore1/vm3"), "*-flat.vmdk").Single();
            Assert.Equal(m_data, File.ReadAllBytes(flat).Take(m_data.Length));
            vc.disconnect();
        }

        [Fact]
        public void DeleteOfARecoveredMachine()
        {
            // UtilService FastRestoreDelete: the VM unregistered, then its folder deleted from the datastore
            var vc = new CvCenter();
            Assert.Equal(0, vc.connect("127.0.0.1", "root", "vmware", m_port));
            vc.ListEsxiHost(null, true, true);
            CvExsi esxi = vc.GetExsi("127.0.0.1");
            var op = new VhdOperater(vc.GetConnect(), esxi, null, null);
            var unreg = op.UnresgisterVM(esxi.m_bFree, "vm1", esxi.GetVirtualMachineByName("vm1").VmId);
            Assert.Equal(0, unreg.Item1);
            Assert.Equal("", op.DeleteFileOrFolder(unreg.Item2));
            Assert.Empty(new HostModel(m_root).Load().vms);
            Assert.False(Directory.Exists(Path.GetDirectoryName(Flat)));
            vc.disconnect();
        }

        [Fact]
        public void MigrationFromAPaidToAFreeHostRemovesTheSnapshotItTookOnTheSource()
        {
            // the instant VM's changes go from the paid host to a free one, and nothing changed since the point: the
            // source's CBT and the snapshots taken on it go through the SDK, and the snapshots are removed again
            CvCenter vc; CVirtualMachine vm; string thumbprint;
            Connect(out vc, out vm, out thumbprint);
            var vcDest = new CvCenter();
            Assert.Equal(0, vcDest.connect("127.0.0.1", "root", "vmware", m_port));
            vcDest.ListEsxiHost(null, true, true);
            CvExsi dest = vcDest.GetExsi("127.0.0.1");
            dest.m_bFree = true;
            var op = new InstantOperater(vc.GetConnect(), vc.GetExsi("127.0.0.1"), vcDest.GetConnect(), dest);
            op.SetCallBack(NoTaskService, 1);
            Assert.Equal(0, op.MigrateSnapshot(vm, "99", dest, dest.m_lstDatastores.Cast<CvDatastore>().Single(), Path.Combine(m_root, "none.aci"),
                "", "", "vm1-moved", thumbprint, thumbprint));
            Assert.Empty(new HostModel(m_root).Load().vms[0].snapshots);
            vcDest.disconnect();
            vc.disconnect();
        }

        [Fact]
        public void WrongPasswordIsAConnectError()
        {
            Assert.Equal(RPC.CMN.emErrorCode.ERROR_NET_CONNECT, new CvCenter().connect("127.0.0.1", "root", "wrong", m_port));
        }
    }
}
