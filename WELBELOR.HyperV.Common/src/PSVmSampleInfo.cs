/*
 * Minimal VM sizing (assigned, maximum and startup memory, and processor count), used as the base
 * that VmConfig extends.
 */
namespace WELBELOR.HyperV.Common
{
    public class PSVmSampleInfo
    {

        public long MemoryAssigned { get; set; }

        public long MemoryMaximum { get; set; }

        public long MemoryStartup { get; set; }

        public long ProcessorCount { get; set; }
    }
}
