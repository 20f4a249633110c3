/*
 * Property holders for a VM's sizing and network data; WmiHelper fills VmConfig's memory,
 * processor, MAC and IP fields from Msvm settings.
 */
using System;

namespace CInvokeHY
{
     public class PSVmSampleInfo
    {
        public long MemoryAssigned { get; set; }

        public long MemoryMaximum { get; set; }

        public long MemoryStartup { get; set; }

        public long ProcessorCount { get; set; }
    }

    public class VmConfig:PSVmSampleInfo
    {
        public String MacAddress { get; set; }

        public String IpAddress { get; set; }
    }
}
