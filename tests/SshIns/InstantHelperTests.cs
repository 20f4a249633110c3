/*
 * Tests InstantHelper and BackupTree against real files: each test writes .vmx/.vmdk descriptor
 * lines, calls a helper, then checks both the returned values and the files left on disk. xUnit
 * builds a new instance per test, so the constructor gives every test its own empty folder and
 * Dispose deletes it recursively afterwards. Write is the shared way to place a descriptor; a name
 * with a subfolder needs that folder created first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GARVEVAN.SshIns;
using Xunit;

namespace Tests.SshIns
{
    /// <summary>GARVEVAN.SshIns's jobs on .vmx/.vmdk files in a temporary folder, with Linux paths.</summary>
    public class InstantHelperTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each instance gets a distinct
        /// folder name.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "sshins-" + Guid.NewGuid().ToString("N"));

        public InstantHelperTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        string Write(string name, params string[] lines)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void ConfigCopyGetsNewIdentity()
        {
            Write("web.vmx", "displayName = \"web\"", "vc.uuid = \"50 1a\"", "vmci0.id = \"41\"", "ethernet0.addressType = \"static\"",
                "uuid.bios = \"56 4d a1 b2 c3 d4 e5 f6-07 18 29 3a 4b 5c 6d 7e\"", "scsi0:0.fileName = \"web.vmdk\"");
            // The copy's name adds "_ins" before the extension (web.vmx becomes web_ins.vmx), and
            // vmName is read from displayName.
            string copy = InstantHelper.GetConfigFile(dir, true, out string vmName);
            Assert.Equal(Path.Combine(dir, "web_ins.vmx"), copy);
            Assert.Equal("web", vmName);
            var lines = File.ReadAllLines(copy);
            // The expected text has no space after the equals sign, so this pins down the exact
            // form of the rewritten line.
            Assert.Contains("ethernet0.addressType =\"generated\"", lines);
            // The vmci0.id value is expected to go from 41 to 42 in the copy.
            Assert.Contains("vmci0.id = \"42\"", lines);
            Assert.Contains("scsi0:0.fileName = \"web.vmdk\"", lines);
            // The vc.uuid line must not survive into the copy, while the disk line above is kept
            // unchanged.
            Assert.DoesNotContain("vc.uuid = \"50 1a\"", lines);
        }

        [Fact]
        public void ZeroMemoryKeepsTheConfiguredSize()
        {
            string vmx = Write("web.vmx", "memSize = \"4096\"", "numvcpus = \"2\"");
            // Zero for both the CPU count and the memory means no change: an empty result and the
            // file as written.
            Assert.Equal("", InstantHelper.ModifyConfiguration(0, 0, 0, vmx));
            Assert.Equal(new[] { "memSize = \"4096\"", "numvcpus = \"2\"" }, File.ReadAllLines(vmx));
            // Memory is passed in bytes and stored in megabytes: 8589934592 / 1024 / 1024 = 8192.
            Assert.Equal("", InstantHelper.ModifyConfiguration(4, 0, 8589934592, vmx));
            Assert.Equal(new[] { "memSize = \"8192\"", "numvcpus = \"4\"" }, File.ReadAllLines(vmx));
        }

        [Fact]
        public void DiskRenameFollowsItsExtents()
        {
            Write("web.vmdk", "CID=1a2b3c4d", "RW 2097152 VMFS \"web-flat.vmdk\"", "changeTrackPath=\"web-ctk.vmdk\"");
            Write("web-flat.vmdk", "data");
            Write("web-ctk.vmdk", "ctk");
            // The disk is given as a datastore path; the result keeps the "[ds1] vm/" prefix and
            // swaps in the new file name.
            var result = InstantHelper.ChangeDiskName("app.vmdk", "[ds1] vm/web.vmdk", dir, true);
            Assert.Equal(Tuple.Create(0, "[ds1] vm/app.vmdk"), result);
            // Ordinal sorting fixes the expected order, and the list shows that no web-* file is
            // left behind.
            Assert.Equal(new[] { "app-ctk.vmdk", "app-flat.vmdk", "app.vmdk" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // CID stays as it was, while the extent and the change-tracking references follow the
            // new base name.
            Assert.Equal(new[] { "CID=1a2b3c4d", "RW 2097152 VMFS \"app-flat.vmdk\"", "changeTrackPath=\"app-ctk.vmdk\"" },
                File.ReadAllLines(Path.Combine(dir, "app.vmdk")));
        }

        [Fact]
        public void DiskRenameFromTheListFollowsAReadOnlyExtent()
        {
            Write("web-000001.vmdk", "CID=5e6f7a8b", "RO 2097152 VMFSSPARSE \"web-000001-delta.vmdk\"");
            Write("web-000001-delta.vmdk", "delta");
            // The list overload returns an empty string and also renames a read-only (RO) extent.
            var result = InstantHelper.ChangeDiskName("web-000002.vmdk", new List<string> { "[ds1] vm/web-000001.vmdk" }, dir);
            Assert.Equal(Tuple.Create(0, ""), result);
            Assert.Contains("RO 2097152 VMFSSPARSE \"web-000002-delta.vmdk\"", File.ReadAllLines(Path.Combine(dir, "web-000002.vmdk")));
        }

        [Fact]
        public void UncPathOfThisMachineIsLocal()
        {
            Assert.Equal(Tuple.Create("", true, "127.0.0.1", "backup/vm1"), InstantHelper.CheckLocalHost("//127.0.0.1/backup/vm1"));
            Assert.Equal(Tuple.Create("", false, "", "/srv/backup"), InstantHelper.CheckLocalHost("/srv/backup"));
        }

        [Fact]
        public void BackupHistoryRoundTripsInIndexOrder()
        {
            var history = new List<BackupTree>
            {
                new BackupTree { Index = 2, SnapshotName = "inc", DiskNames = { "web-000001.vmdk" }, SaveDirectory = "2" },
                new BackupTree { Index = 1, SnapshotName = "full", DiskNames = { "web.vmdk" }, SaveDirectory = "1" }
            };
            // The entries are saved out of index order; reading them back returns them sorted by
            // Index.
            BackupTree.SaveBackupHistory(dir, history);
            var read = BackupTree.GetBackupHistory(dir);
            Assert.Equal(new[] { "full", "inc" }, read.Select(t => t.SnapshotName));
            Assert.Equal("web-000001.vmdk", read[1].DiskNames.Single());
            // A path ending in history.bak, instead of the folder, also yields both entries.
            Assert.Equal(2, BackupTree.GetBackupHistory(Path.Combine(dir, "history.bak")).Count);
        }

        [Fact]
        public void DiskDataIsHardLinkedAndDescriptorsCopied()
        {
            string source = Path.Combine(dir, "backup"), dest = Path.Combine(dir, "restore");
            Directory.CreateDirectory(source);
            Directory.CreateDirectory(dest);
            File.WriteAllLines(Path.Combine(source, "web.vmdk"), new[] { "CID=1a2b3c4d", "RW 8 VMFS \"web-flat.vmdk\"" });
            File.WriteAllText(Path.Combine(source, "web-flat.vmdk"), "data");
            var result = InstantHelper.CopyFilesForVhd(source, dest, new List<string>());
            Assert.Equal(new[] { Path.Combine(dest, "web-flat.vmdk"), Path.Combine(dest, "web.vmdk") }, result.Item1);
            File.AppendAllText(Path.Combine(source, "web-flat.vmdk"), "+");
            // The appended byte shows up in the destination, so the flat data file is hard-linked
            // rather than copied.
            Assert.Equal("data+", File.ReadAllText(Path.Combine(dest, "web-flat.vmdk")));
            // Only the descriptor is copied as text, and it gains ddb.deletable = "false".
            Assert.Contains("ddb.deletable = \"false\"", File.ReadAllLines(Path.Combine(dest, "web.vmdk")));
        }

        [Fact]
        public void InstantChainCopyKeepsTheParentsCid()
        {
            // a full and an incremental point of one disk: the copied child names its parent's CID
            Directory.CreateDirectory(Path.Combine(dir, "1"));
            Directory.CreateDirectory(Path.Combine(dir, "2"));
            Directory.CreateDirectory(Path.Combine(dir, "ins"));
            Write("1/web.vmdk", "CID=1a2b3c4d", "parentCID=ffffffff");
            Write("2/web-000001.vmdk", "CID=5e6f7a8b", "parentCID=1a2b3c4d", "parentFileNameHint=\"web.vmdk\"");
            // The history in folder "2" places the full point (index 0) in folder "1", which is
            // where the parent descriptor is found.
            BackupTree.SaveBackupHistory(Path.Combine(dir, "2"), new List<BackupTree> {
                new BackupTree { Index = 0, DiskNames = { "web.vmdk" }, SaveDirectory = "1" },
                new BackupTree { Index = 1, DiskNames = { "web-000001.vmdk" }, SaveDirectory = "2" } });
            InstantHelper.CopyFilesIns(Path.Combine(dir, "2"), Path.Combine(dir, "ins"), new List<string>());
            Assert.Contains("parentCID=1a2b3c4d", File.ReadAllLines(Path.Combine(dir, "ins", "web-000001.vmdk")));
        }
    }
}
