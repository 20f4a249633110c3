namespace WELBELOR.HyperV.Common
{
    /// <summary>
    /// Free and total space of one partition, kept as double.
    /// </summary>
    public class HardDiskPartition
    {
        /// <summary>
        /// 可用空间
        /// </summary>
        public double FreeSpace { get; set; }
        /// <summary>
        /// 总空间
        /// </summary>
        public double SumSpace { get; set; }
        /// <summary>
        /// 分区名称
        /// </summary>
        public string PartitionName { get; set; }
        public string VolumeName { get; set; }

    }

  
}
