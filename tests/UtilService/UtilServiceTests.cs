using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Thrift.Server;
using Vim25Api;
using Xunit;

namespace Tests.UtilService
{
    /// <summary>
    /// UtilService started by mono-service on its port (App.config, 9088), called as the agent calls it, with
    /// the agent's task callbacks on 127.0.0.1:9078 and the vSphere stand-in: one paid ESXi with the VM web01 of two
    /// disks (UtilService/examples/host.py).
    /// </summary>
    public class UtilServiceTests : IDisposable
    {
        /// <summary>
        /// GetVMDetail with this id answers with web01, and every backup and restore helper sends
        /// it as the real uuid; tests that need an unknown VM pass a different string.
        /// </summary>
        const string Uuid = "564d0d6b-1a47-2c5b-a821-2b4b2e371e01_1";
        /// <summary>
        /// A fresh folder for each test instance under the system temp path; it holds the model,
        /// the backup storage bk and the service's lock file, and Dispose deletes it whole.
        /// </summary>
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "utilservice-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Lines the callback server receives, in arrival order; the server's thread enqueues while
        /// test code reads, and enumerating a ConcurrentQueue takes a snapshot, so Callbacks can
        /// run while callbacks are still arriving.
        /// </summary>
        readonly ConcurrentQueue<string> m_callbacks = new ConcurrentQueue<string>();
        /// <summary>
        /// Evaluated once per instance, before the constructor body runs; FreePort only holds the
        /// port briefly and nothing in this class listens on it afterwards, it is simply sent as
        /// the vCenter port in every request.
        /// </summary>
        readonly int m_vcPort = FreePort();
        readonly Process m_service;
        /// <summary>
        /// Stays null until StartCallbackServer succeeds, and that is what ends the retry loop in
        /// the constructor.
        /// </summary>
        readonly TServer m_agent;
        /// <summary>
        /// Root of the repository (the folder holding VMBackup.sln), used to find host.py, the ESXi
        /// shell script, the service binaries and the service's run logs.
        /// </summary>
        readonly string m_repo;

        /// <summary>
        /// xUnit builds a new instance for each test, so this setup and Dispose run around every
        /// test; a failure here fails the test before its body runs.
        /// </summary>
        public UtilServiceTests()
        {
            // UtilService reports to the agent on 9078; another agent on this machine may hold it for a while
            for (var until = DateTime.Now.AddSeconds(60); m_agent == null; Thread.Sleep(500))
                try { m_agent = Agent.Program.StartCallbackServer(9078, m_callbacks.Enqueue); }
                catch (Thrift.Transport.TTransportException) { if (DateTime.Now > until) throw; }
            // Walks up from the test binaries' folder one parent at a time until a folder contains
            // VMBackup.sln; TrimEnd('/') is needed because GetDirectoryName of a path ending in a
            // slash only strips the slash and does not move up a level.
            string repo = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "VMBackup.sln"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            m_repo = repo;
            // Created up front because every Backup request names m_dir/bk as its storage path.
            Directory.CreateDirectory(Path.Combine(m_dir, "bk"));
            // Writes the host model into m_dir/model in its paid form and waits for the script to
            // exit, so the model exists before the service starts; some tests run the script again
            // with vcenter or free to change the host form.
            Process.Start("/usr/bin/python3", "\"" + Path.Combine(repo, "UtilService/examples/host.py") + "\" \"" + m_dir + "/model\" paid").WaitForExit();
            string bin = Path.Combine(repo, "UtilService/bin/Release");
            // With --no-daemon the Process object is the service itself, so Kill in Dispose stops
            // it; the lock file goes into m_dir, and -d sets the Release folder, where RunLog
            // expects the service's log/VMM folder.
            var start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + m_dir + "/lock -d:" + bin + " " + bin + "/UtilService.exe") { UseShellExecute = false };
            // UseShellExecute is false so this variable can be set for the child process; it
            // points the service at the model folder.
            start.EnvironmentVariables["VSPHERE_STANDIN_ROOT"] = m_dir + "/model";
            m_service = Process.Start(start);
            // Polls every 200 ms for up to 30 seconds; once the deadline passes the Assert throws
            // out of the constructor, so a service that never opens 9088 fails the test instead of
            // hanging it.
            for (var until = DateTime.Now.AddSeconds(30); !Listening(9088); Thread.Sleep(200))
                Assert.True(DateTime.Now < until, "UtilService does not listen on 127.0.0.1:9088");
        }

        /// <summary>
        /// Kill comes first and waits up to 10 seconds, because the service was given the lock file
        /// and model folder inside m_dir; the callback server stops next and the temp folder goes
        /// last. Folders under the NFS mount root and the run logs are not removed here; the tests
        /// that create them clean up for themselves.
        /// </summary>
        public void Dispose()
        {
            m_service.Kill();
            m_service.WaitForExit(10000);
            m_agent.Stop();
            Directory.Delete(m_dir, true);
        }

