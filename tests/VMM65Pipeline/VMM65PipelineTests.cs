using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Vim25Api;
using VMHelper.Restore;
using VMM65;
using Xunit;

namespace Tests.VMM65Pipeline
{
    /// <summary>
    /// VMM65's V3 backup and restore routes as UtilService BackupExecV3/RestoreExecV3 run them, on one ESXi of the vSphere
    /// stand-in holding vm1 (one disk with data); a free host's routes go over the ESXi shell stand-in on port 22,
    /// where VMM65 connects.
    /// </summary>
    public class VMM65PipelineTests : VsphereModel
    {
        readonly byte[] m_data = Enumerable.Range(0, 4096).Select(i => (byte)(i * 7 + 1)).ToArray();
        Process m_ssh;

        public VMM65PipelineTests()
        {
            Write("vm1", m_data);
        }

        public override void Dispose()
        {
            if (m_ssh != null) { m_ssh.Kill(); m_ssh.WaitForExit(5000); }
            base.Dispose();
        }

        string Flat(string vm) { return Path.Combine(m_root, "vmfs/volumes/datastore1", vm, "vm1-flat.vmdk"); }

        void Write(string vm, byte[] data) { using (var f = new FileStream(Flat(vm), FileMode.Open)) { f.Position = 65536; f.Write(data, 0, data.Length); } }

        byte[] Read(string vm) { return File.ReadAllBytes(Flat(vm)).Skip(65536).Take(m_data.Length).ToArray(); }

