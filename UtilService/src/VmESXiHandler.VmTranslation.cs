/*
 * Copies engine-side VM and datastore records into the RPC.VM types the service returns, field by
 * field with no unit conversion. A VM's disk list is copied the same way, one VMDisk per engine
 * disk.
 */
using System.Collections.Generic;
using RPC.VM;
using VMM65;

namespace UtilService
{
    public partial class VmESXiHandler
    {
        /// <summary>
        /// The VM as the inventory and GetVMDetail send it. Its id is the "uuid_moref" form that GetVMDetail
        /// and the task items (StrRealUuid) name a VM by.
        /// </summary>
        private VMMachine TranslateVMMachine(CVirtualMachine vm)
        {
            VMMachine machine = new VMMachine();
            machine.StrUuid = vm.m_strRealUuid;
            machine.StrName = vm.m_strName;
            machine.StrNameFriendly = vm.m_strNameFriendly;
            machine.StrNameOS = vm.m_strNameOS;
            machine.ICpu = vm.m_iCpu;
            machine.ICpuCore = vm.m_iCpuCore;
            machine.IMemorySize = vm.m_iMemorySize;
            machine.LlSizeAlloc = vm.m_llSizeAlloc;
            machine.LlSizeReal = vm.m_llSizeReal;
            // VecDisks is always a new list, left empty when the VM has no disks, so callers need
            // no null check on it. A null m_listDisks would throw at the foreach.
            machine.VecDisks = new List<VMDisk>();
            foreach (CvDisk disk in vm.m_listDisks)
            {
                VMDisk d = new VMDisk();
                d.StrUuid = disk.m_strUuid;
                d.StrName = disk.m_strName;
                d.StrStoragePath = disk.m_strStoragePath;
                d.IChannel = disk.m_iChannel;
                d.LlSizeAlloc = disk.m_llSizeAlloc;
                d.LlSizeReal = disk.m_llSizeReal;
                machine.VecDisks.Add(d);
            }
            return machine;
        }

        /// <summary>
        /// The datastore's device name becomes StrName and its storage path becomes StrPath. The
        /// total and used sizes are passed on as the engine reports them.
        /// </summary>
        private VMHostStroage TranslateHostStroage(CvDatastore store)
        {
            VMHostStroage stroage = new VMHostStroage();
            stroage.StrName = store.m_strDevName;
            stroage.StrPath = store.m_strStoragePath;
            stroage.LlSizeTotal = store.m_llSizeTotal;
            stroage.LlSizeUsed = store.m_llSizeUsed;
            return stroage;
        }
    }
}
