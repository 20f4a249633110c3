using System.Collections.Generic;

namespace VMM65
{
    public partial class InstantOperater
    {
        /// <summary>
        /// The instant recovery that UtilService starts for one VM: InstantMountMachine over the backup
        /// points (the disks come from the backup's own configuration).
        /// </summary>
        public int InstantRestoreVm(List<RESTORE_DISK> disks, List<string> listVerPaths, InstantRequest req)
        {
            string strVmFolder = "";
            return InstantMountMachine(req, listVerPaths, ref strVmFolder);
        }
    }
}
