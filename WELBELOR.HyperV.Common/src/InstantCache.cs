/*
 * Keeps a list of instant-VM records as one JSON array in a text file under the common application
 * data folder. Each record ties a VM and task to an iSCSI target, a mount point, a share and a
 * power state. Every method takes a static lock, reads the whole file, changes the list in memory
 * and rewrites the whole file, so threads in one process do not interleave; other processes are
 * not excluded. Writers return an empty string on success or when there is nothing to do, and an
 * error text otherwise.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WELBELOR.HyperV.Common
{
    public class InstantCache
    {
        /// <summary>
        /// Static, so one lock covers every instance and every method of this class within the
        /// process.
        /// </summary>
        private static object lockObj = new object();
        public string ServerIP { get; set; }
        public string TargetIQN { get; set; }
        public string MountPoint { get; set; }
        public string MountFile { get; set; }
       
        public int DiskNumber { get; set; }
        public string VmID { get; set; }

        public int TaskID { get; set; }

        public bool PowerOn { get; set; }

        public string iSCSiIP { get; set; }
        public int iSCSiPort { get; set; }
        public string SharePath { get; set; }
        public string ShareKey { get; set; }

        /// <summary>
        /// AddCache sets this to local time when it appends a new record.
        /// </summary>
        public DateTime CreateTime { get; set; }





        public static List<InstantCache> ListInstantVMs(bool reload = false)
        {
            lock (lockObj)
            {

                var dbFile = GetDbFile();
                // A missing file means no records yet and gives an empty list, as does a file
                // whose JSON is null; unreadable JSON throws to the caller.
                if (!File.Exists(dbFile)) return new List<InstantCache>();
                var strTasks = File.ReadAllText(dbFile);
                var tasks = JsonConvert.DeserializeObject<List<InstantCache>>(strTasks) ?? new List<InstantCache>();
                return tasks;
            }



        }
        public static string AddCache(InstantCache instant, string updateID = "")
        {
            try
            {
                var dbFile = GetDbFile();
                lock (lockObj)
                {
                    var tasks = new List<InstantCache>();
                    if (File.Exists(dbFile))
                    {
                        var strTasks = File.ReadAllText(dbFile);
                        tasks = JsonConvert.DeserializeObject<List<InstantCache>>(strTasks) ?? new List<InstantCache>();
                    }
                    try
                    {
                        // With updateID, only VmID and PowerOn change, on the first record whose
                        // VmID equals updateID exactly (case matters here, unlike the VmID
                        // removers); other fields stay. If no record matches, nothing is added,
                        // yet the file is still rewritten.
                        if (!string.IsNullOrEmpty(updateID))
                        {
                            var updateTask = tasks.Find(d => d.VmID == updateID);
                            if (updateTask != null)
                            {
                                updateTask.VmID = instant.VmID;
                                updateTask.PowerOn = instant.PowerOn;
                            }
                        }
                        else
                        {
                            // A plain add stamps CreateTime and appends without checking for a
                            // record with the same VmID or TargetIQN, so repeated adds pile up.
                            instant.CreateTime = DateTime.Now;
                            tasks.Add(instant);
                        }

                        var strContent = JsonConvert.SerializeObject(tasks);
                        // Opening with append set to false truncates the file, so the whole list
                        // is written back each time; WriteLine adds a trailing newline that the
                        // JSON reader ignores.
                        StreamWriter sw = new StreamWriter(dbFile, false);
                        sw.WriteLine(strContent);
                        sw.Close();
                    }
                    catch (Exception ex)
                    {
                        // Failures inside the lock come back with this prefix; failures while
                        // locating or reading the file come back as the bare message from the
                        // outer catch.
                        return "Add target to db failed:" + ex.Message;
                    }

                }
            }
            catch (Exception ex1)
            {
                return ex1.Message;
            }

            return "";
        }
        public static string RemoveCache(string targetIqn)
        {
            try
            {
                var dbFile = GetDbFile();
                lock (lockObj)
                {
                    var tasks = new List<InstantCache>();
                    if (!File.Exists(dbFile))
                    {
                        return "";
                    }
                    var strTasks = File.ReadAllText(dbFile);
                    tasks = JsonConvert.DeserializeObject<List<InstantCache>>(strTasks) ?? new List<InstantCache>();
                    try
                    {
                        // Matches TargetIQN exactly, case included, and removes only the first
                        // match; with no match the method returns without touching the file.
                        var removeTask = tasks.Find(d => d.TargetIQN == targetIqn);
                        if (removeTask == null) return "";

                        tasks.Remove(removeTask);
                        var strContent = JsonConvert.SerializeObject(tasks);
                        StreamWriter sw = new StreamWriter(dbFile, false);
                        sw.WriteLine(strContent);
                        sw.Close();
                    }
                    catch (Exception ex)
                    {
                        return "Add target to db failed:" + ex.Message;
                    }

                }
            }
            catch (Exception ex1)
            {
                return ex1.Message;
            }

            return "";
        }
        public static string RemoveCaches(List<InstantCache> rmVms)
        {
            // The records are reduced to their VmIDs and handed to the overload below; a null or
            // empty list does nothing.
            if (rmVms == null || rmVms.Count == 0) return "";
            return RemoveCaches(rmVms.Select(rm => rm.VmID).ToList());
        }
        public static string RemoveCaches(List<string> rmVmIDs)
        {
            if (rmVmIDs == null || rmVmIDs.Count == 0) return "";
            try
            {
                var dbFile = GetDbFile();
                lock (lockObj)
                {
                    var tasks = new List<InstantCache>();
                    if (!File.Exists(dbFile))
                    {
                        return "";
                    }
                    var strTasks = File.ReadAllText(dbFile);
                    tasks = JsonConvert.DeserializeObject<List<InstantCache>>(strTasks) ?? new List<InstantCache>();
                    try
                    {
                        // Each ID removes at most one record, the first whose VmID matches
                        // ignoring case. Example: stored VmIDs [A, a, B] with rmVmIDs [A] leave
                        // [a, B]. IDs with no match are skipped, and the file is rewritten even
                        // when none matched.
                        foreach (var rm in rmVmIDs)
                        {
                            var removeTask = tasks.Find(d => d.VmID.ToLower() == rm.ToLower());
                            if (removeTask == null) continue;
                            tasks.Remove(removeTask);
                        }

                        var strContent = JsonConvert.SerializeObject(tasks);
                        StreamWriter sw = new StreamWriter(dbFile, false);
                        sw.WriteLine(strContent);
                        sw.Close();
                    }
                    catch (Exception ex)
                    {
                        return "Add target to db failed:" + ex.Message;
                    }

                }
            }
            catch (Exception ex1)
            {
                return ex1.Message;
            }

            return "";
        }
        public static string RemoveCacheByVMId(string vmId)
        {
            // This method has no outer catch, so a failure to build the path or to read or parse
            // the file propagates to the caller.
            var dbFile = GetDbFile();
            lock (lockObj)
            {
                var tasks = new List<InstantCache>();
                if (!File.Exists(dbFile))
                {
                    return "";
                }
                var strTasks = File.ReadAllText(dbFile);
                tasks = JsonConvert.DeserializeObject<List<InstantCache>>(strTasks) ?? new List<InstantCache>();
                try
                {
                    // VmIDs are matched ignoring case; a stored record with a null VmID makes
                    // ToLower throw, and the catch below turns that into an error string.
                    var removeTask = tasks.Find(d => d.VmID.ToLower() == vmId.ToLower());
                    if (removeTask == null) return "";

                    tasks.Remove(removeTask);
                    var strContent = JsonConvert.SerializeObject(tasks);
                    StreamWriter sw = new StreamWriter(dbFile, false);
                    sw.WriteLine(strContent);
                    sw.Close();
                }
                catch (Exception ex)
                {
                    return "Add target to db failed:" + ex.Message;
                }

            }
            return "";
        }
        public static string RemoveCacheByTaskId(int taskID)
        {
            // A task ID of 0 is refused with an error text before the file is opened, so a record
            // stored with TaskID 0 cannot be removed this way.
            if (taskID == 0) return "task id not exists.";
            var dbFile = GetDbFile();
            lock (lockObj)
            {
                var tasks = new List<InstantCache>();
                if (!File.Exists(dbFile))
                {
                    return "";
                }
                var strTasks = File.ReadAllText(dbFile);
                tasks = JsonConvert.DeserializeObject<List<InstantCache>>(strTasks) ?? new List<InstantCache>();
                try
                {
                    // Only the first record with this TaskID is removed.
                    var removeTask = tasks.Find(d => d.TaskID == taskID);
                    if (removeTask == null) return "";

                    tasks.Remove(removeTask);
                    var strContent = JsonConvert.SerializeObject(tasks);
                    StreamWriter sw = new StreamWriter(dbFile, false);
                    sw.WriteLine(strContent);
                    sw.Close();
                }
                catch (Exception ex)
                {
                    return "Add target to db failed:" + ex.Message;
                }

            }
            return "";
        }

        public static string GetDbFile()
        {
            // The folder is created on first use, so callers get a path whose directory exists,
            // though the file itself may still be absent.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DORTAVIK Cyber Backup", "Data");
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            var dbFile = Path.Combine(path, "insIscsi.txt");
            return dbFile;
        }
        /// <summary>
        /// Returns null when the file is missing (no instant VM yet) or no VmID matches, ignoring case.
        /// </summary>
        public static InstantCache GetCache(string vmID)
        {
            var dbFile = GetDbFile();
            lock (lockObj)
            {
                var tasks = new List<InstantCache>();
                if (!File.Exists(dbFile)) return null;
                var strTasks = File.ReadAllText(dbFile);
                tasks = JsonConvert.DeserializeObject<List<InstantCache>>(strTasks) ?? new List<InstantCache>();
                try
                {
                    // The returned object is a fresh copy from the file, so changing it leaves the
                    // file as it is until a writer such as AddCache runs.
                    var retTask = tasks.Find(d => d.VmID.ToLower() == vmID.ToLower());
                    if (retTask == null) return null;
                    return retTask;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
    }
}
