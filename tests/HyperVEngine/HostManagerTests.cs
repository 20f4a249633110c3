using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WELBELOR.HyperV.API;
using WELBELOR.HyperV.Business;
using WELBELOR.HyperV.Common;
using Xunit;

namespace Tests.HyperVEngine
{
    /// <summary>A VM with two disks on the Hyper-V stand-in, backed up through HostManager full and then incremental.</summary>
    public class BackedUpVm : HyperVStandIn, IDisposable
    {
        public readonly string Dir, Name, VmId, Bak;
        public readonly Tuple<int, string> Full, Inc;
        /// <summary>
        /// Captured before the constructor changes the working folder, so Dispose can put it back.
        /// </summary>
        private readonly string cwd = Environment.CurrentDirectory;

        public BackedUpVm()
        {
            Name = "hv-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Dir = Path.Combine(Path.GetTempPath(), "hvengine-tests", Name);
            Bak = Path.Combine(Dir, "bk");
            Directory.CreateDirectory(Dir);
            Environment.CurrentDirectory = Dir; // the instant cache lives under the working folder
            VmId = Run($@"New-VHD -Path '{Dir}/sys.vhdx' -SizeBytes 40GB | Out-Null; New-VHD -Path '{Dir}/data.vhdx' -SizeBytes 10GB | Out-Null
$v = New-VM -Name '{Name}' -Generation 2 -MemoryStartupBytes 1GB -VHDPath '{Dir}/sys.vhdx' -Path '{Dir}'
Add-VMHardDiskDrive -VMName '{Name}' -ControllerType SCSI -ControllerNumber 0 -ControllerLocation 1 -Path '{Dir}/data.vhdx'
$v.VMId.ToString()").ToUpper();
            // Connects HostManager to localhost with empty credentials. Backup and restore calls
            // below fail without this step.
            Assert.True(HostManager.Instance.InitHyperVManager("localhost", "", "", 0, false));
            Full = Backup(true, "2026-01-01 10-00-00", null);
            // The incremental point's ParentFile names the full point's file. Point names are the
            // time text followed by " FULL" or " INCR".
            Inc = Backup(false, "2026-01-01 11-00-00", "2026-01-01 10-00-00 FULL");
        }

        public Tuple<int, string> Backup(bool full, string time, string parent)
        {
            var ctx = new BackupContext { iTaskID = 1, BackupPath = Bak, VMId = VmId, StoreType = StoreType.Local, IsFullbackup = full,
                BackupDate = DateTime.Now, BackupTime = time, CurrentTask = new TaskBase(), StoreVersion = StorageVersion.v2 };
            // Only incrementals get a ParentFile. A full backup leaves it unset.
            if (parent != null)
                ctx.ParentFile = Path.Combine(Bak, parent);
            return HostManager.Instance.BackupVmStartV2("localhost", ctx);
        }

        /// <summary>A restore context as WELBELOR.HyperVClient's Proxy builds it for restorev2/fastrestore, for the given points.</summary>
        public T Context<T>(bool isNew, params string[] points) where T : RestoreContext, new()
        {
            // isNew sets IsImport and GenerateNewId together, and gives a target folder "restore"
            // and a name "<Name>-new". Without it, both stay null and the restore targets the
            // original VM.
            var ctx = new T { BackupFileFullFolder = Bak, LocationType = BackupLocationType.Local, VmName = Name, VMId = VmId, iTaskID = 2,
                IsImport = isNew, GenerateNewId = isNew, TargetFolderPath = isNew ? Path.Combine(Dir, "restore") : null, NewVMName = isNew ? Name + "-new" : null,
                CpuCores = 2, CurrentTask = new TaskBase(), StoreVersion = StorageVersion.v2, BackupFileList = new List<RestoreFileInfo>() };
            // Each listed point gets a LastWriteTime one hour after the one before it, starting at
            // hour 10, so the second point is at hour 11. The list order follows the points'
            // order.
            for (int i = 0; i < points.Length; i++)
                ctx.BackupFileList.Add(new RestoreFileInfo { Name = points[i], Mode = "d----", LastWriteTime = new DateTime(2026, 1, 1, 10 + i, 0, 0), StartPath = Bak });
            return ctx;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = cwd;
            Run($"Get-VM | Where-Object {{ $_.Name -like '{Name}*' }} | Remove-VM -Force; Remove-Item -LiteralPath '{Dir}' -Recurse -Force");
        }
    }

