/*
 * Restores backup data into a virtual machine that a provisioning lease has already produced,
 * along with the vSphere property readers, argument builders and file helpers that this path and
 * its neighbours use. RestoreProvisionedVm checks the lease and a ready execution plan, applies
 * the plan's NVRAM decision, binds the VM's current disks to the resolved hardware plan, turns
 * that binding into per-disk transfer parameters, and runs the disk transfer through StartBackup.
 * It then strips ddb.deletable entries from each target disk descriptor with ModifyDDB, and
 * re-reads and re-binds the devices to confirm the result. Progress goes into the shared
 * m_iProgress field and out through m_callBack, and failure text is read back from m_ErrorInfo
 * after calls that report errors. Remote file transfers go through ExecuteRestoreHttpTransfer, so
 * each one is logged once with its duration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vim25Api;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Threading;
using System.IO.Pipes;
using System.Diagnostics;
using System.Collections;
using System.Management.Automation;
namespace VMM65
{
    /// <summary>
    /// 2015-03-31
    /// 裸金属磁盘备份操作
    /// </summary>
    public partial class VhdOperater
    {
        /// <summary>
        /// Returns a result object for every expected failure instead of throwing, but
        /// GetRequiredVmConfig and GetRequiredVmDevices throw InvalidOperationException when
        /// vSphere returns no usable property, and nothing here catches that. Cancellation is
        /// checked only between stages: at entry, before the disk transfer and after it. A transfer
        /// that has started is not interrupted by the token.
        /// </summary>
        private VmRestoreOperationResult RestoreProvisionedVm(
            VmRestoreProvisioningLease lease,
            VmRestoreExecutionPlan plan,
            string strThumbprint,
            string strNasPath,
            string strUserName,
            string strPW,
            string strSubUuid,
            bool isFreeESXi,
            System.Threading.CancellationToken cancellationToken)
        {
            // A lease without a VM cannot be restored into, so the method stops before touching
            // the plan or any remote state.
            if (lease == null || lease.VirtualMachine == null)
            {
                return VmRestoreOperationResult.Failed(4223, "provisioning lease does not contain a virtual machine");
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return VmRestoreOperationResult.Cancelled();
            }
            // Short-circuiting keeps this null-safe. When plan is null, the negated group is
            // already true, so plan.Source.Files is never read. When the group is false, plan and
            // plan.Source are known to be non-null.
            if (!(plan != null && plan.State == VmRestoreExecutionPlanState.Ready && plan.Source != null)
                || plan.Source.Files == null)
            {
                return VmRestoreOperationResult.Failed(VdpErrorCode.HYPERVISOR_RESTORE_VM_CFG, "restore execution plan is not ready");
            }

            // The disk source catalog is passed unchanged to the data plan builder later. Checking
            // it here lets a missing catalog fail before any NVRAM upload or progress report.
            var diskSources = plan.Source.DiskSources;
            if (diskSources == null)
            {
                return VmRestoreOperationResult.Failed(
                    VdpErrorCode.HYPERVISOR_RESTORE_VM_CFG,
                    "validated restore disk source catalog is missing");
            }

            // The resolved hardware plan is used twice: for the binding before the transfer and
            // for the final validation binding. Both checks therefore compare against the same
            // expected disk layout.
            ResolvedVmRestoreHardwarePlan resolvedPlan = plan.RequireResolvedHardwarePlan();
            VMHelper.Restore.RestoreV3LogContext context = plan.LogContext;
            // Falls back to the folder that holds the source VMX file when no explicit restore
            // root was recorded. If both are blank, the restore cannot locate its disk images and
            // fails here.
            string restoreRoot = plan.Source.Files.RestoreRootPath;
            if (string.IsNullOrWhiteSpace(restoreRoot))
            {
                restoreRoot = System.IO.Path.GetDirectoryName(plan.Source.Files.VmxPath);
            }
            if (string.IsNullOrWhiteSpace(restoreRoot))
            {
                return VmRestoreOperationResult.Failed(VdpErrorCode.HYPERVISOR_RESTORE_VM_CFG, "restore source root is unavailable");
            }

            CLog.WriteLine(VMHelper.Restore.RestoreStageLog.Format(
                "vm-create-or-register",
                "success",
                0,
                "nvram-decision",
                null,
                "action=" + plan.NvramAction),
                "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\vhd\\VhdOperater.cs",
                12670);

            var virtualMachine = lease.VirtualMachine;
            string nvram = plan.Source.Files.NvramPath;
            // The Fail decision is recorded as the failure step before returning, so the task log
            // names the NVRAM stage instead of a generic configuration error.
            if (plan.NvramAction == VmRestoreNvramAction.Fail)
            {
                CFunLog.SetFailureStep(VMHelper.Restore.RestoreStageLog.Create(
                    "vm-create-or-register",
                    "failed",
                    VdpErrorCode.HYPERVISOR_RESTORE_VM_CFG,
                    "nvram-restore",
                    null,
                    "NVRAM compatibility decision rejected the restore"));
                return VmRestoreOperationResult.Failed(VdpErrorCode.HYPERVISOR_RESTORE_VM_CFG, "NVRAM compatibility decision rejected the restore");
            }

            // Timed across the whole NVRAM branch, so the completion log below also reports a
            // duration when the step is skipped.
            var nvramStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // With Regenerate, the source NVRAM is deliberately not uploaded. With any other
            // non-failing action, an upload happens only when the plan carries a non-blank NVRAM
            // path.
            if (plan.NvramAction == VmRestoreNvramAction.Regenerate)
            {
                CLog.WriteLine(
                    VMHelper.Restore.RestoreStageLog.Format(
                        "vm-create-or-register",
                        "skipped",
                        0,
                        "nvram-restore",
                        null,
                        "source NVRAM regeneration selected"),
                    "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\vhd\\VhdOperater.cs",
                    12694);
            }
            else if (!string.IsNullOrWhiteSpace(nvram))
            {
                Vim25Api.VirtualMachineConfigInfo config = GetRequiredVmConfig(virtualMachine);
                // The NVRAM file is placed next to the target VM's VMX, so a target without a VMX
                // path has no destination for it.
                if (config.files == null || string.IsNullOrWhiteSpace(config.files.vmPathName))
                {
                    return VmRestoreOperationResult.Failed(VdpErrorCode.HYPERVISOR_RESTORE_VM_CFG, "target VM configuration has no VMX path for NVRAM restore");
                }
                VMHelper.Restore.RestoreV3EventContext nvramEvent =
                    new VMHelper.Restore.RestoreV3EventContext(
                        context == null ? (int?)null : context.TaskId,
                        "nvram-upload",
                        null);
                // On free ESXi, null is passed instead of the plan's vSphere placement, so
                // RestoreExistVmNvram receives no placement information for that host type.
                int nvramResult = RestoreExistVmNvram(
                    nvram,
                    config.files.vmPathName,
                    isFreeESXi ? null : plan.Target.VspherePlacement,
                    context,
                    nvramEvent);
                // Any code other than BACKUP_SUCCEED is returned as the failure code, with
                // m_ErrorInfo's text when it has one and a fixed message otherwise.
                if (nvramResult != VdpErrorCode.BACKUP_SUCCEED)
                {
                    return VmRestoreOperationResult.Failed(
                        nvramResult,
                        string.IsNullOrEmpty(m_ErrorInfo.GetErrorInfo())
                            ? "NVRAM restore failed"
                            : m_ErrorInfo.GetErrorInfo());
                }
            }
            nvramStopwatch.Stop();
            CLog.WriteLine(
                VMHelper.Restore.RestoreStageLog.Completed(
                    "vm-create-or-register",
                    "nvram-restore",
                    null,
                    plan.NvramAction == VmRestoreNvramAction.Regenerate || string.IsNullOrWhiteSpace(nvram)
                        ? "skipped"
                        : "success",
                    0,
                    nvramStopwatch.ElapsedMilliseconds,
                    new[] { VMHelper.Logging.V3LogField.Value("action", plan.NvramAction) },
                    null).ToString(),
                "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\vhd\\VhdOperater.cs",
                12733);
            // Progress grows by 5 whether NVRAM was uploaded or skipped. The callback, when
            // present, receives the running total for this sub-task.
            m_iProgress += 5;
            if (m_callBack != null)
            {
                m_callBack.SetTaskItemCompletedSize(m_iTaskId, strSubUuid, m_iProgress);
            }

            var deviceOnlyDiskConfiguration =
                GetRequiredVmDevices(virtualMachine);
            // Maps each non-disk device key to an adapter type code from GetRestoreAdapterType.
            // The Hashtable indexer overwrites on a repeated key, so the dictionary built from it
            // below cannot hit a duplicate-key error.
            var controllerAdapterTypes = new Hashtable();
            foreach (var device in deviceOnlyDiskConfiguration)
            {
                if (!(device is VirtualDisk))
                {
                    controllerAdapterTypes[device.key] = GetRestoreAdapterType(device);
                }
            }
            // Converts the Hashtable into a typed int-to-int dictionary for the data plan builder.
            // The casts assume every key and value stored above is an int.
            var deviceKeyControllerTypes = controllerAdapterTypes.Cast<DictionaryEntry>()
                .ToDictionary(
                    entry => (int)entry.Key,
                    entry => (int)entry.Value);
            // Matches the disks that exist on the target VM to the disks in the resolved plan
            // before any data moves. A mismatch is recorded under the disk-binding step and stops
            // the restore.
            VmRestoreDiskBindingResult preVerificationBinding =
                new VmRestoreDiskBinder().Bind(
                    resolvedPlan,
                    deviceOnlyDiskConfiguration);
            if (!preVerificationBinding.Success)
            {
                CFunLog.SetFailureStep(VMHelper.Restore.RestoreStageLog.Create(
                    "disk-binding",
                    "failed",
                    VdpErrorCode.HYPERVISOR_RESTORE_VM_CFG,
                    "disk-binding",
                    null,
                    preVerificationBinding.Message));
                return VmRestoreOperationResult.Failed(
                    VdpErrorCode.HYPERVISOR_RESTORE_VM_CFG,
                    preVerificationBinding.Message);
            }

            // Combines the bindings, controller adapter types, restore root and source catalog
            // into per-disk transfer entries. On failure the builder's error code and message are
            // joined into one string for the result.
            VmRestoreDiskDataPlanResult dataPlan = new VmRestoreDiskDataPlanBuilder(null).Build(
                preVerificationBinding.Bindings,
                deviceKeyControllerTypes,
                restoreRoot,
                diskSources);
            if (!dataPlan.Success)
            {
                CFunLog.SetFailureStep(VMHelper.Restore.RestoreStageLog.Create(
                    "disk-binding",
                    "failed",
                    VdpErrorCode.HYPERVISOR_RESTORE_VM_CFG,
                    "disk-binding",
                    null,
                    dataPlan.ErrorMessage));
                return VmRestoreOperationResult.Failed(
                    VdpErrorCode.HYPERVISOR_RESTORE_VM_CFG,
                    dataPlan.ErrorCode + ": " + dataPlan.ErrorMessage);
            }
            // Each planned disk becomes a BACKUP_DISK_PARAM carrying its index, size in sectors,
            // uuid, adapter type, source filename and destination name. The change area length is
            // fixed at 0, and the list order follows dataPlan.Disks.
            ArrayList disks = new ArrayList(
                dataPlan.Disks.Select(item => new VDDKWrapper.BACKUP_DISK_PARAM
                {
                    index = item.Index,
                    total_sectors = item.TotalSectors,
                    changearealength = 0,
                    uuid = item.Uuid,
                    adapterType = item.AdapterType,
                    filename = item.Filename,
                    desname = item.DestinationName
                }).ToArray());
            // Copied with a case-insensitive comparer, so disk paths that differ only in letter
            // case share one entry. ModifyDDB iterates only the keys of this dictionary, as remote
            // disk paths.
            Dictionary<string, string> diskUUIds = new Dictionary<string, string>(dataPlan.TargetDiskUuids, StringComparer.OrdinalIgnoreCase);
            CLog.WriteLine(
                VMHelper.Restore.RestoreStageLog.Completed(
                    "disk-binding",
                    "disk-binding",
                    null,
                    "success",
                    0,
                    null,
                    new[]
                    {
                        VMHelper.Logging.V3LogField.Value("plannedDiskCount", resolvedPlan.Disks.Count),
                        VMHelper.Logging.V3LogField.Value(
                            "actualDiskCount",
                            deviceOnlyDiskConfiguration.OfType<VirtualDisk>().Count()),
                        VMHelper.Logging.V3LogField.Value("boundDiskCount", preVerificationBinding.Bindings.Count)
                    },
                    null).ToString(),
                "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\vhd\\VhdOperater.cs",
                12819);

            //Update download Progress
            m_iProgress += 5;
            // Besides the item progress, the loopback restore action is reset to 0 so the transfer
            // stage starts its own progress from zero.
            if (m_callBack != null)
            {
                m_callBack.SetTaskItemCompletedSize(m_iTaskId, strSubUuid, m_iProgress);
                m_callBack.SetTaskActionProgress((RPC.CMN.emVMTaskAction.VDDK_LOOPBACK_RESTORE), 0);
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return VmRestoreOperationResult.Cancelled();
            }

            // Starts from the common backup argument set with task mode, backup mode and version
            // all set to 1 and the restore root as destination. Several fields are then
            // overwritten below for this restore.
            VDDKWrapper.EXECUTE_PARAM args = GetBackupArgusment(1, 1, 1, "", "", strThumbprint, "",
                restoreRoot, disks);
            string restoreBitmapPath = System.IO.Path.Combine(restoreRoot, "change1.aci");
            // Joining a file name to restoreRoot and taking its directory again yields the root
            // with a single trailing backslash. For example, X:\restore\vm1 becomes
            // X:\restore\vm1\.
            args.strbackupLocalFile = System.IO.Path.GetDirectoryName(restoreBitmapPath) + "\\";
            args.strbackupUser = strUserName;
            args.strbackupPW = strPW;
            args.iBackupMode = 9;
            args.desSpapSpec = "";
            // Names the target VM by its managed object reference value in the moref= form, the
            // same form GetRestoreArgusment uses for vmxSpec.
            args.desVmxSpec = "moref=" + virtualMachine.GetMor().Value;

            // A fresh ClearEntity is created per call, and its diskPercent and startPercent are
            // handed to StartBackup for this transfer.
            clearEntity = new ClearEntity();

            // Planned size in bytes for the log, using 512-byte sectors. For example, 2,097,152
            // sectors gives 1,073,741,824 bytes. The long literal keeps the multiplication in
            // 64-bit arithmetic.
            long plannedTotalBytes = dataPlan.Disks.Sum(item => item.TotalSectors * 512L);
            var diskTransferStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // A return of 0 means success. Any other value is used as the failure code, and
            // m_ErrorInfo supplies the message when it has one.
            int iRst = StartBackup(virtualMachine, args, strNasPath, strUserName, strPW, m_callBack, isFreeESXi, clearEntity.diskPercent, clearEntity.startPercent);
            diskTransferStopwatch.Stop();
            CLog.WriteLine(
                VMHelper.Restore.RestoreStageLog.Completed(
                    "disk-transfer",
                    "disk-transfer",
                    "CVDDkOperater.Execute",
                    iRst == 0 ? "success" : "failed",
                    iRst,
                    diskTransferStopwatch.ElapsedMilliseconds,
                    new[]
                    {
                        VMHelper.Logging.V3LogField.Value("diskCount", dataPlan.Disks.Count),
                        VMHelper.Logging.V3LogField.Value("bytes", plannedTotalBytes)
                    },
                    iRst == 0 ? null : m_ErrorInfo.GetErrorInfo()).ToString(),
                "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\vhd\\VhdOperater.cs",
                12883);
            if (iRst != 0)
            {
                // Records the return code with every argument masked except isFreeESXi, so
                // credentials and paths do not reach this record.
                CFunLog.RecordReturn("RestoreProvisionedVm", iRst, CFunLog.Args(CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, isFreeESXi, CFunLog.Mask, CFunLog.Mask));
                return VmRestoreOperationResult.Failed(
                    iRst,
                    string.IsNullOrEmpty(m_ErrorInfo.GetErrorInfo())
                        ? "virtual disk restore failed"
                        : m_ErrorInfo.GetErrorInfo());
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return VmRestoreOperationResult.Cancelled();
            }

            // Runs only after a successful, uncancelled transfer. It edits the descriptor of every
            // target disk through the esxi field's connection before the final check reads the
            // devices again.
            ModifyDDB(diskUUIds, esxi);
            var finalDeviceOnlyDiskConfiguration =
                GetRequiredVmDevices(virtualMachine);
            // Re-binds against the same resolved plan using a freshly read device list, so the
            // restore reports success only if the VM still matches the plan after the transfer and
            // descriptor edits.
            VmRestoreDiskBindingResult finalBinding =
                new VmRestoreDiskBinder().Bind(
                    resolvedPlan,
                    finalDeviceOnlyDiskConfiguration);
            if (!finalBinding.Success)
            {
                CFunLog.SetFailureStep(VMHelper.Restore.RestoreStageLog.Create(
                    "vm-create-or-register",
                    "failed",
                    VdpErrorCode.HYPERVISOR_RESTORE_VM_CFG,
                    "configuration-validate",
                    null,
                    finalBinding.Message));
                return VmRestoreOperationResult.Failed(
                    VdpErrorCode.HYPERVISOR_RESTORE_VM_CFG,
                    finalBinding.Message);
            }
            CLog.WriteLine(
                VMHelper.Restore.RestoreStageLog.Completed(
                    "vm-create-or-register",
                    "configuration-validate",
                    null,
                    "success",
                    0,
                    null,
                    new[]
                    {
                        VMHelper.Logging.V3LogField.Value("plannedDiskCount", resolvedPlan.Disks.Count),
                        VMHelper.Logging.V3LogField.Value(
                            "actualDiskCount",
                            finalDeviceOnlyDiskConfiguration.OfType<VirtualDisk>().Count()),
                        VMHelper.Logging.V3LogField.Value("boundDiskCount", finalBinding.Bindings.Count)
                    },
                    null).ToString(),
                "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\vhd\\VhdOperater.cs",
                12942);
            return VmRestoreOperationResult.Succeeded();
        }

        /// <summary>
        /// Reads only the config property of the VM. Any answer other than exactly one object with
        /// exactly one property, or a value of another type, throws instead of returning null.
        /// </summary>
        private Vim25Api.VirtualMachineConfigInfo GetRequiredVmConfig(CVirtualMachine virtualMachine)
        {
            Vim25Api.ObjectContent[] ocs = m_svrUtil.GetObjectProperties(null, virtualMachine.GetSelf(), new String[] { "config" });
            if (!(ocs != null && ocs.Length == 1 && ocs[0] != null && ocs[0].propSet != null && ocs[0].propSet.Length == 1))
            {
                throw new InvalidOperationException("target VM configuration is unavailable");
            }
            Vim25Api.VirtualMachineConfigInfo config = ocs[0].propSet[0].val as Vim25Api.VirtualMachineConfigInfo;
            if (config == null) throw new InvalidOperationException("target VM configuration has an invalid type");
            return config;
        }

        /// <summary>
        /// Works like GetRequiredVmConfig but reads config.hardware.device, which holds the VM's
        /// full device list, controllers included. That list is why the caller can separate disks
        /// from controllers.
        /// </summary>
        private Vim25Api.VirtualDevice[] GetRequiredVmDevices(CVirtualMachine virtualMachine)
        {
            Vim25Api.ObjectContent[] ocs = m_svrUtil.GetObjectProperties(null, virtualMachine.GetSelf(),
                new String[] { "config.hardware.device" });
            if (!(ocs != null && ocs.Length == 1 && ocs[0] != null && ocs[0].propSet != null
                && ocs[0].propSet.Length == 1))
            {
                throw new InvalidOperationException("target VM devices are unavailable");
            }

            Vim25Api.VirtualDevice[] devices = ocs[0].propSet[0].val as Vim25Api.VirtualDevice[];
            if (devices == null) throw new InvalidOperationException("target VM devices have an invalid type");
            return devices;
        }
        /// <summary>
        /// Gets adapter Type of Virtual Device.
        /// </summary>
        /// <param name="device">VirtualDevice</param>
        /// <returns></returns>
        private static int GetRestoreAdapterType(Vim25Api.VirtualDevice device)
        {
            // Returns 2 for a paravirtual SCSI controller and 1 for IDE, SATA or AHCI controllers.
            // Every other device, including other SCSI controllers and non-controller devices such
            // as network cards, gets 3.
            if (device is ParaVirtualSCSIController)
                return 2;
            else if (device is VirtualIDEController || device is VirtualSATAController || device is VirtualAHCIController)
                return 1;
            else
                return 3;
        }

        //匹配查询的虚拟盘文件
        private string GetMappingName(string diskName, string oldName, string[] mapNames)
        {
            // Delegates the whole match to VmRestoreDiskImageNameResolver. This wrapper adds no
            // rules of its own.
            return VmRestoreDiskImageNameResolver.Resolve(diskName, oldName, mapNames);
        }

        /// <summary>
        /// Removes every line beginning with ddb.deletable from each target disk's descriptor by
        /// downloading it, rewriting it locally and uploading it back. The whole pass is attempted
        /// at most twice: after the first exception it reconnects and restarts from the first disk,
        /// so disks already edited are edited again. A second exception ends the loop without being
        /// rethrown.
        /// </summary>
        private void ModifyDDB(Dictionary<string, string> diskUUIds, CvExsi cvExsi)
        {
            bool bFlag = false;
            bool bTryFlag = false;
            while (!bFlag)
            {
                try
                {
                    CLog.WriteLine("change ddb", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\vhd\\VhdOperater.cs", 13028);
                    foreach (string diskPath in diskUUIds.Keys)
                    {
                        // A new GUID names each local copy, so disks in one pass never share a
                        // temporary file. The copy lives in the Data folder under the application
                        // base directory.
                        string localVmdk = AppDomain.CurrentDomain.BaseDirectory + @"Data\" + Guid.NewGuid().ToString() + ".vmdk";
                        if (File.Exists(localVmdk)) File.Delete(localVmdk);
                        string strRet = ExecuteRestoreHttpTransfer(
                            "disk-prepare",
                            "CvEsxiExtention.DownloadFile",
                            diskPath,
                            "vmdk-descriptor",
                            () => cvExsi.DownloadFile(localVmdk, diskPath),
                            "warning-only");
                        // A non-empty message from the download is treated as failure for that
                        // disk only. The loop moves to the next path and leaves this descriptor
                        // unchanged.
                        if (!string.IsNullOrEmpty(strRet))
                        {
                            continue;
                        }
                        string[] lines = File.ReadAllLines(localVmdk);
                        // Writing to the same path truncates the downloaded copy. This works
                        // because all of its lines were already read into memory.
                        StreamWriter vmdk = new StreamWriter(localVmdk);
                        foreach (string line in lines)
                        {
                            // Matches on the line start only, so every key beginning with
                            // ddb.deletable is dropped and all other lines keep their order.
                            if (line.StartsWith("ddb.deletable"))
                            {
                                continue;
                            }
                            else
                            {
                                vmdk.WriteLine(line);
                            }
                        }
                        // The writer must be closed before the upload so the rewritten descriptor
                        // is flushed to disk.
                        vmdk.Close();
                        //上传服务器
                        strRet = ExecuteRestoreHttpTransfer(
                            "disk-prepare",
                            "CvEsxiExtention.UploadFile",
                            diskPath,
                            "vmdk-descriptor",
                            () => cvExsi.UploadFile(localVmdk, diskPath),
                            "warning-only");
                        //删除本地文件
                        if (File.Exists(localVmdk)) File.Delete(localVmdk);
                    }
                    bFlag = true;
                }
                catch (Exception ex)
                {
                    if (!bTryFlag)
                    {
                        CLog.WriteLine("change ddb flag failed:" + ex.Message, "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\vhd\\VhdOperater.cs", 13074);
                        // Reconnects the ESXi service once so the retry pass runs on a new
                        // session. bTryFlag ensures this happens only once per call.
                        cvExsi.GetService().Reconnect();
                        bTryFlag = true;
                    }
                    else
                    {
                        bFlag = true;
                    }
                }
            }
        }

        /// <summary>
        /// 经过验证的VMM HTTP传输入口。
        /// </summary>
        /// <param name="step">还原阶段名。</param>
        /// <param name="operation">驱动或传输操作名。</param>
        /// <param name="remotePath">目标数据存储或文件路径。</param>
        /// <param name="purpose">传输用途。</param>
        /// <param name="transfer">实际传输委托。</param>
        /// <param name="impact">正常情况下的日志语义。</param>
        private string ExecuteRestoreHttpTransfer(
            string step,
            string operation,
            string remotePath,
            string purpose,
            Func<string> transfer,
            string impact = null,
            [CallerFilePath] string sourceFile = "",
            [CallerLineNumber] int sourceLine = 0)
        {
            // Returns the delegate's message, with null turned into an empty string, so callers
            // can test failure with string.IsNullOrEmpty.
            if (transfer == null) throw new ArgumentNullException("transfer");
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            string driverMessage = string.Empty;
            try
            {
                driverMessage = transfer() ?? string.Empty;
                return driverMessage;
            }
            catch (Exception ex)
            {
                // Captures the exception type and message for the log entry and then rethrows the
                // original exception unchanged to the caller.
                driverMessage = ex.GetType().FullName + ": " + ex.Message;
                throw;
            }
            finally
            {
                // Runs on success and on exception alike, so every transfer writes exactly one
                // completion record with its elapsed time and the caller's file and line.
                stopwatch.Stop();
                CLog.WriteLine(
                    RestoreHttpTransferLog.Completed(
                        step,
                        operation,
                        remotePath,
                        purpose,
                        driverMessage,
                        stopwatch.ElapsedMilliseconds,
                        impact).ToString(),
                    sourceFile,
                    sourceLine);
            }
        }

        /// <summary>
        /// 清理临时文件
        /// </summary>
        /// <param name="dir"></param>
        private void ClearTemp(string dir)
        {
            // Deletes the directory and then its parent. A path with no separator makes the
            // substring call throw; that exception is only logged, like any other delete failure.
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                // The file list is taken before the try, so an error while listing propagates to
                // the caller instead of being logged.
                string[] files = Directory.GetFiles(dir);
                try
                {
                    foreach (string file in files)
                    {
                        File.Delete(file);
                    }

                    Directory.Delete(dir, true);
                    // Cuts the path at its last forward or back slash to reach the parent folder,
                    // which is then deleted recursively as well. For example, X:\tmp\job\disk
                    // yields X:\tmp\job.
                    dir = dir.Substring(0, dir.LastIndexOfAny(new[] { '\\', '/' }));
                    if (Directory.Exists(dir))
                        Directory.Delete(dir, true);
                }
                catch (Exception ex)
                {
                    CLog.WriteLine("remve tmpdir failed:" + ex.Message, "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\vhd\\VhdOperater.cs", 13148);
                }
            }
        }

        /// <summary>
        /// Clears only the ReadOnly bit and keeps every other attribute. Any exception from reading
        /// or setting attributes is caught and not rethrown.
        /// </summary>
        private static void DisableReadOnly(string f)
        {
            try
            {
                FileAttributes att = File.GetAttributes(f);
                if ((att & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    att &= ~(FileAttributes.ReadOnly);
                    File.SetAttributes(f, att);
                }
            }
            catch (System.Exception ex)
            {
                string strMsg = ex.Message;
            }
        }


        /// <summary>
        /// 通过SSH创建虚拟机
        /// </summary>
        /// <param name="vExsi"></param>
        /// <param name="m_strName"></param>
        /// <param name="context"></param>
        /// <param name="vMachine"></param>
        /// <param name="cfgFile"></param>
        /// <param name="vmDir"></param>
        /// <returns></returns>
        private CErrorInfo CreateVMBySSH(CvExsi vExsi, String m_strName, CvDeviceContext context, ref CVirtualMachine vMachine, string cfgFile, string vmDir)
        {
            // Builds the VM through the ESXi web login and an SSH-based creator instead of the
            // vSphere API. The configuration file is deleted before returning on both the
            // login-failure path and the creation path.
            CErrorInfo errInfo = new CErrorInfo();
            string ip = vExsi.GetService().GetIpAddr();
            string user = vExsi.GetService().GetUserName();
            string pw = vExsi.GetService().GetPassword();
            // The first item of the login result is the success flag and the second the failure
            // message. The third is passed to the SSH creator below.
            var login = VMHelper.AmEsxiWeb.Login("https://" + ip, user, pw);
            if (!login.Item1)
            {
                CLog.WriteLine("login esxi failed:" + login.Item2, "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\vhd\\VhdOperater.cs", 13179);
                // Chooses between two login error codes: one when the host still answers a ping,
                // the other when it does not.
                if (VMHelper.AmPing.Ping(ip))
                    errInfo.SetErrorInfo(VdpErrorCode.BACKUP_RESTORE_LINUX_LOGIN_WFSERVER_FAILD, 1, "login web failed:" + login.Item2);
                else
                    errInfo.SetErrorInfo(VdpErrorCode.BACKUP_RESTORE_LINUX_LOGIN_WFSERVER_FAILD_WITDH_RESET_NET, 1, "login web failed:" + login.Item2);
            }
            else
            {
                VMHelper.OpContext vm = new VMHelper.OpContext { HostIpAddress = ip, UserName = user, Password = pw, VmName = m_strName, VmDir = vmDir };
                List<string> lines = File.ReadAllLines(cfgFile).ToList();
                // Only the first guestOS line of the configuration file is carried over. It is
                // added as-is, ahead of the memory, CPU count and ctkEnabled settings that come
                // from the device context.
                string lastLine = lines.Find(d => d.StartsWith("guestOS"));
                if (!string.IsNullOrEmpty(lastLine))
                {
                    vm.DiskKeys.Add(lastLine);
                }

                vm.DiskKeys.Add(string.Format(@"memSize = ""{0}""", context.Memory));
                vm.DiskKeys.Add(string.Format(@"numvcpus = ""{0}""", context.Cpus));
                vm.DiskKeys.Add(@"ctkEnabled = ""TRUE""");
                foreach (CvDevice item in context.Devices)
                {
                    VMHelper.SShDevice dev = new VMHelper.SShDevice
                    {
                        BusNumber = item.BusNumber,
                        ControllerType = item.ControllerType,
                        DataStore = item.DataStore,
                        DeviceType = item.DeviceType,
                        DiskFormat = item.DiskFormat,
                        DiskName = item.DiskName,
                        DiskSize = item.DiskSize,
                        FileName = item.FileName,
                        FileNameNew = item.FileNameNew,
                        IsNew = item.IsNew,
                        Key = item.Key,
                        UnitNumber = item.UnitNumber,
                        virtualDev = item.virtualDev,
                        DiskType = item.DiskType
                    };
                    vm.Devices.Add(dev);
                    // When the configuration file holds a virtualDev line for this device's
                    // controller prefix, that value replaces the one copied from the context. For
                    // example, scsi0.virtualDev = "pvscsi" gives pvscsi after the text after the
                    // equals sign is unquoted and trimmed.
                    string lastLine1 = lines.Find(l => l.StartsWith(dev.CtrlPrefix + ".virtualDev"));
                    if (lastLine1 != null)
                    {
                        dev.virtualDev = lastLine1.Substring(lastLine1.IndexOf("=") + 1).Replace("\"", "").Trim();
                    }
                }
                vm.Networks.AddRange(context.Networks);

                // The first device's datastore decides where the VMX goes, so context.Devices must
                // hold at least one entry. A datastore known to the esxi field supplies its
                // storage path, otherwise the /vmfs/volumes form is used.
                CvDatastore dataStore = esxi.FindDiskDatastore(context.Devices[0].DataStore);
                string vmxLocation = "/vmfs/volumes/" + context.Devices[0].DataStore + "/" + vmDir + "/" + vmDir + ".vmx";
                if (dataStore != null)
                    vmxLocation = dataStore.m_strStoragePath + "/" + vmDir + "/" + vmDir + ".vmx";
                // Connects over SSH on port 22 with the same host credentials used for the web
                // login.
                VMHelper.Relocate.RelocateEsxiSshVmCreator creator = new VMHelper.Relocate.RelocateEsxiSshVmCreator(login.Item3, ip, user, pw, 22);
                var rst = creator.Create(vm, vmxLocation);
                if (rst.Item1 == 0)
                {
                    // On success, the new VM is registered with the ESXi wrapper by its id and
                    // name, and the error info is set to code 0.
                    vMachine = vExsi.AddVirtualMachine(vm.VmId, vm.VmName);
                    errInfo.SetErrorInfo(0, 0, "");
                }
                else
                {
                    errInfo.SetErrorInfo(4223, 1, "Create vm via web failed :" + rst.Item2);
                    CLog.WriteLine(string.Format("createVm->inCode:{0},Error:{1}", rst.Item1, errInfo.GetErrorInfo()), "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\vhd\\VhdOperater.cs", 13260);
                    // On failure, the creator's collected log lines are written after the summary
                    // line so the full creation trace is kept.
                    foreach (string item in vm.Logs)
                    {
                        CLog.WriteLine(item, "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\vhd\\VhdOperater.cs", 13263);
                    }
                }
            }
            if (File.Exists(cfgFile)) File.Delete(cfgFile);
            return errInfo;
        }

        //int iType ：0--备份 1--恢复
        private VDDKWrapper.EXECUTE_PARAM GetBackupArgusment(int iType, int iBackupModel, int iVersion, string strVmValue, string strSnatpValue,
           string strThumbprint, string strChgeArePath, string strDesPath,
            ArrayList disks)
        {
            VDDKWrapper.EXECUTE_PARAM args = new VDDKWrapper.EXECUTE_PARAM();
            args.iTaskMode = iType;
            args.iBackupMode = iBackupModel;
            args.iVersion = iVersion;
            args.iPort = 0;
            args.serverName = m_svrUtil.GetIpAddr();
            args.username = m_svrUtil.GetUserName();
            args.password = m_svrUtil.GetPassword();
            args.vmxSpec = strVmValue;
            args.snapSpec = strSnatpValue;
            args.thumbPrint = strThumbprint;
            // Uses a forward slash for paths starting with [ or //, and a backslash otherwise,
            // then appends it if missing. For example, X:\restore becomes X:\restore\, while
            // //host/share becomes //host/share/.
            string strSplit = !(strDesPath.StartsWith("[") || strDesPath.StartsWith("//")) ? @"\" : "/";
            args.strbackupFile = strDesPath.EndsWith(strSplit) ? strDesPath : strDesPath + strSplit;
            CLog.WriteLine("disk path::" + args.strbackupFile, "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\vhd\\VhdOperater.cs", 13301);
            args.listDisks = disks;
            CLog.WriteLine("ctor param complete.", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\vhd\\VhdOperater.cs", 13303);
            return args;
        }

        private VDDKWrapper.EXECUTE_PARAM GetRestoreArgusment(
            int iType,
            string strVmValue,
            string strThumbprint,
            List<string> listVerPath,
            ArrayList disks)
        {
            // Unlike GetBackupArgusment, backup mode and version are fixed at 0 and vmxSpec is
            // built in the moref= form. A null listVerPath makes the copy loop throw.
            VDDKWrapper.EXECUTE_PARAM args = new VDDKWrapper.EXECUTE_PARAM();
            args.listRestoteFiles = new ArrayList();
            args.iTaskMode = iType;
            args.iBackupMode = 0;
            args.iVersion = 0;
            args.iPort = 0;
            args.serverName = m_svrUtil.GetIpAddr();
            args.username = m_svrUtil.GetUserName();
            args.password = m_svrUtil.GetPassword();
            args.vmxSpec = "moref=" + strVmValue;
            args.thumbPrint = strThumbprint;

            foreach (string strVer in listVerPath)
            {
                args.listRestoteFiles.Add(strVer);
            }
            args.listDisks = disks;

            return args;
        }

        //保存Vmx信息
        public bool SaveVmCongfigInfo(string filename, ManagedObjectReference spmor, out int hasChangeId)
        {
            hasChangeId = 0;
            bool ret = false;
            int iret = 0;
            BinaryFormatter br = new BinaryFormatter();
            ObjectContent[] ocs = m_svrUtil.GetObjectProperties(null, spmor, new String[] { "config" });
            ObjectContent oc = ocs[0];
            DynamicProperty dp = oc.propSet[0];
            VirtualMachineConfigInfo configInfo = (VirtualMachineConfigInfo)dp.val;

            // Counts virtual disks whose backing has a non-empty changeId. RDM backing must be
            // exactly VirtualDiskRawDiskMappingVer1BackingInfo, while flat backing also matches
            // subclasses of VirtualDiskFlatVer2BackingInfo. The count is produced even when the
            // write below fails.
            foreach (VirtualDevice dev in configInfo.hardware.device)
            {
                VirtualDisk disk = dev as VirtualDisk;
                if (null == disk)
                {
                    continue;
                }
                if (disk.backing.GetType() == typeof(VirtualDiskRawDiskMappingVer1BackingInfo))
                {
                    VirtualDiskRawDiskMappingVer1BackingInfo configDevice = (VirtualDiskRawDiskMappingVer1BackingInfo)dev.backing;
                    if (!string.IsNullOrEmpty(configDevice.changeId))
                        hasChangeId++;
                }
                else if (dev.backing is VirtualDiskFlatVer2BackingInfo)
                {
                    VirtualDiskFlatVer2BackingInfo primary = (VirtualDiskFlatVer2BackingInfo)dev.backing;
                    if (!string.IsNullOrEmpty(primary.changeId))
                        hasChangeId++;
                }
            }
            IntPtr unmanagedPointer = IntPtr.Zero;
            using (MemoryStream ms = new MemoryStream())
            {
                try
                {
                    // The whole configuration is serialized with BinaryFormatter and copied into
                    // an unmanaged buffer, because CFileHelper.WriteFile takes a pointer and a
                    // byte length.
                    br.Serialize(ms, configInfo);
                    byte[] bytes = ms.ToArray();
                    unmanagedPointer = Marshal.AllocHGlobal(bytes.Length);
                    Marshal.Copy(bytes, 0, unmanagedPointer, bytes.Length);
                    iret = VDDKWrapper.CFileHelper.WriteFile(filename, unmanagedPointer, (uint)ms.ToArray().Length, true);
                    // A non-zero WriteFile code and any exception both set
                    // BACKUP_ERR_SAVE_VMCONFIG_FAILED in m_ErrorInfo and leave the return value
                    // false.
                    if (iret != 0)
                    {
                        m_ErrorInfo.SetErrorInfo(VdpErrorCode.BACKUP_ERR_SAVE_VMCONFIG_FAILED, iret, "[SaveVmCongfigInfo] WriteFile error: " + iret);
                        CLog.WriteLine("SaveVmCongfigInfo Faild; WriteFile error: " + iret);
                    }
                    else
                    {
                        ret = true;
                    }
                }
                catch (Exception ex)
                {
                    string strErr = "[SaveVmCongfigInfo] Type :" + ex.GetType().ToString() + "; Message: " + ex.Message.ToString();
                    m_ErrorInfo.SetErrorInfo(VdpErrorCode.BACKUP_ERR_SAVE_VMCONFIG_FAILED, ex.HResult, strErr);
                    CLog.WriteLine("SaveVmCongfigInfo Faild; HResult: " + ex.HResult + "; " + strErr, "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\vhd\\VhdOperater.cs", 13388);
                }

            }
            // The unmanaged buffer is freed after the using block, whether or not serialization or
            // the write succeeded, as long as it was allocated.
            if (unmanagedPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(unmanagedPointer);
            }
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            return ret;
        }
    }
}
