/*
 * Runs disk backups and restores of vm1 against a host tree in a temp folder, both in-process
 * through CVDDkOperater and through the VMDiskCore.exe tool. The constructor points
 * VSPHERE_STANDIN_ROOT at a fresh folder, writes an inventory and, for vm1 and vm2, two descriptor
 * files each with a flat disk. The tests back vm1 up into folders under bk, restore onto vm2 and
 * compare bytes. The tool is driven through a shared block whose layout the helper writes and the
 * tests read back. Dispose removes the folder and any block files the run added.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using VDDKWrapper;
using VMDiskCore;
using Xunit;

namespace Tests.Disk
{
    /// <summary>A host model with VM "vm1" (two disks) and an empty "vm2" of the same shape, in a temp folder.</summary>
    public class DiskTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance keeps tests and leftover runs from sharing a folder.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "disk-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Sector counts of disk 0 and disk 1 at 512 bytes a sector, so the flat files are
        /// 3,145,728 and 1,049,088 bytes.
        /// </summary>
        readonly long[] _sectors = { 6144, 2049 };
        /// <summary>
        /// Block files already in /dev/shm before the test, so Dispose deletes only the ones this
        /// test created.
        /// </summary>
        readonly string[] _shm = Directory.GetFiles("/dev/shm");

        public DiskTests()
        {
            Environment.SetEnvironmentVariable("VSPHERE_STANDIN_ROOT", _root);
            Directory.CreateDirectory(_root);
            // The inventory holds VM ids 1 and 2 and snapshot 2 of VM 1, which the backup's
            // moref=1 and snapshot spec and the restore's moref=2 refer to.
            File.WriteAllText(Path.Combine(_root, "inventory.json"), "{user:'root',password:'pw',vms:[{id:'1',snapshots:[{id:2}]},{id:'2'}]}");
            // Fixed seed 7 gives vm1's disks the same contents every run; vm2's flat files stay
            // all zero, so a restore onto them must write every byte that differs.
            var rnd = new Random(7);
            foreach (string vm in new[] { "vm1", "vm2" })
                for (int i = 0; i < 2; i++)
                {
                    // Disk 0 is named after the VM and disk 1 gets the _1 suffix, e.g. vm1.vmdk
                    // and vm1_1.vmdk; Flat and Backup use the same naming.
                    string dir = Path.Combine(_root, "vmfs/volumes/ds1", vm), name = vm + (i == 0 ? "" : "_1");
                    CVDDkOperater.CreateBackupDirectory(dir);
                    // The RW extent line gives the disk's sector count and the flat file it points
                    // to.
                    File.WriteAllText(Path.Combine(dir, name + ".vmdk"), "# Disk DescriptorFile\ncreateType=\"vmfs\"\nRW " + _sectors[i] + " VMFS \"" + name + "-flat.vmdk\"\n");
                    var data = new byte[_sectors[i] * 512];
                    if (vm == "vm1") rnd.NextBytes(data);
                    File.WriteAllBytes(Path.Combine(dir, name + "-flat.vmdk"), data);
                }
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
            foreach (string f in Directory.GetFiles("/dev/shm", "Global\\Share_*").Except(_shm)) File.Delete(f);
        }

        /// <summary>
        /// Path of disk i's flat file for a VM, where i is 0 or 1.
        /// </summary>
        string Flat(string vm, int i) { return Path.Combine(_root, "vmfs/volumes/ds1", vm, vm + (i == 0 ? "" : "_1") + "-flat.vmdk"); }

        /// <summary>
        /// Builds backup parameters for vm1 with one disk entry per changeAreas value, so the
        /// number of values sets how many disks are listed; the full runs pass mode 1 and the
        /// incremental run mode 2. The target folder is created before the parameters are returned.
        /// </summary>
        EXECUTE_PARAM Backup(string dir, int mode, params int[] changeAreas)
        {
            var p = new EXECUTE_PARAM { iTaskMode = 1, iBackupMode = mode, serverName = "127.0.0.1", username = "root", password = "pw", vmxSpec = "moref=1", snapSpec = "1-snapshot-2",
                strbackupFile = dir + "\\", listDisks = new ArrayList() };
            for (int i = 0; i < changeAreas.Length; i++)
                p.listDisks.Add(new BACKUP_DISK_PARAM { index = i, total_sectors = _sectors[i], changearealength = changeAreas[i], filename = "[ds1] vm1/vm1" + (i == 0 ? "" : "_1") + ".vmdk" });
            CVDDkOperater.CreateBackupDirectory(dir);
            return p;
        }

        [Fact]
        public void FullThenIncrementalBackupRestoresByteIdentical()
        {
            var op = new CVDDkOperater("vm1");
            string full = Path.Combine(_root, "bk/t1 FULL"), incr = Path.Combine(_root, "bk/t2 INCR");
            // The full backup lists both disks with no change areas and must copy each flat file
            // whole.
            Assert.Equal(0, op.Execute(Backup(full, 1, 0, 0), ""));
            Assert.Equal(100, op.GetProgress());
            Assert.Equal(File.ReadAllBytes(Flat("vm1", 0)), File.ReadAllBytes(full + "\\vm1-flat.vmdk"));
            Assert.Equal(File.ReadAllBytes(Flat("vm1", 1)), File.ReadAllBytes(full + "\\vm1_1-flat.vmdk"));

            // Disk 0 changes in two areas; disk 1 is unchanged and so not listed (as COperater does).
            using (var fs = new FileStream(Flat("vm1", 0), FileMode.Open))
                foreach (long sector in new long[] { 100, 107, 5000 }) { fs.Position = sector * 512; fs.Write(Enumerable.Repeat((byte)0xAB, 512).ToArray(), 0, 512); }
            // Only disk 0 is listed, with a change-area count of 2 to match the two pairs written
            // to change.aci below.
            var p = Backup(incr, 2, 2);
            var changes = new MemoryStream();
            var w = new BinaryWriter(changes);
            // Each pair is a start sector and a length in sectors: 100 for 8 covers the writes at
            // 100 and 107, and 5000 for 1 covers the third.
            w.Write(100L); w.Write(8L); w.Write(5000L); w.Write(1L);
            File.WriteAllBytes(incr + "\\change.aci", changes.ToArray());
            Assert.Equal(0, op.Execute(p, ""));
            // 8 + 1 changed sectors make 9 × 512 = 4608 bytes to transfer.
            Assert.Equal(9 * 512, op.GetTaskTotalSize());
            byte[] disk = File.ReadAllBytes(Flat("vm1", 0)), inc = File.ReadAllBytes(incr + "\\vm1-flat.vmdk");
            Assert.Equal(disk.Skip(100 * 512).Take(8 * 512), inc.Skip(100 * 512).Take(8 * 512));
            // Bytes outside the change areas stay zero in the incremental file, and the unlisted
            // disk 1 gets no file at all.
            Assert.True(inc.Take(100 * 512).All(b => b == 0) && !File.Exists(incr + "\\vm1_1-flat.vmdk"));

            // The full backup is listed before the incremental one, and each vm1 disk maps onto
            // the matching vm2 file, so vm2's disk 0 must end up equal to vm1's changed disk.
            var r = new EXECUTE_PARAM { iTaskMode = 2, serverName = "127.0.0.1", username = "root", password = "pw", vmxSpec = "moref=2", listRestoteFiles = new ArrayList { full, incr }, listDisks = new ArrayList() };
            for (int i = 0; i < 2; i++)
                r.listDisks.Add(new RESTORE_DISK_PARAM { index = i, total_sectors = _sectors[i], filename = "[ds1] vm1/vm1" + (i == 0 ? "" : "_1") + ".vmdk", newfilename = "[ds1] vm2/vm2" + (i == 0 ? "" : "_1") + ".vmdk" });
            Assert.Equal(0, new CVDDkOperater("vm2").Execute(r, ""));
            Assert.Equal(disk, File.ReadAllBytes(Flat("vm2", 0)));
            Assert.Equal(File.ReadAllBytes(Flat("vm1", 1)), File.ReadAllBytes(Flat("vm2", 1)));
        }

        /// <summary>Starts VMDiskCore.exe as VMM65's CVMDiskCoreProgram does (block, pipe named by the trace id, arguments).</summary>
        int RunVMDiskCore(EXECUTE_PARAM p, bool stop, out CVMDiskShareMemroy shm)
        {
            // A fresh GUID names both the shared block and the pipe, so runs don't collide.
            string ipc = Guid.NewGuid().ToString(), trace = "trace-" + ipc;
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(p));
            shm = new CVMDiskShareMemroy(ipc);
            // Layout as used here: block length at offset 0, progress at 4, status at 8, total
            // size at 12 (8 bytes), result at 512, JSON parameters from 4096; e.g. 200 bytes of
            // JSON make a 4296-byte block.
            shm.Allocate(4096 + json.Length);
            shm.Write(0, 4096 + json.Length);
            // Status 3 starts the task; 5 is written instead when the tool should find a stop
            // request already set.
            shm.Write(8, stop ? 5 : 3);
            shm.Write(4096, json);
            using (var pipe = new NamedPipeServerStream(trace, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            using (var proc = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "VMDiskCore.exe"),
                "--ipc-name \"" + ipc + "\" --vm \"vm1\" --trace-id \"" + trace + "\"") { UseShellExecute = false }))
            {
                // The tool connects to the pipe named by its trace id; no connection within 20 s
                // fails the test.
                Assert.True(pipe.WaitForConnectionAsync().Wait(20000));
                // ReadToEnd returns once the tool closes its end, and the text serves as the
                // message of the asserts below.
                string log = new StreamReader(pipe).ReadToEnd();
                Assert.True(proc.WaitForExit(20000), log);
                Assert.True(log.Contains("result"), log);
                return proc.ExitCode;
            }
        }

        [Fact]
        public void VMDiskCoreBacksUpWithProgressAndStopsOnRequest()
        {
            string dir = Path.Combine(_root, "bk/t3 FULL");
            Assert.Equal(0, RunVMDiskCore(Backup(dir, 1, 0, 0), false, out CVMDiskShareMemroy shm));
            int status = 0, progress = 0, result = -1; ulong total = 0;
            shm.Read(8, ref status); shm.Read(4, ref progress); shm.Read(512, ref result); shm.Read(12, ref total);
            // 8193 sectors × 512 = 4,194,816 bytes in total; status 4 with result 0 marks a
            // finished backup.
            Assert.Equal(new object[] { 4, 100, 0, (ulong)(6144 + 2049) * 512 }, new object[] { status, progress, result, total });
            Assert.Equal(File.ReadAllBytes(Flat("vm1", 1)), File.ReadAllBytes(dir + "\\vm1_1-flat.vmdk"));

            // With the stop request set, the tool still exits 0 but leaves status 5 and reports
            // the cancel code as its result.
            Assert.Equal(0, RunVMDiskCore(Backup(Path.Combine(_root, "bk/t4 FULL"), 1, 0, 0), true, out shm));
            shm.Read(8, ref status); shm.Read(512, ref result);
            Assert.Equal(new[] { 5, CVDDkOperater.ERROR_TASK_CANCEL }, new[] { status, result });
        }

        [Fact]
        public void VMDiskCoreStartedAs004StartsItBacksUp()
        {
            string dir = Path.Combine(_root, "bk/t5 FULL");
            // Here the parameters go in as a JSON string, and CVMDiskCoreProgram creates and reads
            // the block itself.
            var prog = new CSharpRPC.CVMDiskCoreProgram("vm1", JsonConvert.SerializeObject(Backup(dir, 1, 0, 0)));
            Assert.Equal(0, prog.Startup());
            Assert.False(prog.IsFail());
            Assert.Equal(new ulong[] { 100, (6144 + 2049) * 512 }, new[] { (ulong)prog.GetProgress(), prog.GetTotalSize() });
            Assert.Equal(File.ReadAllBytes(Flat("vm1", 0)), File.ReadAllBytes(dir + "\\vm1-flat.vmdk"));
        }
    }
}
