using System.Collections;
using System.Collections.Generic;
using Vim25Api;

namespace VMM65
{
    public partial class VhdOperater
    {
        // The DES key and IV of the stored storage credentials (the same 8 zero bytes as the
        // transfer server's UtilMonitor), and the lock that serialises their database writes.
        private static readonly byte[] desKey = new byte[8];
        private static readonly byte[] desIV = new byte[8];
        private static readonly object lockDb = new object();

        // The backup-config and change-area helpers are InstantOperater's (InstantOperater.14); they
        // run on an InstantOperater over this operator's host, and a failure is copied to m_ErrorInfo.
        private bool KeepError(InstantOperater helper, bool ok)
        {
            if (!ok)
            {
                CErrorInfo e = helper.GetErrorInfo();
                m_ErrorInfo.SetErrorInfo(e.GetErrorCode(), e.GetErrorType(), e.GetErrorInfo());
            }
            return ok;
        }

        public bool ReadVmCongfigInfo(string filename, ref VirtualMachineConfigInfo info)
        {
            var helper = new InstantOperater(m_svrUtil, esxi);
            return KeepError(helper, helper.ReadVmCongfigInfo(filename, ref info));
        }

        private bool GetLastChangeIdTable(string strConfigpath, ref Hashtable table, bool iscsi = false)
        {
            var helper = new InstantOperater(m_svrUtil, esxi);
            return KeepError(helper, helper.GetLastChangeIdTable(strConfigpath, ref table, iscsi));
        }

        private bool SaveChangeAreas(string strfilename, ArrayList lstChangeExtent, bool isFirst)
        {
            var helper = new InstantOperater(m_svrUtil, esxi);
            return KeepError(helper, helper.SaveChangeAreas(strfilename, lstChangeExtent, isFirst));
        }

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
