/*
 * Declares SSH operations for restoring into an existing VM: a precheck, detaching disks with a
 * reload, three verification calls and deleting a disk by its descriptor path. Every call except
 * DeleteVirtualDisk takes the integer VM id and the disk list.
 */
using System.Collections.Generic;

namespace VMHelper.Restore
{
    public interface IEsxiExistVmRestoreSshClient
    {
        ExistVmRestoreSshPrecheckResult Precheck(int vmId, IList<ExistVmRestoreSshDisk> disks);
        RestoreSshResult DetachDisksAndReload(int vmId, IList<ExistVmRestoreSshDisk> disks, IList<string> retainedBootDevices);
        ExistVmRestoreSshVerifyResult VerifyDetached(int vmId, IList<ExistVmRestoreSshDisk> disks);
        ExistVmRestoreSshVerifyResult VerifyRequired(int vmId, IList<ExistVmRestoreSshDisk> disks);
        RestoreSshResult DeleteVirtualDisk(string descriptorPath);
        ExistVmRestoreSshVerifyResult Verify(int vmId, IList<ExistVmRestoreSshDisk> disks);
    }
}
