/*
 * Prepares and removes the storage that a virtual machine backup writes into. A full or
 * differencing virtual disk is created at the save path, or an existing one is reopened, and then
 * mounted to get a volume path. When a debug environment variable is set, that volume also gets a
 * temporary drive letter, recorded in m_debugDriveMountPoints so that RemoveDisk can release it
 * before unmounting. Structured stage logs are written only while m_backupV3Request is set. The
 * rest covers path and link helpers, a free-space check, copying disks that cannot be backed up
 * between datastores with progress rescaling, and ClearUp, which undoes links, copies, added disks
 * and, after a failure, the partial backup output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Vim25Api;
using GARVEVAN.SshIns;
using VMCommon;
using VMHelper.Logging;

namespace VMM65
{
    /// <summary>
    /// 在这里处理VHD相关的操作
    /// </summary>
    public partial class VhdOperater
    {
        #region 构造函数 
        /// <summary>
        /// Logs the backup entry point's return code with the backup mode, the version and a
        /// provider label chosen from isFreeEsxi, masking the other arguments. It hands the same
        /// code back, so a caller can write return RecordBackupVmReturn(...) at each exit.
        /// </summary>
        private static int RecordBackupVmReturn(int error, int backupMode, int version, bool isFreeEsxi)
        {
            CFunLog.RecordReturn(
                "BackupVirtualMachine",
                error,
                CFunLog.Args(
                    CFunLog.Mask,
                    "BackupMode:" + backupMode,
                    "Version:" + version,
                    "Provider:" + (isFreeEsxi ? "FreeSSH" : "PaidSDK"),
                    CFunLog.Mask,
                    CFunLog.Mask));

            return error;
        }

        #endregion

        #region 创建存储文件并进行挂载获取盘符

        private void RemoveDisk(IntPtr mountHandle, string saveDisk, string mountPoint, string vmId)
        {
            // cod stays 0 when saveDisk is empty, so the cleanup log below then reports success
            // even though no unmount ran.
            int cod = 0;
            // The temporary drive letter is released before the unmount, because
            // ReleaseTemporaryDriveLetter finds the letter by this volume path through
            // m_debugDriveMountPoints.
            ReleaseTemporaryDriveLetter(mountPoint);
            if (!string.IsNullOrEmpty(saveDisk))
            {
                saveDisk = ConvertToIP(saveDisk);
                VMCommon.VHDHelper.Unmount(saveDisk, ref cod);
            }
            try
            {
                // The folder is removed only when its name ends with the task and VM pair that
                // GetMountPoint builds, so a volume path or an unrelated folder is left alone.
                // Failures here are ignored so cleanup continues.
                if (Directory.Exists(mountPoint) && mountPoint.EndsWith($"\\{m_iTaskId}_{vmId}"))
                    Directory.Delete(mountPoint);
            }
            catch
            {

            }

            if (m_backupV3Request != null)
            {
                // Any nonzero unmount code is reported as a warning, not a failure; the method
                // returns nothing either way.
                string resourceResult = cod == 0 ? "success" : "warning";

                CLog.WriteLine(V3StructuredLog.Backup.Completed(
                    "resource-cleanup",
                    resourceResult,
                    cod,
                    operation: "VhdOperater.RemoveDisk").ToString());
            }
        }
        /// <summary>
        /// Tells whether the V3 save path already names an existing file. It returns false outside
        /// a V3 request, for a blank path and when the check throws, so any doubt counts as no
        /// existing point.
        /// </summary>
        private bool IsExistingBackupPointForV3(string saveDisk)
        {
            if (m_backupV3Request == null || string.IsNullOrWhiteSpace(saveDisk))
            {
                return false;
            }

            try
            {
                if (File.Exists(saveDisk))
                {
                    return true;
                }

                // The converted path is tried only when it differs from the input ignoring case,
                // so the same file is not checked twice.
                string convertedPath = ConvertToIP(saveDisk);
                return !string.Equals(convertedPath, saveDisk, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(convertedPath);
            }
            catch (Exception ex)
            {
                CLog.WriteLine($"[VhdOper:IsExistingBackupPointForV3] check failed:{ex.Message}");
                return false;
            }
        }

        //¹ÒÔØ´æ´¢´ÅÅÌµÄµØÖ·£¬»ñÈ¡¹ÒÔØºóµÄÅÌ·û
        private bool MountExistingDisk(string saveDisk, ref string mountPoint)
        {
            uint ret = 0;
            // Name of the calling method, read one stack frame up; it is used only as a prefix in
            // the log text.
            var strFn = new System.Diagnostics.StackFrame(1).GetMethod().Name;
            try
            {
                saveDisk = ConvertToIP(saveDisk);
                VMCommon.VHDHelper.VHDSetTraceID(CLog.GetTraceId());
                // Any leftover folder at the old mount point is removed recursively. mountPoint is
                // then replaced by the path that Mount2 writes into the 260-character buffer.
                if (Directory.Exists(mountPoint)) Directory.Delete(mountPoint, true);
                StringBuilder sbMountPoint = new StringBuilder(260);

                bool ret_ = VMCommon.VHDHelper.Mount2(saveDisk, (uint)(VhdOpenFlags.VhdOpenFlagRW | VhdOpenFlags.VhdOpenFlagLongNames), sbMountPoint, ref ret);

                // A sharing violation is handled as a stale attach of the same file: it is
                // detached, the code waits one second and tries one more mount. Any other failure
                // goes straight to the error path.
                if (!ret_ && ret == (uint)Win32NativeCode.ERROR_SHARING_VIOLATION)
                {
                    int detachCode = 0;
                    CLog.WriteLine($"[VhdOper:{strFn}.MountExistingDisk] existing disk is busy, try detach stale mount:{saveDisk}");
                    VMCommon.VHDHelper.Unmount(saveDisk, ref detachCode);
                    CLog.WriteLine($"[VhdOper:{strFn}.MountExistingDisk] stale detach result:{detachCode}");
                    Thread.Sleep(1000);

                    // The buffer is cleared so the retry does not append to text left by the
                    // failed call.
                    sbMountPoint.Clear();
                    ret_ = VMCommon.VHDHelper.Mount2(saveDisk, (uint)(VhdOpenFlags.VhdOpenFlagRW | VhdOpenFlags.VhdOpenFlagLongNames), sbMountPoint, ref ret);
                }

                string newMountPoint = sbMountPoint.ToString();
                // mountPoint is overwritten even when mounting failed, so after a false return it
                // may hold an empty or partial string instead of the caller's folder.
                mountPoint = newMountPoint;

                if (!ret_)
                {
                    m_ErrorInfo.SetErrorInfo(4242, 1, $"[VhdOper:{strFn}.MountExistingDisk] mount existing disk error:{ret}");
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                    return false;
                }

                // Only when VMBACKUP_UTILSERVICE_EXEC_DEBUG equals "1" does the volume also get a
                // drive letter. The pair is keyed by the volume path with a trailing backslash so
                // ReleaseTemporaryDriveLetter can find it later.
                if (IsExecDebugEnvironment())
                {
                    string tempDriveLetter = TryAssignTemporaryDriveLetter(newMountPoint);
                    if (!string.IsNullOrEmpty(tempDriveLetter))
                    {
                        m_debugDriveMountPoints[NormalizeVolumeMountPoint(newMountPoint)] = tempDriveLetter;
                    }
                }

                WriteBackupStorageStage("storage-connect", "VhdOperater.MountExistingDisk", "success", 0, "access-kind=volume-guid");

                return true;
            }
            catch (Exception ex)
            {
                // Exceptions are reported with the same code 4242 that a failed mount uses.
                m_ErrorInfo.SetErrorInfo(4242, 1, $"[VhdOper:MountExistingDisk] mount existing disk Ex:{ex.Message}");
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                return false;
            }
        }

        //1 创建文件
        //2 挂载
        //3 获取盘符
        // mntErrCode : 0 创建磁盘失败   1 增量磁盘挂载失败
        private bool CreateAndMountDisk(string saveDisk, string parentDisk, ref string mountPoint, out int mntErrCode)
        {
            // Kept before conversion so every return log shows the path as it was passed in.
            var originalMountPoint = saveDisk;
            mntErrCode = 0;
            uint ret = 0;
            string strFn = new System.Diagnostics.StackFrame(1).GetMethod().Name;

            saveDisk = ConvertToIP(saveDisk);
            // The parent folder must exist before the disk file can be created. On failure, the
            // return log carries the error code that EnsureVhdParentDirectory set.
            if (!EnsureVhdParentDirectory(saveDisk, strFn))
            {
                CFunLog.RecordReturn(
                    "CreateAndMountDisk",
                    m_ErrorInfo.GetErrorCode(),
                    CFunLog.Args(originalMountPoint, parentDisk, CFunLog.Mask, CFunLog.Mask));
                return false;
            }

            VMCommon.VHDHelper.VHDSetTraceID(CLog.GetTraceId());
            // count is the number of failed create attempts. Each failure sleeps one second and
            // loops, and the fifth failure ends the method; for example, two failures and then a
            // success leave count at 2 and exit the loop on the third pass.
            int count = 0;
            bool isNext = true;
            while (true)
            {
                // isNext is reset on every pass, so only a pass with no failure breaks out of the
                // loop.
                isNext = true;
                try
                {
                    // create disk
                    if (string.IsNullOrEmpty(parentDisk))
                    {
                        // With no parent a full disk is created. Item1 is the result code, Item2
                        // the detail text, and Item3 extra messages that are logged only on the
                        // final failure.
                        Tuple<int, string, List<string>> createResult = VMCommon.VHDHelper.CreateFull(saveDisk, "");
                        if (createResult.Item1 != 0)
                        {
                            isNext = false;
                            count++;
                            if (count >= 5)
                            {
                                m_ErrorInfo.SetErrorInfo(4019, 1,
                                    $"[VhdOper:{strFn}.CreateAndMountDisk] create full file error:{createResult.Item2}");
                                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                                WriteBackupDiskPrepareFailure(
                                    "VHDHelper.Create",
                                    m_ErrorInfo.GetErrorCode(),
                                    createResult.Item1,
                                    $"disk-kind=full, detail={createResult.Item2}");
                                foreach (string msg in createResult.Item3) CLog.WriteLine("   ->" + msg);
                                CFunLog.RecordFailure(
                                    "VHDCreateFull",
                                    createResult.Item1,
                                    CFunLog.DescribeSystemError(createResult.Item1, createResult.Item2),
                                    null,
                                    CFunLog.Args(saveDisk, string.Empty));
                                CFunLog.RecordReturn(
                                    "CreateAndMountDisk",
                                    m_ErrorInfo.GetErrorCode(),
                                    CFunLog.Args(originalMountPoint, parentDisk, CFunLog.Mask, CFunLog.Mask));
                                return false;
                            }
                        }
                    }
                    else
                    {
                        //create a dynamic vdisk with its size in 64KB initially
                        bool created = VMCommon.VHDHelper.Create(saveDisk, parentDisk, (uint)(VhdOpenFlags.VhdOpenFlagRW | VhdOpenFlags.VhdOpenFlagLongNames), 0, ref ret);
                        // These three result codes end the method at once, without a retry:
                        // mntErrCode becomes 1, 4276 goes to the disk-prepare log, the raw result
                        // code goes to the return log, and m_ErrorInfo is left as it was. They are
                        // checked before created, so they apply even when created is true.
                        if (Convert.ToUInt32(ret) == 0xC03A000D ||
                            Convert.ToUInt32(ret) == 0xC03A0019 ||
                            ret == 2)
                        {
                            mntErrCode = 1;
                            WriteBackupDiskPrepareFailure("VHDHelper.Create", 4276, (int)ret, "disk-kind=differencing");
                            CFunLog.RecordFailure(
                                "VHDCreate",
                                (int)ret,
                                CFunLog.DescribeSystemError((int)ret),
                                null,
                                CFunLog.Args(saveDisk, parentDisk, (uint)(VhdOpenFlags.VhdOpenFlagRW | VhdOpenFlags.VhdOpenFlagLongNames), 0, CFunLog.Mask));
                            CFunLog.RecordReturn(
                                "CreateAndMountDisk",
                                (int)ret,
                                CFunLog.Args(originalMountPoint, parentDisk, CFunLog.Mask, CFunLog.Mask));
                            return false;
                        }
                        // Any other failed differencing create is retried like a failed full
                        // create, and mntErrCode stays 0.
                        if (!created)
                        {
                            isNext = false;
                            count++;
                            if (count >= 5)
                            {
                                m_ErrorInfo.SetErrorInfo(4276, 1,
                                    $"[VhdOper:{strFn}.CreateAndMountDisk] create inc file failed,error:{ret}");
                                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                                WriteBackupDiskPrepareFailure(
                                    "VHDHelper.Create",
                                    m_ErrorInfo.GetErrorCode(),
                                    (int)ret,
                                    "disk-kind=differencing");
                                CFunLog.RecordFailure(
                                    "VHDCreate",
                                    (int)ret,
                                    CFunLog.DescribeSystemError((int)ret),
                                    null,
                                    CFunLog.Args(saveDisk, parentDisk, (uint)(VhdOpenFlags.VhdOpenFlagRW | VhdOpenFlags.VhdOpenFlagLongNames), 0, CFunLog.Mask));
                                CFunLog.RecordReturn(
                                    "CreateAndMountDisk",
                                    m_ErrorInfo.GetErrorCode(),
                                    CFunLog.Args(originalMountPoint, parentDisk, CFunLog.Mask, CFunLog.Mask));
                                return false;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception counts as one failed attempt, the same as a failed create, and
                    // shares the limit of five.
                    isNext = false;
                    count++;
                    if (count >= 5)
                    {
                        m_ErrorInfo.SetErrorInfo(4242, 1, $"[VhdOper:{strFn}.CreateAndMountDisk] create storage file error,message:{ex.Message}");
                        CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                        WriteBackupDiskPrepareFailure(
                            "VHDHelper.Create",
                            m_ErrorInfo.GetErrorCode(),
                            ex.HResult,
                            $"exception-type={ex.GetType().FullName}, detail={ex.Message}");
                        CFunLog.RecordFailure(
                            "CreateAndMountDisk",
                            m_ErrorInfo.GetErrorCode(),
                            ex.Message,
                            ex.GetType().Name,
                            CFunLog.Args(originalMountPoint, parentDisk, CFunLog.Mask, CFunLog.Mask));
                        return false;
                    }
                }

                if (isNext)
                {
                    break;
                }
                else
                {
                    Thread.Sleep(1000);
                }
            }

            IntPtr mountHandle = IntPtr.Zero;

            try
            {
                // As in MountExistingDisk, the folder at mountPoint is removed recursively before
                // mounting. mountPoint is replaced by the returned path even if mounting fails.
                if (Directory.Exists(mountPoint)) Directory.Delete(mountPoint, true);
                StringBuilder sbMountPoint = new StringBuilder(260);
                bool ret_ = VMCommon.VHDHelper.Mount2(saveDisk, (uint)(VhdOpenFlags.VhdOpenFlagRW | VhdOpenFlags.VhdOpenFlagLongNames), sbMountPoint, ref ret);
                string newMountPoint = sbMountPoint.ToString();
                mountPoint = newMountPoint;
                // mountHandle is still IntPtr.Zero here, so this test turns on the Mount2 result
                // alone.
                if (!ret_ && mountHandle == IntPtr.Zero)
                {
                    m_ErrorInfo.SetErrorInfo(4242, 1, $"[VhdOper:{strFn}] mount disk error:{ret}");
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                    WriteBackupDiskPrepareFailure(
                        "VHDHelper.Mount2",
                        m_ErrorInfo.GetErrorCode(),
                        (int)ret,
                        "disk-kind=backup-container");
                    CFunLog.RecordFailure(
                        "VHDMount2",
                        (int)ret,
                        CFunLog.DescribeSystemError((int)ret),
                        null,
                        CFunLog.Args(saveDisk, (uint)(VhdOpenFlags.VhdOpenFlagRW | VhdOpenFlags.VhdOpenFlagLongNames), CFunLog.Mask, CFunLog.Mask));
                    CFunLog.RecordReturn(
                        "CreateAndMountDisk",
                        m_ErrorInfo.GetErrorCode(),
                        CFunLog.Args(originalMountPoint, parentDisk, CFunLog.Mask, CFunLog.Mask));
                    return false;
                }

                // The same debug-only drive letter step as in MountExistingDisk; it is skipped
                // when no letter is free.
                if (IsExecDebugEnvironment())
                {
                    string tempDriveLetter = TryAssignTemporaryDriveLetter(newMountPoint);
                    if (!string.IsNullOrEmpty(tempDriveLetter))
                    {
                        m_debugDriveMountPoints[NormalizeVolumeMountPoint(newMountPoint)] = tempDriveLetter;
                    }
                }

                WriteBackupStorageStage("storage-connect", "VhdOperater.CreateAndMountDisk", "success", 0, "access-kind=volume-guid");

                return true;
            }
            catch (Exception ex)
            {
                m_ErrorInfo.SetErrorInfo(4242, 1, $"mount disk Ex:{ex.Message}");
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                WriteBackupDiskPrepareFailure(
                    "VHDHelper.Mount2",
                    m_ErrorInfo.GetErrorCode(),
                    ex.HResult,
                    $"exception-type={ex.GetType().FullName}, detail={ex.Message}");
                CFunLog.RecordFailure(
                    "CreateAndMountDisk",
                    m_ErrorInfo.GetErrorCode(),
                    ex.Message,
                    null,
                    CFunLog.Args(originalMountPoint, parentDisk, CFunLog.Mask, CFunLog.Mask));
                return false;
            }
        }

        /// <summary>
        /// Makes sure the folder holding saveDisk exists. A blank path fails with 4019, and a path
        /// with no folder part, such as a bare drive root, passes without creating anything. An
        /// existing folder passes; otherwise the folder is created, and an exception fails with
        /// 4019.
        /// </summary>
        private bool EnsureVhdParentDirectory(string saveDisk, string method)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(saveDisk))
                {
                    m_ErrorInfo.SetErrorInfo(4019, 1,
                        $"[VhdOper:{method}.CreateAndMountDisk] create storage parent directory failed: empty target path");
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                    return false;
                }

                string parentFolder = Path.GetDirectoryName(saveDisk);
                if (string.IsNullOrWhiteSpace(parentFolder) || Directory.Exists(parentFolder))
                {
                    return true;
                }

                Directory.CreateDirectory(parentFolder);
                CLog.WriteLine($"[VhdOper:{method}.CreateAndMountDisk] created storage parent directory:{parentFolder}");
                return true;
            }
            catch (Exception ex)
            {
                m_ErrorInfo.SetErrorInfo(4019, 1,
                    $"[VhdOper:{method}.CreateAndMountDisk] create storage parent directory failed:{ex.Message}");
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                return false;
            }
        }

        /// <summary>
        /// Writes one structured stage record, or does nothing outside a V3 request, so callers can
        /// use it the same way in non-V3 runs.
        /// </summary>
        private void WriteBackupStorageStage(string step, string operation, string result, int code, string message)
        {
            if (m_backupV3Request == null)
            {
                return;
            }

            CLog.WriteLine(
                V3StructuredLog.Backup.Completed(
                    step,
                    result,
                    code,
                    operation: operation,
                    message: message).ToString());
        }

        /// <summary>
        /// Records a failed disk-prepare step under a V3 request, first marking disk-prepare and
        /// the given operation as current through SetCurrentBackupV3Operation.
        /// </summary>
        private void WriteBackupDiskPrepareFailure(string operation, int productCode, int nativeCode, string detail)
        {
            if (m_backupV3Request == null)
            {
                return;
            }

            SetCurrentBackupV3Operation("disk-prepare", operation);
            // nativeCode is cast to uint and printed as eight hex digits, so -1 appears as
            // 0xFFFFFFFF and 5 as 0x00000005; negative exception HResults therefore show in their
            // usual hex form.
            CLog.WriteLine(
                V3StructuredLog.Backup.Completed(
                    "disk-prepare",
                    "failed",
                    productCode,
                    operation: operation,
                    fields: new[]
                    {
                        V3LogField.Value("nativeCode", $"0x{(uint)nativeCode:X8}")
                    },
                    message: detail).ToString());
        }

        /// <summary>
        /// 自动分配一个未占用的盘符并将虚拟磁盘挂载到该盘符上。
        /// </summary>
        /// <param name="volumeMountPoint">虚拟磁盘的挂载点路径。</param>
        /// <returns>成功时返回分配的盘符（如"D:\\"），失败或跳过时返回空字符串。</returns>
        private string TryAssignTemporaryDriveLetter(string volumeMountPoint)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(volumeMountPoint))
                {
                    return "";
                }

                // SetVolumeMountPoint expects the volume name to end with a backslash, so one is
                // added when missing.
                string normalizedVolume = volumeMountPoint.EndsWith("\\")
                    ? volumeMountPoint
                    : volumeMountPoint + "\\";

                // Letters are tried from Z down to D, skipping any whose root already exists; A to
                // C are never used. If D to Z are all taken or refused, the result is an empty
                // string and the disk can be reached only by its volume path.
                for (char candidate = 'Z'; candidate >= 'D'; candidate--)
                {
                    string driveRoot = $"{candidate}:\\";
                    if (Directory.Exists(driveRoot))
                    {
                        continue;
                    }

                    if (SetVolumeMountPoint(driveRoot, normalizedVolume))
                    {
                        WriteBackupStorageStage("disk-prepare", "VhdOperater.TryAssignTemporaryDriveLetter", "success", 0, $"drive-letter={driveRoot}");
                        return driveRoot;
                    }

                    // A refused letter is logged as a warning with the Win32 error, and the next
                    // letter is tried.
                    int lastError = Marshal.GetLastWin32Error();
                    WriteBackupStorageStage("disk-prepare", "VhdOperater.TryAssignTemporaryDriveLetter", "warning", lastError, $"drive-letter={driveRoot}");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged as warnings and give an empty result, so this step never
                // makes the mount itself fail.
                WriteBackupStorageStage("disk-prepare", "VhdOperater.TryAssignTemporaryDriveLetter", "warning", ex.HResult, ex.Message);
            }

            return "";
        }

        /// <summary>
        /// 释放之前分配的临时盘符挂载点。
        /// </summary>
        /// <param name="mountPoint">虚拟磁盘的挂载点路径。</param>
        private void ReleaseTemporaryDriveLetter(string mountPoint)
        {
            try
            {
                // A mountPoint that is already a drive root is released directly. Any other value
                // is looked up in the debug map, and when it is absent, as in non-debug runs,
                // nothing happens.
                string driveRoot = mountPoint;
                if (!IsDriveRootPath(driveRoot))
                {
                    string normalizedVolume = NormalizeVolumeMountPoint(mountPoint);
                    if (!m_debugDriveMountPoints.TryGetValue(normalizedVolume, out driveRoot))
                    {
                        return;
                    }

                    // The map entry is removed before the delete call, so a failed delete is
                    // logged once and never retried through the map.
                    m_debugDriveMountPoints.Remove(normalizedVolume);
                }

                if (!DeleteVolumeMountPoint(driveRoot))
                {
                    int lastError = Marshal.GetLastWin32Error();
                    WriteBackupStorageStage("resource-cleanup", "VhdOperater.ReleaseTemporaryDriveLetter", "warning", lastError, $"drive-letter={driveRoot}");
                }
                else
                {
                    WriteBackupStorageStage("resource-cleanup", "VhdOperater.ReleaseTemporaryDriveLetter", "success", 0, $"drive-letter={driveRoot}");
                }
            }
            catch (Exception ex)
            {
                WriteBackupStorageStage("resource-cleanup", "VhdOperater.ReleaseTemporaryDriveLetter", "warning", ex.HResult, ex.Message);
            }
        }

        /// <summary>
        /// True only for exactly three characters made of a letter, a colon and a slash, so "E:\"
        /// and "e:/" pass while "E:" and "E:\x" do not.
        /// </summary>
        private bool IsDriveRootPath(string path)
        {
            return !string.IsNullOrWhiteSpace(path)
                && path.Length == 3
                && char.IsLetter(path[0])
                && path[1] == ':'
                && (path[2] == '\\' || path[2] == '/');
        }

        private bool IsExecDebugEnvironment()
        {
            // Debug mode holds only when the variable is exactly "1"; unset or any other value
            // means no drive letters are assigned.
            return string.Equals(Environment.GetEnvironmentVariable("VMBACKUP_UTILSERVICE_EXEC_DEBUG"), "1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds a trailing backslash when missing, so the same volume always maps to the same key.
        /// Blank input gives an empty string.
        /// </summary>
        private string NormalizeVolumeMountPoint(string volumeMountPoint)
        {
            if (string.IsNullOrWhiteSpace(volumeMountPoint))
            {
                return "";
            }

            return volumeMountPoint.EndsWith("\\")
                ? volumeMountPoint
                : volumeMountPoint + "\\";
        }

        #endregion

        /// <summary>
        /// 获取一个挂载点
        /// </summary>
        /// <returns></returns>
        private string GetMountPoint(int m_iTaskId, string vmId)
        {
            // The per-task folder is created under the system temp folder (Windows\Temp for the
            // service), joined with the platform's separator.
            string tempTask = Path.Combine(Path.GetTempPath(), "aomeiacbn");
            // The task folder is named taskId_vmId, the suffix RemoveDisk checks before deleting;
            // the m_iTaskId parameter here shadows the field of the same name. Both folders are
            // created only when missing, so repeated calls return the same path.
            if (!Directory.Exists(tempTask)) Directory.CreateDirectory(tempTask);
            tempTask = Path.Combine(tempTask, $"{m_iTaskId}_{vmId}");
            if (!Directory.Exists(tempTask)) Directory.CreateDirectory(tempTask);
            return tempTask;
        }
        #region 异常信息

        /// <summary>
        /// Returns the path unchanged, so every caller of ConvertToIP works on the path exactly as
        /// given.
        /// </summary>
        internal string ConvertToIP(string path)
        {
            return path;
        }

        private string MakeTempDirectory(string strLastVerPath, string sp)
        {
            string tempPath = strLastVerPath;
            string to = "";
            // The target root comes from the path when its second character is a colon, so
            // "E:\backup\v1" gives "E:\". Otherwise, as for a UNC path, it comes from the first
            // three characters of the application's base folder. A fixed folder plus res_ and a
            // 32-hex-digit GUID are appended, and a path shorter than two characters throws here,
            // outside the try.
            if (strLastVerPath.Substring(1, 1) == ":")

                to = strLastVerPath.Substring(0, 3) + "DORTAVIK NFS Mount\\res_" + Guid.NewGuid().ToString().Replace("-", "");

            else

                to = AppDomain.CurrentDomain.BaseDirectory.Substring(0, 3) + "DORTAVIK NFS Mount\\res_" + Guid.NewGuid().ToString().Replace("-", "");

            try
            {
                Directory.CreateDirectory(to);

                // Only files not ending in .vmdk are copied, flat and by file name, from the
                // last-version folder into the new folder; subfolders are not read.
                string[] files = Directory.GetFiles(path2LocalUNC(strLastVerPath));
                foreach (string f in files)
                {
                    if (!f.EndsWith(".vmdk"))
                    {
                        //判断是否是最底层磁盘
                        //是否包含.vmdk后缀
                        string des = f.Substring(f.LastIndexOf("\\") + 1);
                        File.Copy(f, to + "\\" + des);
                    }
                }
                return to;
            }
            catch (Exception ex)
            {
                // A failure comes back as a string starting with "Error:" instead of a folder
                // path, so callers must test that prefix before using the result.
                return $"Error:make temp res dir failed:{ex.Message}";
            }


        }

        private string ConvertPath(ref string strDesPath, string sp)
        {
            string tempPath = strDesPath;
            // strDesPath is split at its last separator: with sp "\" and "E:\a\b\disk.vhdx",
            // strShortPath is "E:\a\b" and strFile is "disk.vhdx". A path without sp throws,
            // because LastIndexOf then gives -1.
            string strShortPath = tempPath.Substring(0, tempPath.LastIndexOf(sp));
            string strFile = tempPath.Substring(strShortPath.Length + 1);
            string strLink = "";
            // The link folder goes on the folder's own drive when the folder starts with a letter
            // and colon, otherwise on the drive of the application's base folder, and is named by
            // a GUID without dashes.
            if (strShortPath.Substring(1, 1) == ":")

                strLink = strShortPath.Substring(0, 3) + "DORTAVIK NFS Mount\\" + Guid.NewGuid().ToString().Replace("-", "");

            else

                strLink = AppDomain.CurrentDomain.BaseDirectory.Substring(0, 3) + "DORTAVIK NFS Mount\\" + Guid.NewGuid().ToString().Replace("-", "");

            // Any non-empty result from CreateLink is handled as an error. After a first failure
            // the link is tried once more against the long-path form with the \\?\ prefix, unless
            // the folder already has that prefix.
            string ret = PShell.CreateLink(strLink, strShortPath);
            if (!string.IsNullOrEmpty(ret) && !strShortPath.StartsWith(@"\\?\"))
            {
                // 长路径转化
                strShortPath = $@"\\?\{strShortPath}";
                ret = PShell.CreateLink(strLink, strShortPath);
            }

            if (!string.IsNullOrEmpty(ret))
            {
                CLog.WriteLine("create lk failed:" + ret);
                return "";
            }

            // On success strDesPath is rewritten to the same file name under the link, and the
            // link folder is returned. On failure strDesPath is unchanged and "" is returned.
            strDesPath = strLink + sp + strFile;

            return strLink;
        }

        private int CheckStorageSize(CVirtualMachine vm, string strDesPath)
        {
            // The space needed is the sum of every disk's allocated size.
            long size = 0;
            foreach (object d in vm.m_listDisks)
            {
                var disk = d as CvDisk;
                size += disk.m_llSizeAlloc;
            }

            double free = PShell.CheckNetworkPathSpace(strDesPath);
            // Returns 0 when free space is unknown (-1) or at least the needed size, and 4253
            // otherwise. For disks of 10 GB and 20 GB, 25 GB free gives 4253 and 30 GB gives 0; a
            // free value of exactly 0 also gives 4253.
            if ((free == -1) || ((free > 0) && (free >= size))) return 0;
            else return 4253;
        }

        #endregion

        #region 远程备份方法

        //备份独立磁盘
        private int BackupIndependent(List<VDDKWrapper.BACKUP_DISK_PARAM> cannotBackupDisks, CVirtualMachine vm, string dsName, string baseEsxiPath)
        {
            int errcode = 0;
            // The progress handler is attached for the copy tasks and detached in finally, so it
            // never stays on esxi after the method returns.
            esxi.TaskProgess += Esxi_TaskProgess;

            try
            {
                int index = -1;
                long size = 0, sizeCannot = 0;
                List<CvDisk> differences = new List<CvDisk>();
                // A disk is matched when a listed filename ends with its storage path. Matched
                // disks keep the VM's disk order and add to sizeCannot, while size counts every
                // disk.
                foreach (object d in vm.m_listDisks)
                {
                    var disk = d as CvDisk;
                    if (cannotBackupDisks.Exists(bd => bd.filename.EndsWith(disk.m_strStoragePath)))
                    {
                        differences.Add(disk);
                        sizeCannot += disk.m_llSizeAlloc;
                    }
                    size += disk.m_llSizeAlloc;
                }
                //计算不能备份磁盘的占比
                decimal per = Math.Round(Convert.ToDecimal(sizeCannot) / size, 2) * 100;
                // The copy target folder is the datastore path looked up by name when esxi.m_bFree
                // is set, and baseEsxiPath otherwise.
                string remoteDirectory = esxi.m_bFree ? esxi.GetDatastorePath(dsName) : baseEsxiPath;

                //调节进度条
                clearEntity.startPercent += Convert.ToInt32(clearEntity.diskPercent * per / 100);
                // per is the share of allocated size that cannot be backed up, rounded to two
                // decimals and scaled to percent, and progress is shifted by it. With disks of 75
                // and 25 where the 25 cannot be backed up, per is 25, and a diskPercent of 80
                // raises startPercent by 20 and leaves diskPercent at 60. If every disk has size
                // 0, the division throws and the catch returns 4259.
                clearEntity.diskPercent = Convert.ToInt32(clearEntity.diskPercent * (100 - per) / 100);
                foreach (var disk in differences)
                {
                    if (m_status == (int)VmBackupStatus.VmBackupCancelled)
                    {
                        errcode = VMException.VMM_CANCELLED;
                        break;
                    }
                    // index walks cannotBackupDisks by position in step with differences, so the
                    // two lists are expected to be in the same order; desname and adapterType come
                    // from that entry.
                    index++;

                    // perD is this disk's share of the total size. The progress weight passed to
                    // ShowProcessByTask is per times perD times 100, so per 25 and perD 0.25 give
                    // 625.
                    decimal perD = Convert.ToDecimal(Math.Round(Convert.ToDouble(disk.m_llSizeAlloc) / size, 2));
                    var storageFileName = cannotBackupDisks[index].desname;
                    // The separator is a backslash only when one appears after the first
                    // character, otherwise a slash. Only the file name after the last separator is
                    // kept for the copy target.
                    var sp = storageFileName.IndexOf("\\") > 0 ? "\\" : "/";
                    storageFileName = storageFileName.Substring(storageFileName.LastIndexOf(sp) + 1);
                    var adapterStr = vm.GetAdapterType(cannotBackupDisks[index].adapterType);
                    // 复制磁盘
                    var task = esxi.CopyDiskBetweenDatastore(disk.m_strStoragePath, remoteDirectory + "/" + storageFileName, adapterStr);
                    //进度条显示
                    string copyError = esxi.ShowProcessByTask(task, operCancel, Convert.ToInt32(per * perD * 100), vm);
                    // A non-empty string from ShowProcessByTask means the copy failed, so the loop
                    // stops at the first failure with 4259. A cancel seen before a copy stops the
                    // loop with VMM_CANCELLED.
                    if (!string.IsNullOrEmpty(copyError))
                    {
                        errcode = 4259;
                        m_ErrorInfo.SetErrorInfo(errcode, 1, copyError);
                        CLog.WriteLine($"BackupIndependentDisk copy failed,code:{errcode},msg:" + copyError);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                errcode = 4259;
                CLog.WriteLine($"BackupIndependentDisk failed,code:{errcode},msg:" + ex.Message);
                m_ErrorInfo.SetErrorInfo(errcode, ex.HResult, ex.Message);
            }
            finally
            {
                esxi.TaskProgess -= Esxi_TaskProgess;
            }
            return errcode;
        }

        /// <summary>
        /// 清理工作 
        /// 注意保证磁盘没有被占用
        /// </summary>
        /// <param name="success">备份成功删除映射信息与快照，否则删除映射信息与备份文件或者iscsi的增量文件</param>
        private void ClearUp(bool success = false, bool protectBackupPoint = false)
        {
            // Setting ClearFlag to "99" in the app settings skips every cleanup step.
            string flag = System.Configuration.ConfigurationSettings.AppSettings.Get("ClearFlag");
            if (flag == "99") return;
            try
            {
                // When the configuration file saved before disks were added exists,
                // InstantHelper.ClearUp gets it together with the save folder and the success
                // flag.
                if (!string.IsNullOrEmpty(clearEntity.BeforeAddDiskCfgFile) && File.Exists(clearEntity.BeforeAddDiskCfgFile))
                {
                    InstantHelper.ClearUp(clearEntity.BeforeAddDiskCfgFile, clearEntity.CfgSaveDirectory, success, true);
                }

                //去掉符号链接文件夹
                if (Directory.Exists(clearEntity.DiskSearchPath))
                {
                    // DiskSearchPath is deleted without recursion, which the log text treats as
                    // removing a symbolic link. A failure is logged with the path, and cleanup
                    // goes on.
                    try
                    {
                        Directory.Delete(clearEntity.DiskSearchPath);
                        CLog.WriteLine("Symbolic link deleted successfully.");
                    }
                    catch (Exception ex)
                    {
                        CLog.WriteLine("Error deleting symbolic link: " + ex.Message);
                        CLog.WriteLine(clearEntity.DiskSearchPath);
                    }
                }

                //去掉CopyDisk磁盘
                foreach (var copydisk in clearEntity.CopyDisks)
                {
                    CLog.WriteLine("remove cp:" + copydisk);
                    try
                    {
                        // Copied disk files are deleted one by one. A path that cannot be deleted
                        // is appended to Data\cp.txt under the application's base folder, and
                        // errors writing that file are ignored.
                        if (System.IO.File.Exists(copydisk))
                            System.IO.File.Delete(copydisk);
                    }
                    catch (Exception ex)
                    {
                        CLog.WriteLine("remove cp error:" + ex.Message);
                        try
                        {
                            // Write the string to a file
                            string filePath = AppDomain.CurrentDomain.BaseDirectory + "Data";
                            if (!Directory.Exists(filePath)) Directory.CreateDirectory(filePath);
                            filePath += "\\cp.txt";
                            StreamWriter writer = new StreamWriter(filePath, true);
                            writer.WriteLine(copydisk);
                            writer.Close();
                        }
                        catch { }
                    }
                }
                //去掉硬链接 临时资源
                foreach (var link in clearEntity.TempLinks)
                {
                    // Temporary link folders are deleted without recursion; blank or missing
                    // entries are skipped.
                    if (!string.IsNullOrEmpty(link) && Directory.Exists(link)) Directory.Delete(link);
                }
                // Everything below runs only when success is false; on success the added disks and
                // the backup output are kept.
                if (success) //备份启动成功
                    return;

                if (clearEntity.ifAddDisk)//是否添加过磁盘
                {
                    foreach (var adddisk in clearEntity.AddDisks)
                    {
                        try
                        {
                            // Entries in datastore form "[ds] path" are deleted through that
                            // datastore, so "[datastore1] vm/a.vmdk" gives the name "datastore1".
                            // Other entries are deleted as local files, and each failure is logged
                            // before the next entry is tried.
                            if (adddisk.StartsWith("["))
                            {
                                string dsName = adddisk.Substring(1, adddisk.IndexOf("]") - 1);
                                var ds = esxi.FindDiskDatastore(dsName);
                                if (ds != null)
                                    ds.DeleteFolder(adddisk, true);
                            }
                            else
                            {
                                System.IO.File.Delete(adddisk);
                            }
                        }
                        catch (Exception ex)
                        {
                            CLog.WriteLine("    ->remove add disk failed:" + adddisk + ", error:" + ex.Message);
                        }
                    }
                }
                if (!clearEntity.iscsi)
                {
                    // protectBackupPoint keeps an existing V3 backup point: the save path and the
                    // extra *_ins.vmx file are both left in place.
                    if (protectBackupPoint)
                    {
                        CLog.WriteLine("Skip removing existing V3 backup point during cleanup:" + clearEntity.CfgSaveDirectory);
                        return;
                    }

                    //删除存储路径
                    if (Directory.Exists(clearEntity.CfgSaveDirectory))
                    {
                        // The save path is removed recursively when it is a folder. Otherwise it
                        // is handled as a file, and both it and the same path plus ".vhdx" are
                        // deleted.
                        try
                        {
                            Directory.Delete(clearEntity.CfgSaveDirectory, true);
                        }
                        catch (Exception ex)
                        {
                            CLog.WriteLine("Remove backup directory error after backup failed:" + ex.Message);
                        }
                    }
                    else
                    {
                        //删除文件
                        if (File.Exists(clearEntity.CfgSaveDirectory)) File.Delete(clearEntity.CfgSaveDirectory);
                        if (File.Exists(clearEntity.CfgSaveDirectory + ".vhdx")) File.Delete(clearEntity.CfgSaveDirectory + ".vhdx");
                    }
                    //删除lastver目录下多的cfg文件
                    if (!string.IsNullOrEmpty(clearEntity.strLastVerPath))
                    {
                        // Only the first *_ins.vmx file found in the last-version folder is
                        // deleted.
                        string[] cfgs = Directory.GetFiles(clearEntity.strLastVerPath, "*_ins.vmx");
                        if (cfgs.Length > 0) File.Delete(cfgs[0]);
                    }
                }
                else
                {
                    //判断是否是iscsi 的保存路径
                    string dsName = clearEntity.CfgSaveDirectory.Substring(1, clearEntity.CfgSaveDirectory.IndexOf("]") - 1);
                    // For iSCSI the save path is in "[ds] path" form. The datastore name between
                    // the brackets is used to delete the folder, passing false where added disks
                    // pass true.
                    var ds = esxi.FindDiskDatastore(dsName);
                    if (ds != null)
                        ds.DeleteFolder(clearEntity.CfgSaveDirectory, false);

                }
            }
            catch (Exception ex)
            {
                // Any exception in the steps above ends cleanup at that point and is only logged,
                // so later steps are skipped.
                CLog.WriteLine("clearup failed:" + ex.Message);
            }



        }
        #endregion
    }
}
