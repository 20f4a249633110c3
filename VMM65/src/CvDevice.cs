/*
 * Plain data holders describing a VM's devices and the VM-level settings that group them, with no
 * server calls and no logic beyond two formatted properties.
 */
using System;
using System.Collections.Generic;
using Vim25Api;

namespace VMM65
{
    public class CvDevice
    {
        public string ControllerType { get; set; }
        public string DeviceType { get; set; }
        public int BusNumber { get; set; }
        public int UnitNumber { get; set; }
        public string FileName { get; set; }
        public int Key { get; set; }
        public int OriKey { get; set; }

        public string virtualDev { get; set; }

        public bool IsNew { get; set; }
        public string FileNameNew { get; set; }


        /// <summary>
        /// Controller plus bus, e.g. ControllerType "scsi" with BusNumber 0 gives "scsi0".
        /// </summary>
        public string CtrlPrefix
        {
            get
            {
                return string.Format("{0}{1}", ControllerType, BusNumber);
            }
        }

        /// <summary>
        /// Adds the unit after a colon: bus 0 and unit 1 give "scsi0:1".
        /// </summary>
        public string DiskPrefix
        {
            get
            {
                return string.Format("{0}{1}:{2}", ControllerType, BusNumber, UnitNumber);
            }
        }

        public string DataStore { get; set; }

        public long DiskSize { get; set; }

        public string DiskName { get; set; }

        public string DiskFormat { get; set; }

        public string DiskType { get; set; }

        
    }

    public class CvDeviceContext
    {
        /// <summary>
        /// Both lists start empty, so callers can add to them without null checks.
        /// </summary>
        public CvDeviceContext()
        {
            Devices = new List<CvDevice>();
            Networks = new List<string>();
        }
        public int VmId { get; set; }
        public string VmName { get; set; }
        public string NetworkName { get; set; }
        public int Cpus { get; set; }
        public long Memory { get; set; }
        public List<CvDevice> Devices { get; set; }
        public List<string> Networks { get; set; }
    }
}
