namespace WELBELOR.HyperV.Common
{
    /// <summary>
    /// One file in a virtual disk chain, with the details needed to put scattered copies back in
    /// order.
    /// </summary>
    public class DiskChain
    {
        /// <summary>
        /// 全路径
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        ///父级全路径
        /// </summary>
        public string ParentPath { get; set; }
        /// <summary>
        /// 磁盘链中磁盘的排序（由于文件复制是随机的，可以根据此字段进行合并磁盘文件）
        /// </summary>
        public int Sort { get; set; }

        /// <summary>
        /// 磁盘的Index（取值范围0-49,因为是Int32的类型所以才有转化问题）
        /// </summary>
        public  int DiskIndex { get; set; }
        /// <summary>
        /// 文件大小
        /// </summary>
        public long FileSize { get; set; }
        /// <summary>
        /// 虚拟磁盘大小
        /// </summary>
        public long Size { get; set; }
        /// <summary>
        /// 磁盘的ID（C盘固定为此值：0-0-0-0-0，故障恢复根据取此值进行）
        /// </summary>
        public string DiskIdentifier { get; set; }
    }
}
