/*
 * Holds a target's image path, IQN, attached disk, share and user, initiators and removal flag.
 * Unlike TargetDB, it has no password, task id or instant flag.
 */
using System.Collections.Generic;

namespace ISCSIService
{
    public class ListTargetResponse
    {
        public string DevicePath { get; set; }

        public int DiskNumber { get; set; }

        public List<global::InitiatorEntity> Initiators { get; set; }

        public bool IsRemove { get; set; }

        public string Path { get; set; }

        public string SharePath { get; set; }

        public string TargetIQN { get; set; }

        public string UserName { get; set; }
    }
}