        /// <summary>The free host: its licence, and the ESXi shell stand-in on 127.0.0.1:22 over the same model.</summary>
        void FreeHost()
        {
            var model = new HostModel(m_root);
            var inv = model.Load();
            inv.hosts[0].licence = "free";
            model.Save(inv);
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs/EsxiSsh/esxi_ssh.py"))) dir = Path.GetDirectoryName(dir);
            m_ssh = Process.Start(new ProcessStartInfo("/usr/bin/python3", "\"" + Path.Combine(dir, "stubs/EsxiSsh/esxi_ssh.py") + "\" --port 22 --model \"" + m_root + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            var line = m_ssh.StandardOutput.ReadLineAsync();
            Assert.True(line.Wait(TimeSpan.FromSeconds(30)) && line.Result == "listening 127.0.0.1:22", "the ESXi shell stand-in did not start on port 22");
        }

        /// <summary>UtilService BackupExecV3's worker: the full V3 backup of vm1; returns the host and the backup point.</summary>
        string Backup(out CvExsi esxi, out CVirtualMachine vm, out string thumbprint)
        {
            var vc = new CvCenter();
            Assert.Equal(0, vc.connect("127.0.0.1", "root", "vmware", m_port));
            vc.ListEsxiHost(null, true, true);
            esxi = vc.GetExsi("127.0.0.1");
            thumbprint = esxi.GetThumbprint();
            vm = esxi.GetSpecificVirtualMachine("564d0d6b-1a47-2c5b-a821-2b4b2e371e9b_1", "vm1");
            string storage = Path.Combine(m_root, "v3");
            var op = new VhdOperater(vc.GetConnect(), esxi);
            Assert.Equal(0, op.BackupVirtualMachineV3(vm, new VmBackupCoordinatorV3Request { TaskId = 7, VmUuid = "u1", VmInstanceUuid = vm.m_strRealUuid,
                VmName = "vm1", BackupMode = 1, BackupFolder = "vm1", BackupTime = "20261214", StorageType = 1, StoragePath = storage,
                DestinationPath = Path.Combine(storage, "vm1", "20261214"), LastVersionPath = "", IsFreeESXi = esxi.m_bFree, Thumbprint = thumbprint }));
            Assert.Equal(Path.Combine(storage, "vm1", "20261214 FULL"), op.GetActualBackupRoot());
            return op.GetActualBackupRoot();
        }

        /// <summary>UtilService RestoreExecV3's operator: the task's restore log context is set before a route runs.</summary>
        static VhdOperater Restorer(CvExsi esxi)
        {
            var op = new VhdOperater(esxi.GetService(), esxi);
            op.SetCallBack(null, 8);
            op.SetRestoreLogContext(new RestoreV3LogContext(8, null, new RestoreV3RunIdentity(2, RestoreV3IdentityHasher.NewRunId(), "test", "test")));
            return op;
        }

        bool Registered(string name) { return new HostModel(m_root).Load().vms.Any(v => v.name == name && v.vmx == "[datastore1] " + name + "/" + name + ".vmx"); }

        [Fact]
        public void LegacyRestoreToANewMachine()
        {
            CvExsi esxi; CVirtualMachine vm; string thumbprint;
            string point = Backup(out esxi, out vm, out thumbprint);
            Assert.Equal(0, Restorer(esxi).RestoreNewVmLegacy(esxi, thumbprint, "u1", "vm1l", "datastore1", point, new List<string> { point }, new List<RESTORE_DISK>(), 2, 1L << 30, "", ""));
            Assert.True(Registered("vm1l"));
            Assert.Equal(m_data, Read("vm1l"));
        }

        [Fact]
        public void FreeHostRoutesOverSsh()
        {
            // backup, restore to a new machine, restore into the existing one: each over the ESXi shell
            FreeHost();
            CvExsi esxi; CVirtualMachine vm; string thumbprint;
            string point = Backup(out esxi, out vm, out thumbprint);
            Assert.True(esxi.m_bFree);
            Assert.Empty(new HostModel(m_root).Load().vms[0].snapshots);
            Assert.Equal(0, Restorer(esxi).RestoreNewVmPlanned(esxi, thumbprint, "u1", "vm1r", "datastore1", point, new List<string> { point }, 2, 1L << 30, "", ""));
            Assert.True(Registered("vm1r"));
            Assert.Equal(m_data, Read("vm1r"));
            Write("vm1", new byte[m_data.Length]);
            Assert.Equal(0, Restorer(esxi).RestoreExistVirtualMachine(vm, thumbprint, point, new List<string> { point }, new List<RESTORE_DISK>(), 0, 0, "", "", true));
            Assert.Equal(m_data, Read("vm1"));
        }

        [Fact]
        public void RouteAndOriginalMachineDecisions()
        {
            // UtilService RestoreExecV3 sends PaidSdkLegacy to RestoreNewVmLegacy and the planned routes to RestoreNewVmPlanned
            VmRestoreNewVmRoute route;
            string error;
            Assert.True(VmRestoreNewVmRouteSelector.TrySelect(true, "Legacy", out route, out error));
            Assert.Equal(VmRestoreNewVmRoute.PlannedFreeSsh, route);
            Assert.True(VmRestoreNewVmRouteSelector.TrySelect(false, "Legacy", out route, out error));
            Assert.Equal(VmRestoreNewVmRoute.PaidSdkLegacy, route);
            Assert.True(VmRestoreNewVmRouteSelector.TrySelect(false, null, out route, out error));
            Assert.Equal(VmRestoreNewVmRoute.PlannedPaidSdk, route);
            Assert.False(VmRestoreNewVmRouteSelector.TrySelect(false, "Fast", out route, out error));
            // only a definite not-found (4267) falls back to a new machine; any other lookup failure fails the task
            Assert.Equal(VmRestoreOriginalVmDecision.ExistVmMissingFallbackToNew, VmRestoreExecV3Policy.DecideOriginalVm(false, 4267));
            Assert.Equal(VmRestoreOriginalVmDecision.ConnectionStateFailure, VmRestoreExecV3Policy.DecideOriginalVm(false, 4200));
            Assert.Equal(VmRestoreOriginalVmDecision.RestoreExisting, VmRestoreExecV3Policy.DecideOriginalVm(true, 4267));
        }
    }
}
