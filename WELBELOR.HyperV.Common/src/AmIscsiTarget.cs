/*
 * Holds one iSCSI target's path, IQN, disk number and device path, plus a removal flag.
 */
namespace WELBELOR.HyperV.Common
{
    public class AmIscsiTarget
    {
        public string Path { get; set; }
        public string TargetIQN { get; set; }
        public int DiskNumber { get; set; }
        public string DevicePath { get; set; }

        public bool IsRemove { get;  set; }

    }
}
