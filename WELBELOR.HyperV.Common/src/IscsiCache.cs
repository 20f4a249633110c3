/*
 * Keeps a list of iSCSI portals as one JSON array in a text file under the common application data
 * folder. Each portal is an IP and port holding detail records that tie a target IQN and a task to
 * a key and a time. Every method first waits up to 30 seconds for a machine-wide named mutex, so
 * separate processes take turns. It then takes a static lock for threads within this process,
 * reads the whole file, changes the list and rewrites it. The add methods create or refresh a
 * detail under its portal; RemoveCache drops a detail, and the portal once it has none left.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace WELBELOR.HyperV.Common
{
    public class IscsiCacheDetail
    {
        /// <summary>
        /// A GUID string when the string-based AddCache creates the detail; the object-based
        /// AddCache matches details by it.
        /// </summary>
        public string KeyID { get; set; }
        public int TaskID { get; set; }
        public string TargetIQN { get; set; }
        /// <summary>
        /// Local time of the last add; adding the same detail again refreshes this value instead of
        /// adding a second record.
        /// </summary>
        public DateTime CreateTime { get; set; }
    }
    public class IscsiCache
    {
        public IscsiCache()
        {
            Details = new List<IscsiCacheDetail>();
        }
        /// <summary>
        /// Every method takes this lock inside the mutex, always in that order, so the two locks
        /// cannot deadlock against each other here.
        /// </summary>
        private static object lockObj = new object();
        public string iSCSiIP { get; set; }
        public int iSCSiPort { get; set; }
        public List<IscsiCacheDetail> Details { get; set; }
        public static List<IscsiCache> ListCaches(bool reload = false)
        {
            bool result = false;
            // The Global\ name prefix shares this mutex across all sessions on the machine, not
            // only the caller's.
            var mutex = new Mutex(false, @"Global\DortaVikISCSIPortalDb", out result);

            try
            {
                // A timed-out wait returns an empty list, the same as a missing file. An abandoned
                // mutex makes WaitOne throw, and the catch also returns an empty list, so callers
                // cannot tell a failure from having no data.
                if (mutex.WaitOne(TimeSpan.FromSeconds(30)))
                {
                    lock (lockObj)
                    {

                        var dbFile = GetDbFile();
                        if (!File.Exists(dbFile)) return new List<IscsiCache>();
                        var strTasks = File.ReadAllText(dbFile);
                        var tasks = JsonConvert.DeserializeObject<List<IscsiCache>>(strTasks) ?? new List<IscsiCache>();
                        return tasks;
                    }
                }
                return new List<IscsiCache>();
            }
            catch (Exception ex1)
            {
                return new List<IscsiCache>();
            }
            finally
            {
                try
                {
                    // ReleaseMutex throws when this thread does not hold the mutex, as after a
                    // timed-out wait, so that exception is swallowed.
                    mutex.ReleaseMutex();
                }
                catch { }
            }



        }
        public static string AddCache(IscsiCache instant)
        {
            bool result = false;
            var mutex = new Mutex(false, @"Global\DortaVikISCSIPortalDb", out result);

            try
            {
                var dbFile = GetDbFile();
                // On a timed-out wait nothing is written, and the method falls through to return
                // an empty string, the same as on success.
                if (mutex.WaitOne(TimeSpan.FromSeconds(30)))
                {
                    lock (lockObj)
                    {
                        var tasks = new List<IscsiCache>();
                        if (File.Exists(dbFile))
                        {
                            var strTasks = File.ReadAllText(dbFile);
                            tasks = JsonConvert.DeserializeObject<List<IscsiCache>>(strTasks) ?? new List<IscsiCache>();
                        }
                        try
                        {
                            // Portals match exactly on IP and port. A new portal is appended whole
                            // with all its details; for a known portal only Details[0] of the
                            // argument is used.
                            var queryCache = tasks.Find(ip => ip.iSCSiIP == instant.iSCSiIP && ip.iSCSiPort == instant.iSCSiPort);

                            if (queryCache == null)
                            {
                                tasks.Add(instant);
                            }
                            else
                            {
                                // An existing detail with the same KeyID gets the new CreateTime;
                                // otherwise the detail is appended. An argument with empty Details
                                // makes the index throw, and the catch turns that into an error
                                // string.
                                var queryDetail = queryCache.Details.Find(de => de.KeyID == instant.Details[0].KeyID);
                                if (queryDetail != null)
                                    queryDetail.CreateTime = instant.Details[0].CreateTime;
                                else
                                    queryCache.Details.Add(instant.Details[0]);
                            }


                            var strContent = JsonConvert.SerializeObject(tasks);
                            // Truncates the file and rewrites the whole updated list.
                            StreamWriter sw = new StreamWriter(dbFile, false);
                            sw.WriteLine(strContent);
                            sw.Close();
                        }
                        catch (Exception ex)
                        {
                            // Errors inside the lock return with this prefix; errors before it,
                            // such as creating the folder or an abandoned mutex, return the bare
                            // message from the outer catch.
                            return "Add target to db failed:" + ex.Message;
                        }

                    }
                }
            }
            catch (Exception ex1)
            {
                return ex1.Message;
            }
            finally
            {
                try
                {
                    mutex.ReleaseMutex();
                }
                catch { }
            }
            return "";
        }
        public static string AddCache(string iscsiSrvIP, int iscsiSrvPortal, string targetIqn, int taskId)
        {
            bool result = false;
            var mutex = new Mutex(false, @"Global\DortaVikISCSIPortalDb", out result);

            try
            {
                var dbFile = GetDbFile();
                if (mutex.WaitOne(TimeSpan.FromSeconds(30)))
                {
                    lock (lockObj)
                    {
                        var tasks = new List<IscsiCache>();
                        if (File.Exists(dbFile))
                        {
                            var strTasks = File.ReadAllText(dbFile);
                            tasks = JsonConvert.DeserializeObject<List<IscsiCache>>(strTasks) ?? new List<IscsiCache>();
                        }
                        try
                        {
                            // Example: a first call for portal P and target T creates P with one
                            // detail under a new GUID. A second call with the same T only
                            // refreshes CreateTime and keeps the first TaskID, while a different
                            // target is added as a second detail under P.
                            var queryCache = tasks.Find(ip => ip.iSCSiIP == iscsiSrvIP && ip.iSCSiPort == iscsiSrvPortal);

                            if (queryCache == null)
                            {
                                var ins = new IscsiCache();
                                ins.iSCSiIP = iscsiSrvIP;
                                ins.iSCSiPort = iscsiSrvPortal;
                                ins.Details.Add(new IscsiCacheDetail()
                                {
                                    KeyID = Guid.NewGuid().ToString(),
                                    TaskID = taskId,
                                    TargetIQN = targetIqn,
                                    CreateTime = DateTime.Now
                                });
                                tasks.Add(ins);
                            }
                            else
                            {
                                // This IQN match is exact, case included, whereas RemoveCache
                                // matches ignoring case.
                                var queryDetail = queryCache.Details.Find(de => de.TargetIQN == targetIqn);
                                if (queryDetail != null)
                                    queryDetail.CreateTime = DateTime.Now;
                                else
                                    queryCache.Details.Add(new IscsiCacheDetail()
                                    {
                                        KeyID = Guid.NewGuid().ToString(),
                                        TaskID = taskId,
                                        TargetIQN = targetIqn,
                                        CreateTime = DateTime.Now
                                    });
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
            }
            catch (Exception ex1)
            {
                return ex1.Message;
            }
            finally
            {
                try
                {
                    mutex.ReleaseMutex();
                }
                catch { }
            }
            return "";
        }
        public static string RemoveCache(string iscsiSrvIP, int iscsiSrvPortal, string targetIqn)
        {
            bool result = false;
            var mutex = new Mutex(false, @"Global\DortaVikISCSIPortalDb", out result);

            try
            {
                var dbFile = GetDbFile();
                if (mutex.WaitOne(TimeSpan.FromSeconds(30)))
                {
                    lock (lockObj)
                    {
                        var tasks = new List<IscsiCache>();
                        // With no file, or no matching portal, the method returns before anything
                        // is written.
                        if (!File.Exists(dbFile))
                        {
                            return "";
                        }
                        var strTasks = File.ReadAllText(dbFile);
                        tasks = JsonConvert.DeserializeObject<List<IscsiCache>>(strTasks) ?? new List<IscsiCache>();
                        try
                        {
                            var queryCache = tasks.Find(ip => ip.iSCSiIP == iscsiSrvIP && ip.iSCSiPort == iscsiSrvPortal);

                            if (queryCache == null)
                            {
                                return "";
                            }
                            // IQNs are compared ignoring case, and only the first matching detail
                            // is removed; a detail with a null TargetIQN makes ToLower throw into
                            // the catch below.
                            var removeDetail = queryCache.Details.Find(t => t.TargetIQN.ToLower() == targetIqn.ToLower());
                            if (removeDetail != null) queryCache.Details.Remove(removeDetail);

                            // A portal left with no details is dropped from the list; the file is
                            // rewritten even when no detail matched.
                            if (queryCache.Details.Count == 0) tasks.Remove(queryCache);
                            var strContent = JsonConvert.SerializeObject(tasks);
                            StreamWriter sw = new StreamWriter(dbFile, false);
                            sw.WriteLine(strContent);
                            sw.Close();
                            return queryCache.Details.ToString();

                        }
                        catch (Exception ex)
                        {
                            // Inner errors here carry an "Error:" prefix, unlike those of the add
                            // methods.
                            return "Error:Remove target to db failed:" + ex.Message;
                        }
                    }
                }
            }
            catch (Exception ex1)
            {
                return ex1.Message;
            }
            finally
            {
                try
                {
                    mutex.ReleaseMutex();
                }
                catch { }
            }
            return "";
        }
        public static string GetDbFile()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DORTAVIK Cyber Backup", "Data");
            // Uses the same folder as InstantCache but a separate file; the folder is created on
            // first use.
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            var dbFile = Path.Combine(path, "IscsiPortal.txt");
            return dbFile;
        }
    }
}
