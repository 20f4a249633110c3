/*
 * Keeps a JSON record of instant-recovery virtual machines in ins.bak, in a fixed folder under the
 * common application data directory. Each method builds the same path, creates the folder if it is
 * absent, and touches the file only inside the shared static lock, so threads of this process do
 * not interleave reads and writes. SaveInstantRecoveryHistory adds one entry by rewriting the
 * whole list, while UpdateInstantRecoveryHistory replaces the file with the list given.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GARVEVAN.SshIns
{
    /// <summary>
    /// Holds a host address, credentials and port; an InstantVM uses it for both its VCenter and
    /// Esxi entries.
    /// </summary>
    public class VMSrvInfo
    {
        public VMSrvInfo()
        {
        }
        public string ServerIP { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }
    }

    public class InstantVM
    {
        /// <summary>
        /// All three file methods share this lock. It only orders threads within this process, not
        /// other processes that open the same file.
        /// </summary>
        public static object lockObj = new object();
        public InstantVM()
        {
            Links = new List<string>();
            Truths = new List<string>();
        }
        public string VmID { get; set; }
        public string VmUUID { get; set; }
        public string VmName { get; set; }
        public List<string> Links { get; set; }
        public List<string> Truths { get; set; }
        public long CreateTime { get; set; }
        public VMSrvInfo VCenter { get; set; }
        public VMSrvInfo Esxi { get; set; }

        public static List<InstantVM> GetInstantRecoveryHistory()
        {
            // The data sits under the common application data folder (ProgramData on Windows).
            var profilePathIns = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            var backupPath = profilePathIns + "\\DORTAVIK Cyber Backup\\Instant";
            var historys = new List<InstantVM>();
            var text = "";
            // The folder is created even on a read. Only the file read is locked; parsing happens
            // after the lock is released.
            lock (lockObj)
            {
                if (!Directory.Exists(backupPath))
                {
                    Directory.CreateDirectory(backupPath);
                }
                var bakFile = backupPath + "\\ins.bak";
                if (!File.Exists(bakFile))
                    return historys;
                text = File.ReadAllText(bakFile);
            }
            historys = JsonConvert.DeserializeObject<List<InstantVM>>(text) ?? new List<InstantVM>();
            // Entries come back oldest first by CreateTime, and JSON null gives an empty list.
            return historys.OrderBy(t => t.CreateTime).ToList();
        }

        public static void SaveInstantRecoveryHistory(InstantVM insVm
            , bool append = true
            )
        {
            var profilePathIns = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            var backupPath = profilePathIns + "\\DORTAVIK Cyber Backup\\Instant";
            var historys = new List<InstantVM>();
            var bakFile = backupPath + "\\ins.bak";
            lock (lockObj)
            {
                if (!Directory.Exists(backupPath))
                {
                    Directory.CreateDirectory(backupPath);
                }
                // The read-modify-write stays inside the lock. Otherwise two concurrent saves
                // could each read the old list and drop the other's entry.
                if (File.Exists(bakFile))
                {
                    var oldText = File.ReadAllText(bakFile);
                    historys = JsonConvert.DeserializeObject<List<InstantVM>>(oldText) ?? new List<InstantVM>();
                }
                historys.Add(insVm);
                var text = JsonConvert.SerializeObject(historys);
                StreamWriter writer = new StreamWriter(bakFile, false);
                writer.Write(text);
                writer.Close();
            }
        }

        public static void UpdateInstantRecoveryHistory(List<InstantVM> instantVMs
            )
        {
            var profilePathIns = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            var backupPath = profilePathIns + "\\DORTAVIK Cyber Backup\\Instant";
            var historys = new List<InstantVM>();
            var bakFile = backupPath + "\\ins.bak";
            lock (lockObj)
            {
                if (!Directory.Exists(backupPath))
                {
                    Directory.CreateDirectory(backupPath);
                }
                // The file becomes exactly instantVMs, with no merge or reordering; an empty list
                // writes an empty JSON array.
                var text = JsonConvert.SerializeObject(instantVMs);
                StreamWriter writer = new StreamWriter(bakFile, false);
                writer.Write(text);
                writer.Close();
            }
        }
    }
}
