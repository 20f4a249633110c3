using WELBELOR.HyperV.Common;

namespace WELBELOR.HyperV.API
{
    /// <summary>
    /// Export for StorageVersion.V1 stores (old Windows Server hosts): the same export as V4, but each backup point
    /// is a folder "&lt;BackupTime&gt; FULL|INCR" under the backup path instead of a VHDX image; VmRestorerV4 reads it.
    /// </summary>
    public class VmExporterV3 : VmExporterV4, IVmExporter
    {
        public VmExporterV3(BackupContext context, HyperVManager mgr)
            : base(context, mgr)
        {
            ImageStore = false;
        }
    }
}
