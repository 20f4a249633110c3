/*
 * Stores a list of backup records as JSON in a history.bak file and loads it back.
 * GetBackupHistory returns the records ordered by Index, and SaveBackupHistory rewrites the whole
 * file from the list it is given. To add a record, a caller loads the full list, changes it and
 * saves it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;

namespace GARVEVAN.SshIns
{
    public class BackupTree
    {
        public BackupTree()
        {
            DiskNames = new List<string>();
            RestoreDiskNames = new List<string>();
        }

        public int Index { get; set; }
        public string SnapshotName { get; set; }
        public long SnapshotTime { get; set; }
        public List<string> DiskNames { get; set; }

        public string RestoreSnapshotName { get; set; }
        public List<string> RestoreDiskNames { get; set; }
        public string BackupType { get; set; }
        public string SaveDirectory { get; set; }

        public static List<BackupTree> GetBackupHistory(string fullPath)
        {
            var historys = new List<BackupTree>();
            var bakFile = fullPath;
            // fullPath is not an existing file, so it is taken as a directory. A leading backslash
            // picks a backslash separator, so \\host\share gives \\host\share\history.bak; any
            // other path gets a forward slash.
            if (!File.Exists(bakFile))
                bakFile = fullPath + (fullPath.StartsWith("\\") ? "\\history.bak" : "/history.bak");
            if (!File.Exists(bakFile))
                return historys;
            var text = File.ReadAllText(bakFile);
            // A missing file returns early above, and JSON null becomes an empty list, so callers
            // never receive null.
            historys = JsonConvert.DeserializeObject<List<BackupTree>>(text) ?? new List<BackupTree>();
            return historys.OrderBy(t => t.Index).ToList();
        }

        public static void SaveBackupHistory(string fullPath
            , List<BackupTree> bakHistory
            , bool append = true
            )
        {
            var bakFile = fullPath;
            // append only chooses the path: true treats fullPath as a directory holding
            // history.bak, and false treats it as the file itself. Either way the file is
            // overwritten, not extended.
            if (append)
                bakFile = fullPath + (fullPath.StartsWith("\\") ? "\\history.bak" : "/history.bak");
            var text = JsonConvert.SerializeObject(bakHistory);
            StreamWriter writer = new StreamWriter(bakFile, false);
            writer.Write(text);
            writer.Close();
        }
    }
}
