/*
 * Holds a host's default folders for virtual hard disks and virtual machines, and its fully
 * qualified domain name.
 */
namespace WELBELOR.HyperV.Common
{
    public class PSHost
    {
        public string VirtualHardDiskPath { get; set; }

        public string VirtualMachinePath { get; set; }

        public string FullQualifiedDomaiName { get; set; }
    }
}
