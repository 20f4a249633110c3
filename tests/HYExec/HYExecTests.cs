using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests.HYExec
{
    /// <summary>A stand-in Hyper-V host with one VM, and a backup folder; HYExec runs on it as the agent starts it.</summary>
    public class HYExecHost : HyperVStandIn, IDisposable
    {
        /// <summary>
        /// Name is "hyx-" plus the first 8 hex digits of a new GUID, so each fixture has its own VM
        /// and folder. Dispose matches "Name*", which also removes the restored, migrated and
        /// instant VMs whose names the tests build from it. VmId is assigned in the constructor.
        /// </summary>
        public readonly string Name = "hyx-" + Guid.NewGuid().ToString("N").Substring(0, 8), VmId;
        public readonly string Dir, Backups;
        /// <summary>The agent's output of one backupv2 of the VM, taken when first asked for.</summary>
        public readonly Lazy<string> BackupV2;

        public HYExecHost()
        {
            Dir = Path.Combine(Path.GetTempPath(), "hyexec-tests", Name);
            Backups = Path.Combine(Dir, "backups");
            // The script prints only the new VM's id. It is uppercased because the tests compare
            // it character for character with the item ids in the agent's output, such as
            // "item={host.VmId}".
            VmId = Run($@"New-Item -ItemType Directory '{Backups}' -Force | Out-Null
New-VHD -Path '{Dir}/{Name}.vhdx' -SizeBytes 1GB | Out-Null
(New-VM -Name '{Name}' -Generation 2 -MemoryStartupBytes 1GB -VHDPath '{Dir}/{Name}.vhdx').VMId.ToString()").ToUpper();
            // Lazy makes task 702 run only on the first read of Value. The backupv2/restorev2 test
            // and the fastrestore test then share one backup and its output, whichever of them
            // runs first.
            BackupV2 = new Lazy<string>(() => Task(702, "backupv2"));
        }

        public void Dispose()
        {
            // The leading "Get-VM | Where-Object" pipeline removes every VM derived from Name
            // before its folder, including their disks, is deleted recursively.
            Run($"Get-VM | Where-Object Name -like '{Name}*' | Remove-VM -Force; Remove-Item -LiteralPath '{Dir}' -Recurse -Force");
        }

        /// <summary>
        /// Runs one task as the README says (Agent.exe hyexec HYExec.exe id command file) on the example task file of the
        /// command, with the VM id, names and folders of this host; returns the agent's output.
        /// </summary>
        public string Task(int taskId, string command, Func<string, string> edit = null, Action<int> whileRunning = null, string newVmId = null)
        {
            // bin is the test build folder. root is three levels above it, and both the example
            // task files and HYExec's Release build are looked up from there.
            string bin = AppDomain.CurrentDomain.BaseDirectory, root = Path.GetFullPath(Path.Combine(bin, "../../.."));
            // The order of these replacements matters. "NEWVMID" goes before "VMID", which is part
            // of it. "/tmp/hyperv-backups" goes before its prefix "/tmp/hyperv-". When newVmId is
            // null, string.Replace removes each "NEWVMID" rather than filling it.
            string json = File.ReadAllText(Path.Combine(root, "HYExec/examples", command + ".json"))
                .Replace("NEWVMID", newVmId).Replace("VMID", VmId).Replace("web01", Name).Replace("/tmp/hyperv-backups", Backups).Replace("/tmp/hyperv-", Dir + "/");
            string file = Path.Combine(Dir, command + ".json");
            // edit receives the text after the host's values are filled in, so its own Replace
            // calls can match this VM's id and name.
            File.WriteAllText(file, edit == null ? json : edit(json));
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(bin, "Agent.exe")}\" hyexec \"{Path.Combine(root, "HYExec/bin/Release/HYExec.exe")}\" {taskId} {command} \"{file}\"")
                { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Directory.CreateDirectory(Path.Combine(Dir, command)).FullName }; // each command in its own folder
            using (var p = Process.Start(start))
            {
                // Reading starts before whileRunning and the wait. This keeps the pipe drained
                // while the callback runs during the task, so the child is not held up writing.
                var output = p.StandardOutput.ReadToEndAsync();
                whileRunning?.Invoke(taskId);
                // The task gets 300000 ms, which is five minutes.
                Assert.True(p.WaitForExit(300000), "the task did not end");
                return output.Result;
            }
        }
    }

    /// <summary>
    /// The tests share one HYExecHost through IClassFixture. Its VM, backup folder and derived VMs
    /// build up across tests in whatever order xUnit picks.
    /// </summary>
    public class HYExecTests : IClassFixture<HYExecHost>
    {
        private readonly HYExecHost host;
        public HYExecTests(HYExecHost host) { this.host = host; }

        [Fact]
        public void BackupV2WritesThePointImageAndRestoreV2BringsItBackAsANewVm()
        {
            string output = host.BackupV2.Value;
            Assert.Contains($"SetTaskItemResult task=702 item={host.VmId} result=0 error=0 msg=success", output);
            Assert.Contains("SetTaskResult task=702 result=0", output);
            Assert.Contains("agent: HYExec exit code 0", output);
            // A v2 point is one file per point time, inside a folder named after the VM plus
            // "-v2".
            Assert.True(new FileInfo(Path.Combine(host.Backups, host.Name + "-v2", "2025-12-14 08-00-00 FULL")).Length > 0);

            output = host.Task(704, "restorev2");
            Assert.Contains("SetTaskResult task=704 result=0", output);
            Assert.Equal("Off", HYExecHost.Run($"(Get-VM -Name '{host.Name}-restored-v2').State"));
        }

        [Fact]
        public void FastRestoreRunsAVmFromTheBackupAndFastDeleteRemovesIt()
        {
            // fastrestore needs a v2 backup. Reading BackupV2.Value makes one on the first read,
            // or reuses the one the other test already made.
            Assert.Contains("agent: HYExec exit code 0", host.BackupV2.Value);
            string output = host.Task(705, "fastrestore");
            // The new VM's id is the text after the agent's "exit code 0, result: " line. If that
            // text is missing, Split returns one element and [1] throws, which fails the test.
            string id = output.Split(new[] { "agent: HYExec exit code 0, result: " }, StringSplitOptions.None)[1].Trim();
            Assert.Equal("Running", HYExecHost.Run($"(Get-VM -Id '{id}').State"));

            // The id is passed as newVmId, so it fills the NEWVMID placeholder in the fastdelete
            // task file.
            Assert.Contains("agent: HYExec exit code 0", host.Task(706, "fastdelete", null, null, id));
            // @() wraps the pipeline result, so no matching VM gives a Count of "0" rather than an
            // empty string.
            Assert.Equal("0", HYExecHost.Run($"@(Get-VM | Where-Object Name -eq '{host.Name}-instant').Count"));
        }

        [Fact]
        public void BackupWritesThePointFolderAndRestoreBringsItBackAsANewVm()
        {
            Assert.Contains("SetTaskResult task=707 result=0", host.Task(707, "backup"));
            // The original backup format writes one folder per point, holding the VM's disk under
            // "Virtual Hard Disks".
            Assert.True(File.Exists(Path.Combine(host.Backups, host.Name, "2025-12-14 08-00-00 FULL", "Virtual Hard Disks", host.Name + ".vhdx")));

            Assert.Contains("SetTaskResult task=708 result=0", host.Task(708, "restore"));
            Assert.Equal("Off", HYExecHost.Run($"(Get-VM -Name '{host.Name}-restored').State"));
        }

        // A task's edits for the incremental point an hour after the examples' full point: its backup, and a restore from it.
        static string IncrementalBackup(string json) => Later(json).Replace("\"BackupMode\": 1", "\"BackupMode\": 2");

        /// <summary>
        /// Later runs first and moves the task to the later point. The inserted PointList entry
        /// keeps the unshifted time text and number, so the restore is told that the earlier full
        /// point comes before the incremental one.
        /// </summary>
        static string RestoreOfIncremental(string json) => Later(json).Replace("\"IBackupMode\": 1,",
            "\"IBackupMode\": 2, \"PointList\": [{ \"IBackupTime\": 1765699200, \"StrBackupTime\": \"2025-12-14 08-00-00\", \"IBackupMode\": 1 }],");

        /// <summary>
        /// Shifts the point's time text by one hour and its number by the same hour: 1765702800 −
        /// 1765699200 = 3600.
        /// </summary>
        static string Later(string json) => json.Replace("08-00-00", "09-00-00").Replace("1765699200", "1765702800");

        [Fact]
        public void AnIncrementalBackupHoldsTheDiskChangesAndARestoreFromItBringsThemBack()
        {
            // A fresh GUID is written into the disk, so the restored disk can only hold it if the
            // incremental point carried the change.
            string stamp = Guid.NewGuid().ToString();
            // The "incr-" folder prefix and the "-restored-incr" name keep this test's points and
            // restored VM apart from those of the plain backup test, which uses the VM's own
            // folder name and "-restored".
            Func<string, string> own = json => json.Replace("\"StrBackupFolder\": \"" + host.Name, "\"StrBackupFolder\": \"incr-" + host.Name).Replace("-restored", "-restored-incr");
            Assert.Contains("SetTaskResult task=710 result=0", host.Task(710, "backup", own));
            // What the VM writes after the backup's checkpoint goes into its current differencing disk.
            HYExecHost.Run($@"$p = (Get-VM -Name '{host.Name}' | Get-VMHardDiskDrive).Path
Write-StandInVhd $p (Read-StandInVhdHeader $p) (ConvertTo-StandInZip @{{ 'p1/data.txt' = [Text.Encoding]::UTF8.GetBytes('{stamp}') }})");

            // own is applied before IncrementalBackup, so the incremental point is written into
            // the same "incr-" folder as its full point.
            string output = host.Task(711, "backup", json => IncrementalBackup(own(json)));
            Assert.Contains("SetTaskResult task=711 result=0", output);
            Assert.DoesNotContain("SetTaskItemBackupMode", output); // not turned into a full backup
            Assert.Contains("SetTaskResult task=712 result=0", host.Task(712, "restore", json => RestoreOfIncremental(own(json))));
            Assert.Equal(stamp, HYExecHost.Run($"[Text.Encoding]::UTF8.GetString((Read-StandInVhdContent (Get-VM -Name '{host.Name}-restored-incr' | Get-VMHardDiskDrive).Path)['p1/data.txt'])"));
        }

        [Fact]
        public void ARestoreAsANewVmFailsWhenTheIncrementalDiskCannotBeMergedIntoItsBase()
        {
            // A separate "merge-" folder and "-restored-merge" name keep the damaged point away
            // from the other tests' backups.
            Func<string, string> own = json => json.Replace("\"StrBackupFolder\": \"" + host.Name, "\"StrBackupFolder\": \"merge-" + host.Name).Replace("-restored", "-restored-merge");
            Assert.Contains("SetTaskResult task=714 result=0", host.Task(714, "backup", own));
            Assert.Contains("SetTaskResult task=715 result=0", host.Task(715, "backup", json => IncrementalBackup(own(json))));
            // The point's differencing disk is damaged: its header reads, its content does not, so Merge-VHD fails.
            HYExecHost.Run($@"Get-ChildItem -LiteralPath '{host.Backups}/merge-{host.Name}/2025-12-14 09-00-00 INCR/Virtual Hard Disks' | ForEach-Object {{ Write-StandInVhd $_.FullName (Read-StandInVhdHeader $_.FullName) ([byte[]](1, 2, 3)) }}");
            string output = host.Task(716, "restore", json => RestoreOfIncremental(own(json)));
            // The space after "result=1" makes the match stop at exactly 1, so a code such as 10
            // would not pass.
            Assert.Contains($"SetTaskItemResult task=716 item={host.VmId} result=1 ", output);
            Assert.DoesNotContain("SetTaskResult task=716 result=0", output);
        }

        [Fact]
        public void ARestoreOverTheVmFailsWhenAMergeThatAnEarlierPointListsCannotBeDone()
        {
            // A VM of its own, in its own folder, because this restore goes over the existing VM
            // (BIsNew false) and must not change the fixture's VM.
            string vm = host.Name + "-m", dir = host.Dir + "/m";
            string id = HYExecHost.Run($@"New-Item -ItemType Directory '{dir}' -Force | Out-Null; New-VHD -Path '{dir}/{vm}.vhdx' -SizeBytes 1GB | Out-Null
(New-VM -Name '{vm}' -Generation 2 -MemoryStartupBytes 1GB -VHDPath '{dir}/{vm}.vhdx' -Path '{dir}').VMId.ToString()").ToUpper();
            // Only JSON string values equal to the whole host name are renamed, by matching the
            // closing quote. The backup folder becomes vm, while names such as "<name>-restored"
            // stay unchanged.
            Func<string, string> own = json => json.Replace(host.VmId, id).Replace("\": \"" + host.Name + "\"", "\": \"" + vm + "\"");
            Assert.Contains("SetTaskResult task=718 result=0", host.Task(718, "backup", own));
            Assert.Contains("SetTaskResult task=719 result=0", host.Task(719, "backup", json => IncrementalBackup(own(json))));
            // The full point's merge.txt lists the incremental point's differencing disk into its base; that disk is damaged, so both merges fail.
            HYExecHost.Run($@"$p = '{host.Backups}/{vm}/2025-12-14 '
Get-ChildItem -LiteralPath ($p + '09-00-00 INCR/Virtual Hard Disks') | ForEach-Object {{ Write-StandInVhd $_.FullName (Read-StandInVhdHeader $_.FullName) ([byte[]](1, 2, 3)); $_.Name + ',{vm}.vhdx' | Set-Content -LiteralPath ($p + '08-00-00 FULL/merge.txt') }}");
            // Setting BIsNew to false makes the restore write over the VM "-m" instead of creating
            // a new one.
            string output = host.Task(720, "restore", json => RestoreOfIncremental(own(json)).Replace("\"BIsNew\": true", "\"BIsNew\": false"));
            Assert.Contains($"SetTaskItemResult task=720 item={id} result=1 ", output);
        }

        [Fact]
        public void ARestoreAsANewVmAttachesTheDisksOfTheVmWhenTheEarlierPointHoldsADiskTheVmNoLongerHas()
        {
            string vm = host.Name + "-d", dir = host.Dir + "/d";
            // The new VM boots from sys.vhdx. kept.vhdx and removed.vhdx are attached at SCSI
            // locations 1 and 2.
            string id = HYExecHost.Run($@"New-Item -ItemType Directory '{dir}' -Force | Out-Null; 'sys', 'kept', 'removed' | ForEach-Object {{ New-VHD -Path ""{dir}/$_.vhdx"" -SizeBytes 1GB | Out-Null }}
$v = New-VM -Name '{vm}' -Generation 2 -MemoryStartupBytes 1GB -VHDPath '{dir}/sys.vhdx' -Path '{dir}'
Add-VMHardDiskDrive -VMName '{vm}' -ControllerType SCSI -ControllerNumber 0 -ControllerLocation 1 -Path '{dir}/kept.vhdx'
Add-VMHardDiskDrive -VMName '{vm}' -ControllerType SCSI -ControllerNumber 0 -ControllerLocation 2 -Path '{dir}/removed.vhdx'
$v.VMId.ToString()").ToUpper();
            // Unlike the "-m" test, the pattern here has no closing quote, so names built on the
            // host name, such as "<name>-restored", also become "<vm>-restored".
            Func<string, string> own = json => json.Replace(host.VmId, id).Replace("\": \"" + host.Name, "\": \"" + vm);
            Assert.Contains("SetTaskResult task=721 result=0", host.Task(721, "backup", own));
            // The disk at location 2 is detached between the two backups. The full point then
            // holds three disks, while the VM and its incremental point hold two.
            HYExecHost.Run($"Get-VMHardDiskDrive -VMName '{vm}' -ControllerLocation 2 | Remove-VMHardDiskDrive");
            Assert.Contains("SetTaskResult task=722 result=0", host.Task(722, "backup", json => IncrementalBackup(own(json))));
            Assert.Contains("SetTaskResult task=723 result=0", host.Task(723, "restore", json => RestoreOfIncremental(own(json))));
            // The restored VM ends with the VM's current two disks, not the full point's three.
            Assert.Equal("2", HYExecHost.Run($"@(Get-VMHardDiskDrive -VMName '{vm}-restored').Count"));
        }

        // Runs a migrate with the transfer server (port 9086) up, and stops it after.
        static void WithTransferServer(Action run)
        {
            // Each migrate test creates its own server instance and passes null to Start.
            var server = new AM.TransferServer.AMTcpService();
            server.Start(null);
            try { run(); }
            finally
            {
                // OnStop is protected on ServiceBase, so it is reached through reflection.
                // Invoking the base MethodInfo on the instance dispatches to the service's
                // override. The finally block stops the server even when run throws, so the next
                // migrate test can start one again.
                typeof(System.ServiceProcess.ServiceBase).GetMethod("OnStop", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(server, null);
            }
        }

        [Fact]
        public void MigrateMovesTheVmToTheTransferServer()
        {
            WithTransferServer(() =>
            {
                string stamp = Guid.NewGuid().ToString();
                // The stamp is written into the source VM's disk before the migrate, so the check
                // below can only pass if the data reached the copied chain.
                HYExecHost.Run($@"$p = (Get-VM -Name '{host.Name}' | Get-VMHardDiskDrive).Path
Write-StandInVhd $p (Read-StandInVhdHeader $p) (ConvertTo-StandInZip @{{ 'p1/data.txt' = [Text.Encoding]::UTF8.GetBytes('{stamp}') }})");
                Assert.Contains("SetTaskResult task=709 result=0", host.Task(709, "migrate"));
                // A remote target keeps the copied chain (set parent only) and registers its top disk (RegSnapshotDisk).
                string disk = HYExecHost.Run($"(Get-VM -Name '{host.Name}-migrated' | Get-VMHardDiskDrive).Path");
                // The migrated VM's top disk is under the "migrated" target folder, and its file
                // name starts with the source VM's name.
                Assert.StartsWith($"{host.Dir}/migrated/{host.Name}-migrated/Virtual Hard Disks/{host.Name}", disk);
                Assert.Equal(stamp, HYExecHost.Run($"[Text.Encoding]::UTF8.GetString((Read-StandInVhdContent '{disk}')['p1/data.txt'])"));
            });
        }

        [Fact]
        public void AMigrateThatNamesNoCpuOrMemoryGivesTheNewVmTheSourceVmsOwn()
        {
            WithTransferServer(() =>
            {
                // Only the "-migrated" value followed by a comma is renamed. CPUs, cores and
                // memory are set to 0 so the task names none of them.
                Assert.Contains("SetTaskResult task=713 result=0", host.Task(713, "migrate", json => json.Replace("-migrated\",", "-migrated-own\",")
                    .Replace("\"ITargetCpus\": 1, \"ITargetCpuCores\": 2, \"ITargetMemorySize\": 2147483648", "\"ITargetCpus\": 0, \"ITargetCpuCores\": 0, \"ITargetMemorySize\": 0")));
                string cpuAndMemory = "(Get-VM -Name '{0}' | ForEach-Object {{ \"$($_.ProcessorCount) $($_.MemoryStartup)\" }})";
                // Compares "ProcessorCount MemoryStartup" of the source and the migrated VM. The
                // doubled braces in the format string stay single braces in the script.
                Assert.Equal(HYExecHost.Run(string.Format(cpuAndMemory, host.Name)), HYExecHost.Run(string.Format(cpuAndMemory, host.Name + "-migrated-own")));
            });
        }

        [Fact]
        public void AMigrateOfSeveralVmsGoesOnAfterOneOfThemFails()
        {
            WithTransferServer(() =>
            {
                string output = host.Task(717, "migrate", json =>
                {
                    json = json.Replace("-migrated\",", "-migrated-next\",");
                    // a is just after the first '[' and b is at the last ']', so item is
                    // everything inside the task file's VM list. It is copied twice: first with
                    // the VM id replaced by the empty GUID, then unchanged.
                    int a = json.IndexOf('[') + 1, b = json.LastIndexOf(']');
                    string item = json.Substring(a, b - a);
                    return json.Substring(0, a) + item.Replace(host.VmId, Guid.Empty.ToString()) + "," + item + json.Substring(b); // a VM that does not exist first
                });
                Assert.Contains($"SetTaskItemResult task=717 item={Guid.Empty} result=1 ", output);
                Assert.Contains($"SetTaskItemResult task=717 item={host.VmId} result=0 ", output);
                // The real VM, listed second, is still migrated after the first item fails.
                Assert.Equal("Off", HYExecHost.Run($"(Get-VM -Name '{host.Name}-migrated-next').State"));
            });
        }

        [Fact]
        public void ACancelDuringABackupEndsItAsCancelled()
        {
            string output = host.Task(703, "backup", null, id =>
            {
                // Polls for "/dev/shm/HYExec_<task id>" up to 100 times at 100 ms, about 10 s. It
                // moves on even if the file never appears, then waits 3 s more before the cancel.
                for (int i = 0; i < 100 && !File.Exists("/dev/shm/HYExec_" + id); i++) Thread.Sleep(100);
                Thread.Sleep(3000);
                // Calls the agent's own Main in this process with "cancel" and the task id, and
                // expects it to return 0.
                Assert.Equal(0, Agent.Program.Main(new[] { "cancel", id.ToString() }));
            });
            Assert.Contains("SetTaskResult task=703 result=" + (int)RPC.CMN.emTaskResult.emTaskResultCancelled, output);
            // A task cancelled this way must report a cancelled task result and no result for any
            // item.
            Assert.DoesNotContain("SetTaskItemResult task=703", output);
        }

        [Fact]
        public void ABackupOfAVmThatDoesNotExistEndsItsItemWithAnError()
        {
            // For a VM id that matches no VM, the item ends with result 1 and the error printed by
            // its enum name.
            Assert.Contains($"SetTaskItemResult task=701 item={Guid.Empty} result=1 error={RPC.CMN.emErrorCode.VmMachineNotExist} ",
                host.Task(701, "backup", json => json.Replace(host.VmId, Guid.Empty.ToString())));
        }
    }
}
