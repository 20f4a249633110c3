/*
 * Describes a hard disk attached to a VM by controller type, number and location, with its file
 * path. InsHardDiskDrive keeps those fields and adds a second path, NewPath, alongside Path.
 */
using System;

namespace WELBELOR.HyperV.Common
{
    public class PSHardDiskDrive
    {
        public Guid VMId { get; set; }

        public string VMName { get; set; }

        public string ControllerType { get; set; }

        public int ControllerNumber { get; set; }

        public int ControllerLocation { get; set; }

        public int DiskNumber { get; set; }

        public string Path { get; set; }

        public string Name { get; set; }

    }

    public class InsHardDiskDrive : PSHardDiskDrive
    {
        public string NewPath { get; set; }
    }
}
