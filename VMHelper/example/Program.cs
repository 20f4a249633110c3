using System;
using System.IO;
using System.Linq;
using VMHelper.Logging;

namespace VMHelper.Example
{
    /// <summary>
    /// Reads the run logs of the folder given on the command line (log/VMM, where UtilService writes each task's log
    /// as Backup_&lt;task&gt;_&lt;time&gt;.log or Restore_&lt;task&gt;_&lt;time&gt;.log) through the backup and the restore
    /// parser, run reader and regression analyzer, and prints the runs, the builds and the readers' diagnostics.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var backup = BackupRunReader.Read(Lines(args[0], "Backup_*.log").Select(l => BackupLogParser.Parse(l.Item3, l.Item1, l.Item2)));
            foreach (var task in backup.Tasks)
            {
                Console.WriteLine("backup run " + task.RunId + " build " + task.BuildId + ": " + task.Result + " code " + task.Code + (task.InvalidLogContract ? " (invalid log)" : "") + ", " + task.Vms.Count + " VM(s)");
                foreach (var vm in task.Vms)
                    Console.WriteLine("  vm " + vm.VmUuid + ": " + vm.Status + " code " + vm.Code + " " + vm.FailureSignature);
            }
            var backupBuilds = BackupRegressionAnalyzer.Analyze(backup.VmRuns);
            foreach (var build in backupBuilds.Builds)
                Console.WriteLine("backup build " + build.BuildId + " case " + build.CaseId + ": " + build.Status + ", " + build.Runs.Count + " run(s)");
            foreach (var c in backupBuilds.Comparisons)
                Console.WriteLine("backup " + c.Previous.BuildId + " -> " + c.Current.BuildId + ": " + c.Verdict);
            foreach (var d in backup.Diagnostics)
                Console.WriteLine("backup log: " + d);

            var restore = RestoreRunReader.Read(Lines(args[0], "Restore_*.log").Select(l => RestoreLogParser.Parse(l.Item3, l.Item1, l.Item2)));
            foreach (var run in restore.Runs)
                Console.WriteLine("restore run " + run.RunId + " build " + run.BuildId + " case " + run.CaseId + ": " + run.Status + " code " + run.Code + " " + run.FailureSignature);
            var restoreBuilds = RestoreRegressionAnalyzer.Analyze(restore.Runs);
            foreach (var build in restoreBuilds.Builds)
                Console.WriteLine("restore build " + build.BuildId + " case " + build.CaseId + ": " + build.Status + ", " + build.Runs.Count + " run(s)");
            foreach (var c in restoreBuilds.Comparisons)
                Console.WriteLine("restore " + c.Previous.BuildId + " -> " + c.Current.BuildId + ": " + c.Verdict);
            foreach (var d in restore.Diagnostics)
                Console.WriteLine("restore log: " + d);
        }

        /// <summary>(file, line number, line) of each line of the folder's logs that match the pattern, file by file.</summary>
        static Tuple<string, int, string>[] Lines(string folder, string pattern)
        {
            return Directory.GetFiles(folder, pattern).OrderBy(f => f)
                .SelectMany(f => File.ReadAllLines(f).Select((line, i) => Tuple.Create(f, i + 1, line))).ToArray();
        }
    }
}