        /// <summary>
        /// Asks the OS for a free loopback port by binding port 0, reads the number it chose and
        /// releases it at once; if the listener gets, for example, 41237, that number becomes
        /// m_vcPort.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static bool Listening(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; }
        }

        string Call(string operation, string json)
        {
            return Agent.Program.Call("RpcVMWareOperator", "127.0.0.1", 9088, operation, json);
        }

        /// <summary>
        /// A JSON fragment without braces: callers wrap it in {"addMsg": {...}} or {"theVM": {...}}
        /// and may append more members after it.
        /// </summary>
        string Host()
        {
            return "\"StrIP\": \"127.0.0.1\", \"IPort\": " + m_vcPort + ", \"StrUserName\": \"root\", \"StrPassword\": \"vmware\"";
        }

        /// <summary>
        /// Builds a request for the task with one BackupVMs entry per folder, each naming web01
        /// with the given real uuid, backup mode 1, time T1 and storage m_dir/bk; Backup(13, Uuid,
        /// "a", "b") yields two entries with StrBackupFolder a and b. Other tests Replace the exact
        /// substrings "\"DependePoint\": {}", "\"StrBackuptime\": \"T1\"", "\"BackupMode\": 1" and
        /// m_dir + "/bk", and Replace changes nothing when a substring is absent, so editing this
        /// text silently changes those requests.
        /// </summary>
        string Backup(int task, string realUuid, params string[] folders)
        {
            return "{\"iTaskID\": " + task + ", \"execParam\": {\"IStartTime\": 0, \"StrBackuptime\": \"T1\", \"BackupStorage\": {\"StrUriPath\": \"" + m_dir + "/bk\"}, \"BackupVMs\": ["
                + string.Join(",", folders.Select(f => "{\"StrUuid\": \"web01\", \"StrRealUuid\": \"" + realUuid + "\", \"StrVmName\": \"web01\", \"StrVCenterIP\": \"127.0.0.1\", \"IVCenterPort\": " + m_vcPort
                    + ", \"StrVCenterUserName\": \"root\", \"StrVCenterPassword\": \"vmware\", \"StrVHostIP\": \"127.0.0.1\", \"BackupMode\": 1, \"StrBackupFolder\": \"" + f + "\", \"DependePoint\": {}}"))
                + "]}}";
        }

        Process StartSsh()
        {
            Process ssh = null;
            for (var until = DateTime.Now.AddSeconds(60); ssh == null; Thread.Sleep(500))
            {
                // the ESXi shell stand-in on port 22, where VMM65 connects; another test may hold it for a while
                ssh = Process.Start(new ProcessStartInfo("/usr/bin/python3", "\"" + Path.Combine(m_repo, "stubs/EsxiSsh/esxi_ssh.py") + "\" --port 22 --model \"" + m_dir + "/model\"")
                    { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
                if (ssh.StandardOutput.ReadLine() != "listening 127.0.0.1:22") { ssh.WaitForExit(); ssh = null; Assert.True(DateTime.Now < until, "port 22 is held"); }
            }
            return ssh;
        }

        /// <summary>
        /// Sends a one-item restore under the given operation name (RestoreExec, RestoreExecV2 or
        /// RestoreExecV3 in these tests) and returns the reply; point defaults to the T1 full point
        /// that Backup writes.
        /// </summary>
        string Restore(string operation, int task, bool isNew, string name, string uri, string folder, string point = "\"StrBackuptime\": \"T1\", \"IBackupMode\": 1")
        {
            return Call(operation, "{\"iTaskID\": " + task + ", \"execParam\": {\"IStartTime\": 0, \"ListVMs\": [" + RestoreItem(isNew, name, uri, folder, point) + "]}}");
        }

        string RestoreItem(bool isNew, string name, string uri, string folder, string point = "\"StrBackuptime\": \"T1\", \"IBackupMode\": 1")
        {
            return "{\"BIsNew\": " + (isNew ? "true" : "false") + ", \"StrSrcUuid\": \"web01\", \"StrSrcRealUuid\": \"" + Uuid
                + "\", \"StrSrcName\": \"web01\", \"StrTargetVCenterIP\": \"127.0.0.1\", \"ITargetVCenterPort\": " + m_vcPort + ", \"StrTargetVCenterUserName\": \"root\", \"StrTargetVCenterPassword\": \"vmware\", "
                + "\"StrTargetVHostIP\": \"127.0.0.1\", \"StrTargetName\": \"" + name + "\", \"StrTargetStorage\": \"/vmfs/volumes/datastore1\", \"BackupStorage\": {\"StrUriPath\": \"" + uri + "\"}, "
                + "\"StrBackupFolder\": \"" + folder + "\", " + point + ", \"VecTargetDisks\": []}";
        }

        /// <summary>
        /// Callback lines of one task. The space after the id keeps tasks apart: for task 1 the
        /// filter is "task=1 ", which does not match "task=11 result=0".
        /// </summary>
        string[] Callbacks(int task)
        {
            return m_callbacks.Where(l => l.Contains("task=" + task + " ")).ToArray();
        }

        /// <summary>
        /// GetVCenter lists VMs with their disk paths and datastores; GetVMDetail answers IError 0
        /// for the model's VM and 4005 for an id the model does not have.
        /// </summary>
        [Fact]
        public void InventoryAndDetailOfTheHost()
        {
            string inventory = Call("GetVCenter", "{\"addMsg\": {" + Host() + "}}");
            Assert.Contains("\"StrName\": \"web01\"", inventory);
            Assert.Contains("\"StrStoragePath\": \"[datastore1] web01/web01_1.vmdk\"", inventory);
            Assert.Contains("\"StrName\": \"datastore1\"", inventory);
            string detail = Call("GetVMDetail", "{\"theVM\": {" + Host() + ", \"StrUuidVM\": \"" + Uuid + "\"}}");
            Assert.Contains("\"IError\": 0", detail);
            Assert.Contains("\"StrName\": \"web01\"", detail);
            Assert.Contains("\"IError\": 4005", Call("GetVMDetail", "{\"theVM\": {" + Host() + ", \"StrUuidVM\": \"564d0d6b-0000_9\"}}"));
        }

        /// <summary>
        /// A full V1 backup lands under bk/&lt;StrBackupFolder&gt;/"&lt;backup time&gt; FULL", and
        /// each flat disk file there must equal the model's disk byte for byte.
        /// </summary>
        [Fact]
        public void FullBackupCopiesBothDisks()
        {
            Assert.Equal("0", Call("BackupExec", Backup(11, Uuid, "web01")));
            // Checked right after Call returns, with no wait, so the test relies on the task's
            // final callback having arrived by the time BackupExec replies.
            Assert.Contains("SetTaskResult task=11 result=0 error=0 msg=", Callbacks(11));
            string disks = m_dir + "/model/vmfs/volumes/datastore1/web01/";
            Assert.Equal(File.ReadAllBytes(disks + "web01-flat.vmdk"), File.ReadAllBytes(m_dir + "/bk/web01/T1 FULL/web01-flat.vmdk"));
            Assert.Equal(File.ReadAllBytes(disks + "web01_1-flat.vmdk"), File.ReadAllBytes(m_dir + "/bk/web01/T1 FULL/web01_1-flat.vmdk"));
        }

        /// <summary>
        /// Backs up, zeroes web01's first disk, restores the point into web01 and then into a new
        /// VM web02 under the same task id, and finally removes web02 with FastRestoreDelete.
        /// </summary>
        [Fact]
        public void RestoreBringsTheDisksBackAndMakesANewVm()
        {
            Call("BackupExec", Backup(14, Uuid, "web01"));
            string disks = m_dir + "/model/vmfs/volumes/datastore1/";
            byte[] first = File.ReadAllBytes(disks + "web01/web01-flat.vmdk"), second = File.ReadAllBytes(disks + "web01/web01_1-flat.vmdk");
            // A zero-filled array of the same length, so only the content differs and the restore
            // has to rewrite it; the second disk is left as it is.
            File.WriteAllBytes(disks + "web01/web01-flat.vmdk", new byte[first.Length]);
            Restore("RestoreExec", 15, false, "web01", m_dir + "/bk", "web01");
            // Both restores reuse task 15, so the next assertion counts exactly two success lines
            // for it instead of looking for one.
            Restore("RestoreExec", 15, true, "web02", m_dir + "/bk", "web01");
            Assert.Equal(2, Callbacks(15).Count(l => l == "SetTaskResult task=15 result=0 error=0 msg="));
            Assert.Equal(first, File.ReadAllBytes(disks + "web01/web01-flat.vmdk"));
            // A new VM made from a V1 point gets disk files named after the target:
            // web02-flat.vmdk and web02_1-flat.vmdk.
            Assert.Equal(first, File.ReadAllBytes(disks + "web02/web02-flat.vmdk"));
            Assert.Equal(second, File.ReadAllBytes(disks + "web02/web02_1-flat.vmdk"));
            // FastRestoreDelete takes a VM by its inventory id: unregistered, its folder deleted
            string inventory = Call("GetVCenter", "{\"addMsg\": {" + Host() + "}}");
            // The JSONPath filter takes the StrUuid of the machine named web02 wherever
            // VecMachines occurs; SelectToken throws if more than one matches, and ToString on the
            // null it returns for no match fails the test.
            string id = Newtonsoft.Json.Linq.JObject.Parse(inventory).SelectToken("$..VecMachines[?(@.StrName == 'web02')].StrUuid").ToString();
            Assert.Equal("0", Call("FastRestoreDelete", "{\"iTaskID\": 18, \"execParam\": {\"IStartTime\": 0, \"StrName\": \"web02\", \"StrUuid\": \"" + id + "\", \"StrVCenterIP\": \"127.0.0.1\", \"IVCenterPort\": "
                + m_vcPort + ", \"StrVCenterUserName\": \"root\", \"StrVCenterPassword\": \"vmware\", \"StrVHostIP\": \"127.0.0.1\", \"BackupStorage\": {\"StrUriPath\": \"" + m_dir + "/bk\"}}}"));
            // The web02 folder in datastore1 must be gone once the delete has returned "0".
            Assert.False(Directory.Exists(disks + "web02"));
        }

        /// <summary>
        /// One task with two items: restoring into the existing web01 must not end the task, so
        /// web02 is still created and the task reports success.
        /// </summary>
        [Fact]
        public void RestoreIntoTheExistingVmGoesOnToTheNextMachine()
        {
            Call("BackupExec", Backup(40, Uuid, "web01"));
            Call("RestoreExec", "{\"iTaskID\": 41, \"execParam\": {\"IStartTime\": 0, \"ListVMs\": ["
                + RestoreItem(false, "web01", m_dir + "/bk", "web01") + ", " + RestoreItem(true, "web02", m_dir + "/bk", "web01") + "]}}");
            Assert.Contains("SetTaskResult task=41 result=0 error=0 msg=", Callbacks(41));
            Assert.True(File.Exists(m_dir + "/model/vmfs/volumes/datastore1/web02/web02-flat.vmdk"));
        }

        /// <summary>
        /// V3 backup and restore of web01 through BackupExecV3 and RestoreExecV3, then a check of
        /// the run logs the service writes for tasks 16 and 17.
        /// </summary>
        [Fact]
        public void V3BackupAndRestoreOfTheVm()
        {
            // RunLog points into the repository's Release folder, outside m_dir, so logs from
            // earlier runs with the same task ids are still there; File.Delete does not throw when
            // the file is missing.
            File.Delete(RunLog("Backup_16_0"));
            File.Delete(RunLog("Restore_17_0"));
            // The inventory call comes before the V3 backup, as in FastRestoreV3AndDelete; its
            // reply is not checked.
            Call("GetVCenter", "{\"addMsg\": {" + Host() + "}}");
            Assert.Equal("0", Call("BackupExecV3", Backup(16, Uuid, "web01")));
            string flat = m_dir + "/model/vmfs/volumes/datastore1/web01/web01_1-flat.vmdk";
            byte[] second = File.ReadAllBytes(flat);
            // Only the second disk is zeroed here, so the restore must bring back
            // web01_1-flat.vmdk.
            File.WriteAllBytes(flat, new byte[second.Length]);
            Assert.Equal("0", Restore("RestoreExecV3", 17, false, "web01", m_dir + "/bk", "web01"));
            Assert.Equal(second, File.ReadAllBytes(flat));
            // each run's log, as UtilService wrote it, reads back through VMHelper's log review calls as one task
            var backup = Assert.Single(global::VMHelper.Logging.BackupRunReader.Read(File.ReadAllLines(RunLog("Backup_16_0"))
                .Select((l, i) => global::VMHelper.Logging.BackupLogParser.Parse(l, "backup", i + 1))).Tasks);
            // Each log line went through the parser with its 1-based line number (i + 1), and
            // Assert.Single required exactly one task in the backup log; that task must report
            // success with web01 passed.
            Assert.Equal("success", backup.Result);
            Assert.Equal("web01 Passed", string.Join(",", backup.Vms.Select(vm => vm.VmUuid + " " + vm.Status)));
            var restore = Assert.Single(global::VMHelper.Logging.RestoreRunReader.Read(File.ReadAllLines(RunLog("Restore_17_0"))
                .Select((l, i) => global::VMHelper.Logging.RestoreLogParser.Parse(l, "restore", i + 1))).Runs);
            // The restore log must likewise give exactly one run, passed, with a non-empty case
            // id.
            Assert.Equal(global::VMHelper.Logging.RestoreRunStatus.Passed, restore.Status);
            Assert.NotEmpty(restore.CaseId);
        }

        /// <summary>A task's log that UtilService writes in its folder's log/VMM.</summary>
        string RunLog(string name)
        {
            // The log name is the task kind, the task id and a 0, as in Backup_16_0; the folder is
            // tied to the Release build.
            return Path.Combine(m_repo, "UtilService/bin/Release/log/VMM", name + ".log");
        }

        /// <summary>
        /// V2 backups write under a fixed mount root at the top of the file system, outside m_dir;
        /// the test process must be able to create it, and the finally block removes this
        /// instance's subfolder.
        /// </summary>
        [Fact]
        public void V2BackupWritesThePointUnderTheNfsMountFolder()
        {
            // a full V2 backup goes to "<root of the storage>AOMEI NFS Mount/<mount path>/<time> FULL"
            string mount = Path.GetFileName(m_dir), point = "/AOMEI NFS Mount/" + mount + "/T1 FULL/";
            try
            {
                // StrMountPath is the temp folder's name, "utilservice-test-" plus 32 hex digits,
                // inserted after DependePoint by a Replace on the exact text Backup writes.
                Assert.Equal("0", Call("BackupExecV2", Backup(19, Uuid, "web01").Replace("\"DependePoint\": {}", "\"DependePoint\": {}, \"StrMountPath\": \"" + mount + "\"")));
                Assert.Contains("SetTaskResult task=19 result=0 error=0 msg=", Callbacks(19));
                // The point holds config.aci next to the disk files; only the second disk's bytes
                // are compared.
                Assert.True(File.Exists(point + "config.aci"));
                Assert.Equal(File.ReadAllBytes(m_dir + "/model/vmfs/volumes/datastore1/web01/web01_1-flat.vmdk"), File.ReadAllBytes(point + "web01_1-flat.vmdk"));
            }
            finally { Directory.Delete("/AOMEI NFS Mount/" + mount, true); }
        }

        [Fact]
        public void V2BackupWhoseConfigCannotBeWrittenFails()
        {
            // a folder holds the point's config.aci: the task ends with the save's error, not as a point without its configuration
            string mount = Path.GetFileName(m_dir);
            try
            {
                // A directory created at the file's path makes writing config.aci fail; the reply
                // is ignored and the task-level callback must carry result 1 and error 4242.
                Directory.CreateDirectory("/AOMEI NFS Mount/" + mount + "/T1 FULL/config.aci");
                Call("BackupExecV2", Backup(45, Uuid, "web01").Replace("\"DependePoint\": {}", "\"DependePoint\": {}, \"StrMountPath\": \"" + mount + "\""));
                Assert.Contains(Callbacks(45), l => l.StartsWith("SetTaskResult task=45 result=1 error=4242 "));
            }
            finally { Directory.Delete("/AOMEI NFS Mount/" + mount, true); }
        }

        [Fact]
        public void V2PointRestoresIntoTheExistingVmAndToANewOne()
        {
            string mount = Path.GetFileName(m_dir), disks = m_dir + "/model/vmfs/volumes/datastore1/";
            try
            {
                Call("BackupExecV2", Backup(28, Uuid, "web01").Replace("\"DependePoint\": {}", "\"DependePoint\": {}, \"StrMountPath\": \"" + mount + "\""));
                byte[] first = File.ReadAllBytes(disks + "web01/web01-flat.vmdk");
                File.WriteAllBytes(disks + "web01/web01-flat.vmdk", new byte[first.Length]);
                // Unlike V1, the storage is the mount root and the backup folder is this
                // instance's mount name, the two parts of the path the backup used.
                Assert.Equal("0", Restore("RestoreExecV2", 29, false, "web01", "/AOMEI NFS Mount", mount));
                Assert.Equal(first, File.ReadAllBytes(disks + "web01/web01-flat.vmdk"));
                Assert.Equal("0", Restore("RestoreExecV2", 30, true, "web02", "/AOMEI NFS Mount", mount));
                // Unlike the V1 restore, the new VM web02 keeps the source disk names, so its
                // first disk is web02/web01-flat.vmdk.
                Assert.Equal(first, File.ReadAllBytes(disks + "web02/web01-flat.vmdk"));
            }
            finally { Directory.Delete("/AOMEI NFS Mount/" + mount, true); }
        }

        [Fact]
        public void V2IncrementalPointBringsTheChangedBlocksBack()
        {
            // the increment (IBackupMode 3) holds the blocks that change tracking reports since the full point
            string mount = Path.GetFileName(m_dir), disk = m_dir + "/model/vmfs/volumes/datastore1/web01/";
            try
            {
                Call("BackupExecV2", Backup(33, Uuid, "web01").Replace("\"DependePoint\": {}", "\"DependePoint\": {}, \"StrMountPath\": \"" + mount + "\""));
                // Overwrites the first 1 MiB (1 << 20 = 1048576 bytes) of the first disk with the
                // byte 7; FileMode.Open writes from offset 0 without changing the file's length.
                using (var f = new FileStream(disk + "web01-flat.vmdk", FileMode.Open)) f.Write(Enumerable.Repeat((byte)7, 1 << 20).ToArray(), 0, 1 << 20);
                // The current epoch is the text after "epoch=", which is 6 characters long.
                string epoch = File.ReadAllLines(disk + "web01-ctk.vmdk").First(l => l.StartsWith("epoch=")).Substring(6);
                // Appends a record with that epoch, 0 and 1048576, covering the 1 MiB just written
                // from offset 0, so change tracking reports those bytes as changed since the full
                // point.
                File.AppendAllText(disk + "web01-ctk.vmdk", epoch + " 0 1048576\n");
                byte[] changed = File.ReadAllBytes(disk + "web01-flat.vmdk");
                // Increment T2 in backup mode 3, depending on the T1 full point; here StrMountPath
                // is the absolute mount folder, while the full backup got the bare mount name.
                Assert.Equal("0", Call("BackupExecV2", Backup(34, Uuid, "web01").Replace("\"StrBackuptime\": \"T1\"", "\"StrBackuptime\": \"T2\"").Replace("\"BackupMode\": 1", "\"BackupMode\": 3")
                    .Replace("\"DependePoint\": {}", "\"DependePoint\": {\"IBackupTime\": 1, \"StrBackupTime\": \"T1\", \"IBackupMode\": 1}, \"StrMountPath\": \"/AOMEI NFS Mount/" + mount + "\"")));
                File.WriteAllBytes(disk + "web01-flat.vmdk", new byte[changed.Length]);
                // Restoring T2 lists T1 full in PointList; the zeroed disk must come back as the
                // changed bytes, which are the full point's bytes with the 1 MiB of 7s from the
                // increment.
                Assert.Equal("0", Restore("RestoreExecV2", 35, false, "web01", "/AOMEI NFS Mount", mount, "\"StrBackuptime\": \"T2\", \"IBackupMode\": 3, \"PointList\": [{\"StrBackupTime\": \"T1\", \"IBackupMode\": 1}]"));
                Assert.Equal(changed, File.ReadAllBytes(disk + "web01-flat.vmdk"));
            }
            finally { Directory.Delete("/AOMEI NFS Mount/" + mount, true); }
        }

        [Fact]
        public void V2IncrementalFailsWhenADiskOfThePointBeforeCannotBeCopied()
        {
            // the full point has lost the descriptor of web01's second disk: the increment cannot take it over, so it fails
            string mount = Path.GetFileName(m_dir);
            try
            {
                Call("BackupExecV2", Backup(46, Uuid, "web01").Replace("\"DependePoint\": {}", "\"DependePoint\": {}, \"StrMountPath\": \"" + mount + "\""));
                // Removes only the descriptor web01_1.vmdk from the full point, leaving its flat
                // file; the increment must then fail its web01 item with error 4242.
                File.Delete("/AOMEI NFS Mount/" + mount + "/T1 FULL/web01_1.vmdk");
                Call("BackupExecV2", Backup(47, Uuid, "web01").Replace("\"StrBackuptime\": \"T1\"", "\"StrBackuptime\": \"T2\"").Replace("\"BackupMode\": 1", "\"BackupMode\": 3")
                    .Replace("\"DependePoint\": {}", "\"DependePoint\": {\"IBackupTime\": 1, \"StrBackupTime\": \"T1\", \"IBackupMode\": 1}, \"StrMountPath\": \"/AOMEI NFS Mount/" + mount + "\""));
                Assert.Contains(Callbacks(47), l => l.StartsWith("SetTaskItemResult task=47 item=web01 result=1 error=4242 "));
            }
            finally { Directory.Delete("/AOMEI NFS Mount/" + mount, true); }
        }

        // a V2 point of web01 in the NFS mount folder (task), and the instant VM web01-instant run from it on 127.0.0.1 (task + 1)
        void InstantVmFromV2Point(int task, string mount, string nfs)
        {
            Call("BackupExecV2", Backup(task, Uuid, "web01").Replace("\"DependePoint\": {}", "\"DependePoint\": {}, \"StrMountPath\": \"" + mount + "/web01\""));
            Call("FastRestoreExec", "{\"iTaskID\": " + (task + 1) + ", \"execParam\": {\"IStartTime\": 0, \"Header\": {}, \"ListVMs\": [{\"StrTargetVCenterIP\": \"127.0.0.1\", \"ITargetVCenterPort\": " + m_vcPort
                + ", \"StrTargetVCenterUserName\": \"root\", \"StrTargetVCenterPassword\": \"vmware\", \"StrTargetVHostIP\": \"127.0.0.1\", \"StrTargetName\": \"web01-instant\", \"ITargetCpus\": 1, \"ITargetCpuCores\": 1, "
                + "\"ITargetMemorySize\": 1024, \"BIsPowerOn\": true, \"StrTargetVMUuid\": \"\", \"StrTargetStorage\": \"ds:///vmfs/volumes/datastore1/\", \"VecTargetDisks\": [], \"PointList\": [], "
                + "\"BackupStorage\": {\"StrUriPath\": \"/AOMEI NFS Mount\"}, \"BackupOptions\": {}, \"StrBackupFolder\": \"web01\", \"StrMountPath\": \"" + nfs + "/web01\", \"StrBackuptime\": \"T1\", \"IBackupMode\": 1}]}}");
        }

        [Fact]
        public void RelocateMovesTheInstantVmToTheOtherHostOfTheVCenter()
        {
            // MigrateMode 2: the VM is built on 127.0.0.2 from the V2 point, then synced from the instant VM that runs
            // from that point on 127.0.0.1
            Process.Start("/usr/bin/python3", "\"" + Path.Combine(m_repo, "UtilService/examples/host.py") + "\" \"" + m_dir + "/model\" vcenter").WaitForExit();
            string mount = Path.GetFileName(m_dir), nfs = "/AOMEI NFS Mount/" + mount, volumes = m_dir + "/model/vmfs/volumes/";
            try
            {
                InstantVmFromV2Point(22, mount, nfs);
                // a guest write (HostModel.md) into the instant VM's first disk, which the relocate must carry over
                var top = DiskDescriptor.Read(m_dir + "/model" + Vmx.Read(volumes + "datastore1/web01-instant/web01-instant.vmx")["scsi0:0.fileName"]);
                byte[] written = Enumerable.Repeat((byte)0x5a, 65536).ToArray(), disk0 = File.ReadAllBytes(volumes + "datastore1/web01/web01-flat.vmdk");
                // 64 KiB (65536 bytes) of 0x5a go into the extent at offset 1 MiB, are recorded as
                // a change with the same offset and length, and are copied into disk0 at the same
                // place, so disk0 holds what the moved first disk must contain.
                using (var f = new FileStream(top.ExtentLocal, FileMode.Open)) { f.Position = 1 << 20; f.Write(written, 0, written.Length); }
                ChangeTracking.RecordWrite(top, 1 << 20, written.Length);
                Buffer.BlockCopy(written, 0, disk0, 1 << 20, written.Length);
                string id = Newtonsoft.Json.Linq.JObject.Parse(Call("GetVCenter", "{\"addMsg\": {" + Host() + "}}")).SelectToken("$..VecMachines[?(@.StrName == 'web01-instant')].StrUuid").ToString();
                string reply = Call("RelocateVMachine", "{\"iTaskID\": 27, \"execParam\": {\"IStartTime\": 0, \"ListVMs\": [{\"BIsSrcVHost\": 1, \"StrSrcVCenterIP\": \"127.0.0.1\", \"ISrcVCenterPort\": " + m_vcPort
                    + ", \"StrSrcVCenterUserName\": \"root\", \"StrSrcVCenterPassword\": \"vmware\", \"StrSrcVHostIP\": \"127.0.0.1\", \"StrSrcRealUuid\": \"" + id + "\", \"StrSrcUuid\": \"web01\", \"StrSrcName\": \"web01-instant\", "
                    + "\"BIsTargetVHost\": true, \"StrTargetVCenterIP\": \"127.0.0.1\", \"ITargetVCenterPort\": " + m_vcPort + ", \"StrTargetVCenterUserName\": \"root\", \"StrTargetVCenterPassword\": \"vmware\", "
                    + "\"StrTargetVHostIP\": \"127.0.0.2\", \"StrTargetName\": \"web01-moved\", \"ITargetMemorySize\": 1024, \"ITargetCpus\": 1, \"ITargetCpuCores\": 1, \"StrTargetStorage\": \"ds:///vmfs/volumes/datastore2/\", \"BackupPoint\": {\"StrBackuptime\": \"T1\", \"IBackupMode\": 1, "
                    + "\"StrBackupFolder\": \"" + mount + "/web01\", \"BackupStorage\": {\"StrUriPath\": \"/AOMEI NFS Mount\"}}}]}}");
                Assert.Contains("\"IError\": 0", reply);
                // The moved first disk must hold the point's bytes plus the guest write, and the
                // second disk the point's bytes unchanged.
                Assert.Equal(disk0, File.ReadAllBytes(volumes + "datastore2/web01-moved/web01-flat.vmdk"));
                Assert.Equal(File.ReadAllBytes(volumes + "datastore1/web01/web01_1-flat.vmdk"), File.ReadAllBytes(volumes + "datastore2/web01-moved/web01_1-flat.vmdk"));
                // $.VecHosts is searched at the top level only, filtered by StrIP; the moved VM
                // must be listed under the second host.
                var host2 = Newtonsoft.Json.Linq.JObject.Parse(Call("GetVCenter", "{\"addMsg\": {" + Host() + "}}")).SelectToken("$.VecHosts[?(@.StrIP == '127.0.0.2')]");
                Assert.Contains("\"web01-moved\"", host2.ToString());
            }
            finally { Directory.Delete(nfs, true); }
        }

        [Fact]
        public void RelocateWithNoGuestWritesLeavesNoMigrationSnapshotOnTheInstantVm()
        {
            // the first pass finds nothing changed since the point: its snapshot goes before the final pass takes another,
            // and the instant VM keeps only the snapshots it had
            Process.Start("/usr/bin/python3", "\"" + Path.Combine(m_repo, "UtilService/examples/host.py") + "\" \"" + m_dir + "/model\" vcenter").WaitForExit();
            string mount = Path.GetFileName(m_dir), nfs = "/AOMEI NFS Mount/" + mount;
            try
            {
                InstantVmFromV2Point(42, mount, nfs);
                string id = Newtonsoft.Json.Linq.JObject.Parse(Call("GetVCenter", "{\"addMsg\": {" + Host() + "}}")).SelectToken("$..VecMachines[?(@.StrName == 'web01-instant')].StrUuid").ToString();
                // Reloads the model file on each call and returns the instant VM's snapshot ids in
                // stored order; Single fails unless exactly one VM has that name.
                Func<int[]> snapshots = () => new HostModel(m_dir + "/model").Load().vms.Single(v => v.name == "web01-instant").snapshots.Select(s => s.id).ToArray();
                int[] before = snapshots();
                Assert.Contains("\"IError\": 0", Call("RelocateVMachine", "{\"iTaskID\": 44, \"execParam\": {\"IStartTime\": 0, \"ListVMs\": [{\"BIsSrcVHost\": 1, \"StrSrcVCenterIP\": \"127.0.0.1\", \"ISrcVCenterPort\": " + m_vcPort
                    + ", \"StrSrcVCenterUserName\": \"root\", \"StrSrcVCenterPassword\": \"vmware\", \"StrSrcVHostIP\": \"127.0.0.1\", \"StrSrcRealUuid\": \"" + id + "\", \"StrSrcUuid\": \"web01\", \"StrSrcName\": \"web01-instant\", "
                    + "\"BIsTargetVHost\": true, \"StrTargetVCenterIP\": \"127.0.0.1\", \"ITargetVCenterPort\": " + m_vcPort + ", \"StrTargetVCenterUserName\": \"root\", \"StrTargetVCenterPassword\": \"vmware\", "
                    + "\"StrTargetVHostIP\": \"127.0.0.2\", \"StrTargetName\": \"web01-moved\", \"ITargetMemorySize\": 1024, \"ITargetCpus\": 1, \"ITargetCpuCores\": 1, \"StrTargetStorage\": \"ds:///vmfs/volumes/datastore2/\", \"BackupPoint\": {\"StrBackuptime\": \"T1\", \"IBackupMode\": 1, "
                    + "\"StrBackupFolder\": \"" + mount + "/web01\", \"BackupStorage\": {\"StrUriPath\": \"/AOMEI NFS Mount\"}}}]}}"));
                // Compares ids and order, so a migration snapshot left behind, or one of the VM's
                // own snapshots removed, fails the test.
                Assert.Equal(before, snapshots());
            }
            finally { Directory.Delete(nfs, true); }
        }

        [Fact]
        public void FastRestoreRunsAVmFromTheV2PointOverNfsAndDeleteRemovesIt()
        {
            // Runs on the paid host model the constructor built.
            FastRestoreAndDelete();
        }

        [Fact]
        public void FastRestoreOnAFreeHostMakesTheVmFolderOverSsh()
        {
            // VMM65 makes the folder with mkdir at the datastore url, which an ESXi reports as /vmfs/volumes/<id>
            Process.Start("/usr/bin/python3", "\"" + Path.Combine(m_repo, "UtilService/examples/host.py") + "\" \"" + m_dir + "/model\" free").WaitForExit();
            // The free host form needs the ESXi shell script on port 22; it is killed in finally
            // whatever the outcome.
            Process ssh = StartSsh();
            try { FastRestoreAndDelete(); }
            finally { ssh.Kill(); ssh.WaitForExit(); }
        }

        void FastRestoreAndDelete()
        {
            // the NFS base is a local folder ("/AOMEI NFS Mount/<mount>"), the point is in its web01 folder
            string mount = Path.GetFileName(m_dir), nfs = "/AOMEI NFS Mount/" + mount;
            try
            {
                Call("BackupExecV2", Backup(24, Uuid, "web01").Replace("\"DependePoint\": {}", "\"DependePoint\": {}, \"StrMountPath\": \"" + mount + "/web01\""));
                string reply = Call("FastRestoreExec", "{\"iTaskID\": 25, \"execParam\": {\"IStartTime\": 0, \"Header\": {}, \"ListVMs\": [{\"StrTargetVCenterIP\": \"127.0.0.1\", \"ITargetVCenterPort\": " + m_vcPort
                    + ", \"StrTargetVCenterUserName\": \"root\", \"StrTargetVCenterPassword\": \"vmware\", \"StrTargetVHostIP\": \"127.0.0.1\", \"StrTargetName\": \"web01-instant\", \"ITargetCpus\": 1, \"ITargetCpuCores\": 1, "
                    + "\"ITargetMemorySize\": 1024, \"BIsPowerOn\": true, \"StrTargetVMUuid\": \"\", \"StrTargetStorage\": \"/vmfs/volumes/datastore1\", \"VecTargetDisks\": [], \"PointList\": [], "
                    + "\"BackupStorage\": {\"StrUriPath\": \"/AOMEI NFS Mount\"}, \"BackupOptions\": {}, \"StrBackupFolder\": \"web01\", \"StrMountPath\": \"" + nfs + "/web01\", \"StrBackuptime\": \"T1\", \"IBackupMode\": 1}]}}");
                Assert.Contains("\"IError\": 0", reply);
                // The instant VM's disks sit in the NFS folder (nfs/web01-instant) while its vmx
                // is in datastore1; the second disk there must equal the model's.
                Assert.Equal(File.ReadAllBytes(m_dir + "/model/vmfs/volumes/datastore1/web01/web01_1-flat.vmdk"), File.ReadAllBytes(nfs + "/web01-instant/web01_1-flat.vmdk"));
                Assert.True(File.Exists(m_dir + "/model/vmfs/volumes/datastore1/web01-instant/web01-instant.vmx"));
                var vm = Newtonsoft.Json.Linq.JObject.Parse(Call("GetVCenter", "{\"addMsg\": {" + Host() + "}}")).SelectToken("$..VecMachines[?(@.StrName == 'web01-instant')]");
                // The inventory must show the VM's disks on a datastore whose bracketed name
                // starts with the prefix in the assertion.
                Assert.Contains("[$aomeinfs_", vm.ToString());
                // vm["StrUuid"] is the inventory id; the delete must remove the NFS folder, the
                // datastore folder and the inventory entry.
                Assert.Equal("0", Call("FastRestoreDelete", "{\"iTaskID\": 26, \"execParam\": {\"IStartTime\": 0, \"StrName\": \"web01-instant\", \"StrUuid\": \"" + vm["StrUuid"] + "\", \"StrVCenterIP\": \"127.0.0.1\", \"IVCenterPort\": "
                    + m_vcPort + ", \"StrVCenterUserName\": \"root\", \"StrVCenterPassword\": \"vmware\", \"StrVHostIP\": \"127.0.0.1\", \"StrMountPath\": \"" + nfs + "/web01\", \"BackupStorage\": {\"StrUriPath\": \"/AOMEI NFS Mount\"}}}"));
                Assert.False(Directory.Exists(nfs + "/web01-instant"));
                Assert.False(Directory.Exists(m_dir + "/model/vmfs/volumes/datastore1/web01-instant"));
                Assert.DoesNotContain("web01-instant", Call("GetVCenter", "{\"addMsg\": {" + Host() + "}}"));
            }
            finally { Directory.Delete(nfs, true); }
        }

        [Fact]
        public void FastRestoreRunsAVmFromTheV3PointAndDeleteRemovesIt()
        {
            // the V3 point is one image file; its folder's parent is the NFS base, the VM's folder is the image mounted there
            FastRestoreV3AndDelete(m_dir + "/bk");
        }

        [Fact]
        public void FastRestoreRunsAVmFromAV3PointUnderATwoLevelNfsBase()
        {
            // the NFS base "/AOMEI NFS Mount/<mount>" is exported whole, though it has only two levels
            string storage = "/AOMEI NFS Mount/" + Path.GetFileName(m_dir);
            // The storage folder may not exist if the backup failed early, hence the Exists check
            // before the recursive delete.
            try { FastRestoreV3AndDelete(storage); }
            finally { if (Directory.Exists(storage)) Directory.Delete(storage, true); }
        }

        /// <summary>
        /// Used with two storage roots: m_dir/bk and a folder right under the mount root. The
        /// Replace moves the backup's storage path to storage; memory here is 1073741824 (1024 ×
        /// 1024 × 1024), where the V2 instant VM sends 1024.
        /// </summary>
        void FastRestoreV3AndDelete(string storage)
        {
            Call("GetVCenter", "{\"addMsg\": {" + Host() + "}}");
            Assert.Equal("0", Call("BackupExecV3", Backup(36, Uuid, "web01").Replace(m_dir + "/bk", storage)));
            string reply = Call("FastRestoreExec", "{\"iTaskID\": 37, \"execParam\": {\"IStartTime\": 0, \"Header\": {}, \"ListVMs\": [{\"StrTargetVCenterIP\": \"127.0.0.1\", \"ITargetVCenterPort\": " + m_vcPort
                + ", \"StrTargetVCenterUserName\": \"root\", \"StrTargetVCenterPassword\": \"vmware\", \"StrTargetVHostIP\": \"127.0.0.1\", \"StrTargetName\": \"web01-instant\", \"ITargetCpus\": 1, \"ITargetCpuCores\": 1, "
                + "\"ITargetMemorySize\": 1073741824, \"BIsPowerOn\": true, \"StrTargetVMUuid\": \"\", \"StrTargetStorage\": \"/vmfs/volumes/datastore1\", \"VecTargetDisks\": [], \"PointList\": [], "
                + "\"BackupStorage\": {\"StrUriPath\": \"" + storage + "\"}, \"BackupOptions\": {}, \"StrBackupFolder\": \"web01\", \"StrMountPath\": \"" + storage + "/web01\", \"StrBackuptime\": \"T1\", \"IBackupMode\": 1}]}}");
            Assert.Contains("\"IError\": 0", reply);
            var vm = Newtonsoft.Json.Linq.JObject.Parse(Call("GetVCenter", "{\"addMsg\": {" + Host() + "}}")).SelectToken("$..VecMachines[?(@.StrName == 'web01-instant')]");
            // VecDisks[1] is the second disk, with a path of the form "[datastore] folder/file";
            // the name between '[' and ']' locates the same file under the model's vmfs/volumes,
            // so for "[ds] x/y.vmdk" Substring(1, 3 - 1) gives "ds".
            string disk = vm.SelectToken("VecDisks[1].StrStoragePath").ToString();
            Assert.StartsWith("[$aomeinfs_", disk);
            // the host model reads the VM's disk on the NFS datastore with the backed-up bytes
            Assert.Equal(File.ReadAllBytes(m_dir + "/model/vmfs/volumes/datastore1/web01/web01_1-flat.vmdk"),
                File.ReadAllBytes(m_dir + "/model/vmfs/volumes/" + disk.Substring(1, disk.IndexOf(']') - 1) + "/web01-instant/web01_1-flat.vmdk"));
            Assert.Equal("0", Call("FastRestoreDelete", "{\"iTaskID\": 38, \"execParam\": {\"IStartTime\": 0, \"StrName\": \"web01-instant\", \"StrUuid\": \"" + vm["StrUuid"] + "\", \"StrVCenterIP\": \"127.0.0.1\", \"IVCenterPort\": "
                + m_vcPort + ", \"StrVCenterUserName\": \"root\", \"StrVCenterPassword\": \"vmware\", \"StrVHostIP\": \"127.0.0.1\", \"StrMountPath\": \"" + storage + "/web01\", \"BackupStorage\": {\"StrUriPath\": \"" + storage + "\"}}}"));
            // After the delete the storage root must hold only the web01 backup folder, so nothing
            // the instant VM used is left there; GetDirectories returns full paths, hence storage
            // + "/web01".
            Assert.Equal(new[] { storage + "/web01" }, Directory.GetDirectories(storage));
            Assert.DoesNotContain("web01-instant", Call("GetVCenter", "{\"addMsg\": {" + Host() + "}}"));
        }

        [Fact]
        public void FastRestoreDeleteWithoutAUuidFailsAndTheServiceStaysUp()
        {
            // Without StrUuid the delete must answer something other than "0".
            Assert.NotEqual("0", Call("FastRestoreDelete", "{\"iTaskID\": 39, \"execParam\": {\"IStartTime\": 0, \"StrName\": \"web01\", \"StrVCenterIP\": \"127.0.0.1\", \"IVCenterPort\": "
                + m_vcPort + ", \"StrVCenterUserName\": \"root\", \"StrVCenterPassword\": \"vmware\", \"StrVHostIP\": \"127.0.0.1\", \"BackupStorage\": {\"StrUriPath\": \"" + m_dir + "/bk\"}}}"));
            // The service must still answer the next call and still list web01.
            Assert.Contains("\"StrName\": \"web01\"", Call("GetVCenter", "{\"addMsg\": {" + Host() + "}}"));
        }

        [Fact]
        public void RestoreOnAFreeHostBringsTheDiskBack()
        {
            Process.Start("/usr/bin/python3", "\"" + Path.Combine(m_repo, "UtilService/examples/host.py") + "\" \"" + m_dir + "/model\" free").WaitForExit();
            Process ssh = StartSsh();
            try
            {
                // A V1 round trip on the free host: backup, zero the first disk, restore into
                // web01.
                Assert.Equal("0", Call("BackupExec", Backup(20, Uuid, "web01")));
                string flat = m_dir + "/model/vmfs/volumes/datastore1/web01/web01-flat.vmdk";
                byte[] first = File.ReadAllBytes(flat);
                File.WriteAllBytes(flat, new byte[first.Length]);
                Assert.Equal("0", Restore("RestoreExec", 21, false, "web01", m_dir + "/bk", "web01"));
                Assert.Equal(first, File.ReadAllBytes(flat));
                // a V2 point: the VM's configuration goes back over the ESXi shell
                Call("BackupExecV2", Backup(31, Uuid, "web01").Replace("\"DependePoint\": {}", "\"DependePoint\": {}, \"StrMountPath\": \"" + Path.GetFileName(m_dir) + "\""));
                // Zeroed again so that the V2 restore has to rewrite the disk.
                File.WriteAllBytes(flat, new byte[first.Length]);
                Assert.Equal("0", Restore("RestoreExecV2", 32, false, "web01", "/AOMEI NFS Mount", Path.GetFileName(m_dir)));
                Assert.Equal(first, File.ReadAllBytes(flat));
            }
            finally { ssh.Kill(); ssh.WaitForExit(); if (Directory.Exists("/AOMEI NFS Mount/" + Path.GetFileName(m_dir))) Directory.Delete("/AOMEI NFS Mount/" + Path.GetFileName(m_dir), true); }
        }

        [Fact]
        public void BackupOfAMissingVmEndsWithNotFound()
        {
            // An id the model lacks; the item must end with result 1, error 4228 and exactly this
            // message, since the assertion compares the whole line.
            Call("BackupExec", Backup(12, "564d0d6b-0000_9", "web01"));
            Assert.Contains("SetTaskItemResult task=12 item=web01 result=1 error=4228 msg=[Esxi:BakV1] vm not exist.", Callbacks(12));
        }

        [Fact]
        public void SetTaskStatFiveCancelsARunningBackup()
        {
            // BackupExec blocks until the task ends, so it runs on its own thread while this
            // thread waits for the first SetTaskItemStat callback of task 13, which shows the
            // backup is under way.
            var backup = new Thread(() => Call("BackupExec", Backup(13, Uuid, "a", "b")));
            backup.Start();
            for (var until = DateTime.Now.AddSeconds(30); !Callbacks(13).Any(l => l.StartsWith("SetTaskItemStat")); Thread.Sleep(50))
                Assert.True(DateTime.Now < until);
            // iStat 5 asks for the task to be cancelled; the call itself must return "0".
            Assert.Equal("0", Call("SetTaskStat", "{\"iTaskID\": 13, \"iStat\": 5}"));
            // The backup thread must finish within 60 seconds of the cancel, and the task must
            // then report result 5 with exactly this message text.
            Assert.True(backup.Join(60000));
            Assert.Contains("SetTaskResult task=13 result=5 error=0 msg=task has been cannel.", Callbacks(13));
        }
    }
}
