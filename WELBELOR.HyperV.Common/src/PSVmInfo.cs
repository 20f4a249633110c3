/*
 * Flat record of a virtual machine's state and settings: identifiers, host and configuration
 * locations, CPU usage, memory and processor figures, and status text. It has separate VMId and Id
 * Guids and separate VMName and Name strings, and nothing here keeps each pair in step. Value-type
 * fields such as the Guids, counts and CreationTime default to zero or Guid.Empty when not set.
 */
using System;

namespace WELBELOR.HyperV.Common
{
    public class PSVmInfo
    {

        public Guid VMId { get; set; }

        public string VMName { get; set; }

        public string ComputerName { get; set; }

        public string ConfigurationLocation { get; set; }

        public int CPUUsage { get; set; }

        public DateTime CreationTime { get; set; }

        public int Generation { get; set; }

        public Guid Id { get; set; }

        public bool IsClustered { get; set; }

        public bool IsDeleted { get; set; }

        public long MemoryAssigned { get; set; }

        public long MemoryMaximum { get; set; }

        public long MemoryStartup { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }

        public string PrimaryStatusDescription { get; set; }

        public long ProcessorCount { get; set; }

        public bool ResourceMeteringEnabled { get; set; }

        public string SnapshotFileLocation { get; set; }

        public string State { get; set; }

        public string Status { get; set; }

        public string Version { get; set; }
    }
}
