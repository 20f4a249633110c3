/*
 * Data records serialized into the JSON returned by the exported functions: host storage, VM
 * disks, the detail response and its request, plus a partition description.
 */
using System;

namespace CInvokeHY
{
    /// <summary>
    /// Sizes are copied unchanged from HostStorage.SizeTotal and SizeUsed.
    /// </summary>
    public class VMHostStorage
    {
        public string StrName { get; set; }
        public string StrPath { get; set; }
        public Int64 LlSizeTotal { get; set; }
        public Int64 LlSizeUsed { get; set; }
    }


    public class VMDisk
    {
        public string StrUuid { get; set; }
        public string StrName { get; set; }
        public string StrStoragePath { get; set; }
        public int IChannel { get; set; }
        public Int64 LlSizeAlloc { get; set; }
        public Int64 LlSizeReal { get; set; }
    }

    /// <summary>
    /// VmDetail stays null on every error path, so in that case only the Header carries
    /// information.
    /// </summary>
    class ResponseGetVMDetail
    {
        public RpcHeader Header { get; set; }
        public VMMachine VmDetail { get; set; }
    }

    /// <summary>
    /// GetVMDetail fills the IP, empty credentials and the VM id, so IPort stays 0.
    /// </summary>
    public class GetVMDetailFromVHost
    {
        public string StrIP { get; set; }
        public int IPort { get; set; }
        public int IType { get; set; }
        public string StrUserName { get; set; }
        public string StrPassword { get; set; }
        public string StrUuidVM { get; set; }
    }

    public class HardDiskPartition
    {
        public double FreeSpace { get; set; }     //卷剩余存储量
        public double SumSpace { get; set; }      //卷存储总量
        public string PartitionName { get; set; }  //分区名称 如：c/d
        public string VolumeName { get; set; }     //卷名
    }
}