    public class HostManagerTests : IClassFixture<BackedUpVm>
    {
        private readonly BackedUpVm vm;
        public HostManagerTests(BackedUpVm vm) { this.vm = vm; }

        /// <summary>
        /// Prints each drive as "path&lt;parent", joined by '|'. A drive with no parent prints a
        /// bare "&lt;", which is how the tests assert a single standalone file.
        /// </summary>
        private static string Disks(string vmName) =>
            BackedUpVm.Run($"(Get-VMHardDiskDrive -VMName '{vmName}' | ForEach-Object {{ $_.Path + '<' + (Get-VHD $_.Path).ParentPath }}) -join '|'");

        [Fact]
        public void ListsTheVm()
        {
            var listed = HostManager.Instance.ListVMMachinesByHost("localhost").Single(m => m.VmID == vm.VmId);
            Assert.Equal(vm.Name, listed.Name);
        }

        [Fact]
        public void BacksUpFullThenIncrementalIntoImages()
        {
            Assert.Equal(0, vm.Full.Item1);
            Assert.Equal(0, vm.Inc.Item1);
            // the incremental point is a differencing image on the full one
            string inc = File.ReadLines(Path.Combine(vm.Bak, "2026-01-01 11-00-00 INCR")).First();
            Assert.Contains("\"Type\":\"Differencing\"", inc);
            Assert.Contains("2026-01-01 10-00-00 FULL", inc);
        }

        [Fact]
        public void RestoresAsANewVm()
        {
            var ctx = vm.Context<RestoreContext>(true, "2026-01-01 10-00-00 FULL", "2026-01-01 11-00-00 INCR");
            Assert.Equal(0, HostManager.Instance.RestoreVirtualMachineV2("localhost", ctx).Item1);
            // Recovery runs on the same context right after Restore, and both must return 0.
            Assert.Equal(0, HostManager.Instance.RecoveryVirtualMachineV2("localhost", ctx).Item1);
            // both disks, merged to single files in the target folder
            Assert.Equal($"{vm.Dir}/restore/{vm.Name}-new/Virtual Hard Disks/{vm.Name}-new.vhdx<|{vm.Dir}/restore/{vm.Name}-new/Virtual Hard Disks/{vm.Name}-new-1.vhdx<", Disks(vm.Name + "-new"));
        }

        [Fact]
        public void RestoresOverTheOriginal()
        {
            var ctx = vm.Context<RestoreContext>(false, "2026-01-01 10-00-00 FULL", "2026-01-01 11-00-00 INCR");
            Assert.Equal(0, HostManager.Instance.RestoreVirtualMachineV2("localhost", ctx).Item1);
            // Restoring over the original puts both disks back at their own paths with no parent,
            // and leaves no checkpoints.
            Assert.Equal($"{vm.Dir}/sys.vhdx<|{vm.Dir}/data.vhdx<", Disks(vm.Name));
            Assert.Equal("0", BackedUpVm.Run($"@(Get-VMSnapshot -VMName '{vm.Name}').Count"));
        }

        [Fact]
        public void InstantRecoveryStartsAVmFromTheBackupAndDeletesIt()
        {
            var ctx = vm.Context<FastRestoreContext>(true, "2026-01-01 10-00-00 FULL", "2026-01-01 11-00-00 INCR");
            ctx.PowerOn = true;
            ctx.NewVMName = vm.Name + "-ins";
            Assert.Equal(0, HostManager.Instance.RecoveryVirtualMachineInstant("localhost", ctx).Item1);
            string mnt = $"{vm.Dir}/restore/{vm.Name}-ins/mnt/Virtual Hard Disks";
            // Compares only mnt.Length + 5 characters, where "/sys_" is the 5. This checks that
            // the first disk is a file in the mount folder whose name begins with "sys_".
            Assert.Equal($"{mnt}/sys_", Disks(vm.Name + "-ins").Substring(0, mnt.Length + 5));
            Assert.Equal("Running", BackedUpVm.Run($"(Get-VM -Id '{ctx.NewVMID}').State"));

            var del = new FastDeleteContext { HostIP = "localhost", VMId = ctx.NewVMID, VmName = ctx.NewVMName };
            // Deleting removes the VM, its folder under restore, and its instant-cache entry, but
            // keeps the backup point, as the next asserts check.
            Assert.Equal(0, HostManager.Instance.DeleteInstantVM(del, null));
            Assert.Equal("0", BackedUpVm.Run($"@(Get-VM | Where-Object Id -eq '{ctx.NewVMID}').Count"));
            Assert.False(Directory.Exists(Path.GetDirectoryName(mnt)));
            Assert.Empty(InstantCache.ListInstantVMs());
            Assert.True(File.Exists(Path.Combine(vm.Bak, "2026-01-01 11-00-00 INCR"))); // the backup stays
        }

