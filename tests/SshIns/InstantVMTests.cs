/*
 * Checks the instant-recovery history file ins.bak, kept under the common application data folder,
 * through InstantVM's static methods. Each test records whether the folder and file existed and
 * what the file held, and its finally block puts them back. One test saves two entries and expects
 * them back ordered by CreateTime, with links and host kept. The other starts from an empty file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GARVEVAN.SshIns;
using Xunit;

namespace Tests.SshIns
{
    public class InstantVMTests
    {
        [Fact]
        public void InstantRecoveryHistoryKeepsEveryEntry()
        {
            // The history lives in the machine's common application data folder (ProgramData).
            string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\DORTAVIK Cyber Backup\\Instant";
            string file = folder + "\\ins.bak";
            bool existed = Directory.Exists(folder);
            string before = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                // Updating with an empty list first leaves the file with no entries, so only the
                // two saved below are read back.
                InstantVM.UpdateInstantRecoveryHistory(new List<InstantVM>());
                InstantVM.SaveInstantRecoveryHistory(new InstantVM { VmName = "late", CreateTime = 20, Links = { "/nfs/a-flat.vmdk" } });
                InstantVM.SaveInstantRecoveryHistory(new InstantVM { VmName = "early", CreateTime = 10, Esxi = new VMSrvInfo { ServerIP = "127.0.0.1" } });
                var read = InstantVM.GetInstantRecoveryHistory();
                // Saved as late (20) then early (10) and read as early then late, so entries come
                // back in CreateTime order.
                Assert.Equal(new[] { "early", "late" }, read.Select(vm => vm.VmName));
                Assert.Equal("/nfs/a-flat.vmdk", read[1].Links.Single());
                // Updating with only the first entry leaves just early, and its host IP survives
                // the rewrite.
                InstantVM.UpdateInstantRecoveryHistory(read.Take(1).ToList());
                Assert.Equal("127.0.0.1", InstantVM.GetInstantRecoveryHistory().Single().Esxi.ServerIP);
            }
            finally
            {
                // Puts back the old contents, or deletes the file if there was none.
                if (before != null) File.WriteAllText(file, before); else File.Delete(file);
                if (!existed) Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AnEmptyInstantRecoveryHistoryFileReadsAsNoEntries()
        {
            string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\DORTAVIK Cyber Backup\\Instant";
            string file = folder + "\\ins.bak";
            bool existed = Directory.Exists(folder);
            string before = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                Directory.CreateDirectory(folder);
                // An empty file must read as no entries and still accept a save.
                File.WriteAllText(file, "");
                Assert.Empty(InstantVM.GetInstantRecoveryHistory());
                InstantVM.SaveInstantRecoveryHistory(new InstantVM { VmName = "first", CreateTime = 10 });
                Assert.Equal("first", InstantVM.GetInstantRecoveryHistory().Single().VmName);
            }
            finally
            {
                if (before != null) File.WriteAllText(file, before); else File.Delete(file);
                if (!existed) Directory.Delete(folder, true);
            }
        }
    }
}
