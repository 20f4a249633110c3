/*
 * Collects the data for registering a VM: disk attachments, real disk paths, path mappings,
 * identity, generation, memory, cores, switch, snapshot path, VLAN id and whether snapshot disks
 * are registered.
 */
using System.Collections.Generic;

namespace WELBELOR.HyperV.Common
{
    public class RemoteRegVmEntity
    {
        /// <summary>
        /// The constructor creates no lists, so hardDisks, realDisks and PathMappings stay null
        /// until they are assigned.
        /// </summary>
        public RemoteRegVmEntity()
        {
        }

        public List<PSHardDiskDrive> hardDisks { get; set; } 

        public List<string> realDisks { get; set; } 

        public List<PathMapping> PathMappings { get; set; }

        public string VmID { get; set; }

        public string VmName { get; set; }

        public int Generation { get; set; }

        public long MemorySize { get; set; }
        public int CpuCores { get; set; }

        public string SwitchName { get; set; }

        public string SnapshotPath { get; set; }

        public int VLanID { get; set; }

        public bool RegSnapshotDisk { get; set; }
    }
}