        [Fact]
        public void ASharedFolderIsCreatedOnTheLocalHost()
        {
            // A fresh HyperVManager initialised on its own, not the one behind HostManager.
            var m = new HyperVManager();
            Assert.True(m.Init("localhost", "", ""));
            Assert.Equal(0, m.CreateNetShare(vm.Dir, vm.Name + "-share"));
            Assert.Equal(vm.Dir, BackedUpVm.Run($"(Get-StandInState).Shares | Where-Object Name -eq '{vm.Name}-share' | ForEach-Object Path"));
            Assert.Equal(0, m.RemoveNetShare(vm.Name + "-share"));
        }

        [Fact]
        public void RestoreOfAMissingPointFails()
        {
            var ctx = vm.Context<RestoreContext>(true, "2026-01-01 12-00-00 INCR");
            // A point that is not in "bk" makes the restore return NAS_BACKUP_NOT_FOUND before any
            // VM is touched.
            Assert.Equal((int)ErrCodes.NAS_BACKUP_NOT_FOUND, HostManager.Instance.RestoreVirtualMachineV2("localhost", ctx).Item1);
        }
    }

    public class HyperVEngineRuleTests
    {
        [Fact]
        public void EachStoreVersionReachesItsExporterAndRestorer()
        {
            var m = new HyperVManager();
            Assert.True(m.Init("localhost", "", ""));
            // Local functions that build minimal contexts: only store version, location and the
            // fields the selector reads.
            BackupContext Bak(StorageVersion v, StoreType t) => new BackupContext { BackupPath = Path.GetTempPath(), StoreVersion = v, StoreType = t, CurrentTask = new TaskBase() };
            RestoreContext Res(StorageVersion v, BackupLocationType t) => new RestoreContext { StoreVersion = v, LocationType = t };
            Assert.IsType<VmExporterV3>(m.GetExporter(false, Bak(StorageVersion.Original, StoreType.Local)));   // backup
            Assert.IsType<VmExporterV4>(m.GetExporter(false, Bak(StorageVersion.v2, StoreType.SMB)));          // backupv2
            Assert.IsType<VmExporterV5>(m.GetExporter(false, Bak(StorageVersion.v2, StoreType.iSCSI)));        // backupv2 to iSCSI
            Assert.IsType<VmRestorerV4>(m.GetRestorer(Res(StorageVersion.Original, BackupLocationType.Local))); // restore
            Assert.IsType<VmRestorerVhd>(m.GetRestorer(Res(StorageVersion.v2, BackupLocationType.SMB)));      // restorev2
            Assert.IsType<VmRestorerV5>(m.GetRestorer(Res(StorageVersion.v2, BackupLocationType.iSCSI)));
            Assert.IsType<InstantRecovery>(m.GetRestorer(new FastRestoreContext { StoreVersion = StorageVersion.v2 })); // fastrestore
        }

        [Fact]
        public void ErrorTextsAreFoundForCodesGivenAsNumbersOrOtherNames()
        {
            // The number 4051 and ErrCodes.TaskCancelled must resolve to the same text.
            Assert.Equal("Task is cancelled.", WelbelorEnum.GetErrorCode(4051).Item2);
            Assert.Equal("Task is cancelled.", WelbelorEnum.GetErrorCode(ErrCodes.TaskCancelled).Item2);
            Assert.Equal("未知错误", WelbelorEnum.GetErrorCode(1).Item2);
        }

        [Fact]
        public void ASavedStateIsNotTakenForStarting()
        {
            // Saved must map to a different state string than Starting.
            Assert.NotEqual(WMIVmInfo.ConvertVMStateToStr(VMState.Starting), WMIVmInfo.ConvertVMStateToStr(VMState.Saved));
        }
    }
}
