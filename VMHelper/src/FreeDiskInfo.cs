/*
 * Holds one virtual disk's name, UUID, adapter type as both a numeric ID and text, disk type,
 * size, and its bus and unit numbers.
 */
namespace VMHelper
{
    public class FreeDiskInfo
    {
        public string DiskName { get; set; }
        public string UUID { get; set; }

        public int AdapterTypeID { get; set; }
        /// <summary>
        /// 磁盘类型 有 20->lsiLogic; 18->ide 3->busLogic 1->scsi .....
        /// </summary>
        public string AdapterType { get; set; }
        public string DiskType { get; set; }
        public long Size { get; set; }
        public int BusNumber { get; set; }
        public int UnitNumber { get; set; }
    }
}
