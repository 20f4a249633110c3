namespace WELBELOR.HyperV.Common
{
    /// <summary>
    /// A disk number and bus type, as reported by PowerShell.
    /// </summary>
    public class PSDiskInfo
    {

        public int Number { get; set; }

        public int DiskNumber { get; set; }
        /// <summary>
        /// SCSI,IDE,ISCSI
        /// </summary>
        public string BusType { get; set; }

        public string Location { get; set; }

        /// <summary>
        /// Physical path of the disk (MSFT_Disk Path).
        /// </summary>
        public string Path { get; set; }
    }
}
