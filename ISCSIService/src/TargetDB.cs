using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using AddTargetRequest = WELBELOR.HyperV.Common.AddTargetReq;

namespace ISCSIService
{
    /// <summary>
    /// A target the service serves. The targets are saved in TargetDB.json beside the service, so that they come
    /// back after a restart.
    /// </summary>
    public class TargetDB
    {
        private static readonly string dbFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TargetDB.json");
        private static readonly object lockDB = new object();

        /// <summary>
        /// The image file the target serves.
        /// </summary>
        public string Path { get; set; }

        public string TargetIQN { get; set; }

        /// <summary>
        /// Physical path of the disk the image is attached as.
        /// </summary>
        public string DevicePath { get; set; }

        public int DiskNumber { get; set; }

        public string SharePath { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public int iTaskID { get; set; }

        /// <summary>
        /// An instant-recovery target: it is loaded again at start, the others are dropped with their image.
        /// </summary>
        public bool IsInstant { get; set; }

        /// <summary>
        /// Removing the target did not finish.
        /// </summary>
        public bool IsRemove { get; set; }

        public List<InitiatorEntity> Initiators { get; set; } = new List<InitiatorEntity>();

        /// <summary>
        /// The request that mounts the image again, with its share.
        /// </summary>
        public AddTargetRequest GetInput()
        {
            return new AddTargetRequest() { Path = Path, BaseSharePath = SharePath, UserName = UserName, Password = Password, iTaskID = iTaskID };
        }

        /// <summary>
        /// The saved targets; without all, those not being removed.
        /// </summary>
        public static List<TargetDB> ListTargets(bool all)
        {
            lock (lockDB)
            {
                List<TargetDB> targets = null;
                if (File.Exists(dbFile))
                {
                    targets = JsonConvert.DeserializeObject<List<TargetDB>>(File.ReadAllText(dbFile));
                }
                if (targets == null)
                {
                    targets = new List<TargetDB>();
                }
                if (!all)
                {
                    targets.RemoveAll(t => t.IsRemove);
                }
                return targets;
            }
        }

        public static void SaveTarget(List<TargetDB> targets)
        {
            lock (lockDB)
            {
                File.WriteAllText(dbFile, JsonConvert.SerializeObject(targets, Formatting.Indented));
            }
        }

        /// <summary>
        /// Saves a new target; "" when saved, else the reason.
        /// </summary>
        public static string AddTarget(TargetDB target)
        {
            try
            {
                lock (lockDB)
                {
                    List<TargetDB> targets = ListTargets(true);
                    if (targets.Exists(t => t.TargetIQN == target.TargetIQN))
                    {
                        return "target " + target.TargetIQN + " exists.";
                    }
                    targets.Add(target);
                    SaveTarget(targets);
                }
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public static void RemoveTarget(string targetIQN)
        {
            lock (lockDB)
            {
                List<TargetDB> targets = ListTargets(true);
                if (targets.RemoveAll(t => t.TargetIQN == targetIQN) > 0)
                {
                    SaveTarget(targets);
                }
            }
        }
    }
}
