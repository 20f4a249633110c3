/*
 * Copies virtual-disk sectors through VDDK. Run builds a plan of CDiskCopy entries (PlanBackup for
 * task mode 1, PlanRestore for mode 2), and CopyDisk streams each entry in blocks of BlockSectors.
 * Each entry holds deferred open functions and optional change areas. Progress, done bytes and
 * error fields are instance state: Run resets them and the getters read them. A backup writes the
 * areas it copied to a per-disk change file, and a later restore of that point writes only those
 * areas.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using VDDK;

namespace VDDKWrapper
{
    /// <summary>
    /// 虚拟机磁盘备份/恢复: 经 VDDK 读取快照中的磁盘写入备份点, 或把备份点写回虚拟机磁盘.
    /// 备份点中每个磁盘是一个本地 monolithicFlat vmdk (描述文件 + "-flat.vmdk"), 以源磁盘的文件名命名;
    /// 增量/差异备份只写变化区, 并把这些变化区 (扇区 起始,长度) 记在 "&lt;名&gt;-change.aci".
    /// </summary>
    public class CVDDkOperater
    {
        public const int STATUS_STOP = 5;               //SetStatus: 停止任务
        public const int ERROR_TASK_CANCEL = 4300;
        public const int ERROR_DISK_TRANSFER = 4310;
        private const int BlockSectors = 2048;          //每次读写 1 MiB

        private class CDiskCopy
        {
            /// <summary>
            /// Source and Target are factories, so planning opens no disk. Target receives the
            /// source's capacity so that a new backup disk is created at the same size.
            /// </summary>
            public Func<VixDisk> Source;
            public Func<long, VixDisk> Target;          //参数: 源磁盘扇区数
            /// <summary>
            /// Each area is {start sector, sector count}, as ReadAreas decodes it.
            /// </summary>
            public List<long[]> Areas;                  //null: 整盘
            public long Sectors;
            public string ChangeFile;                   //备份时写变化区的文件
        }

        private string m_strVmName;
        /// <summary>
        /// Run never resets this field, so a stop set before a run ends that run at its first
        /// block.
        /// </summary>
        private volatile int m_iStatus;
        private int m_iProgress;
        private long m_lDoneBytes;
        private long m_lPlanBytes;
        private int m_iErrorCode;
        private int m_iHResult;
        private string m_strErrorInfo = "";

        public CVDDkOperater(string vmName)
        {
            m_strVmName = vmName;
        }

        /// <summary>
        /// nasPath and traceId are unused. The run uses whatever iTaskMode the caller put in param.
        /// </summary>
        public int Execute(EXECUTE_PARAM param, string nasPath, string traceId = null)
        {
            return Run(param);
        }

        public int BackupVMDisks(int iTaskMode, ARG_VDDK param)
        {
            param.iTaskMode = iTaskMode;
            return Run(param);
        }

        public int GetProgress() { return m_iProgress; }
        /// <summary>
        /// Returns the bytes copied so far, not the planned total m_lPlanBytes.
        /// </summary>
        public long GetTaskTotalSize() { return m_lDoneBytes; }
        public int GetErrorCode() { return m_iErrorCode; }
        public string GetErrorInfo() { return m_strErrorInfo; }
        public int GetHResult() { return m_iHResult; }
        public void SetStatus(int status) { m_iStatus = status; }

        public static int CreateBackupDirectory(string path)
        {
            try
            {
                Directory.CreateDirectory(CFileHelper.LocalPath(path));
                return 0;
            }
            catch (Exception e)
            {
                return e.HResult;
            }
        }

        private int Run(ARG_VDDK p)
        {
            m_iProgress = 0;
            m_lDoneBytes = 0;
            m_iErrorCode = 0;
            m_iHResult = 0;
            m_strErrorInfo = "";
            try
            {
                List<CDiskCopy> copies;
                // Backup mode 6 and modes outside 1 to 10 reach the NotSupportedException. Task
                // mode 2 ignores iBackupMode.
                if (p.iTaskMode == 1 && p.iBackupMode >= 1 && p.iBackupMode <= 10 && p.iBackupMode != 6)
                    copies = PlanBackup(p);
                else if (p.iTaskMode == 2)
                    copies = PlanRestore(p);
                else
                    throw new NotSupportedException("task mode " + p.iTaskMode + ", backup mode " + p.iBackupMode);

                // Whole-disk entries count their Sectors, area entries the sum of their lengths.
                // For example, a 100-sector full disk plus areas {0,8} and {64,16} gives 124
                // sectors times SectorSize.
                m_lPlanBytes = copies.Sum(c => c.Areas == null ? c.Sectors : c.Areas.Sum(a => a[1])) * VixDiskLib.SectorSize;
                foreach (CDiskCopy copy in copies)
                {
                    // A stop leaves the earlier disks complete and the current one partly written.
                    if (!CopyDisk(copy))
                    {
                        m_iErrorCode = ERROR_TASK_CANCEL;
                        m_strErrorInfo = "VM " + m_strVmName + ": task stopped";
                        return m_iErrorCode;
                    }
                }
                m_iProgress = 100;
                return 0;
            }
            catch (Exception e)
            {
                // Any exception, including a failed VDDK open, ends the run with
                // ERROR_DISK_TRANSFER. Its HResult is kept separately for GetHResult.
                m_iErrorCode = ERROR_DISK_TRANSFER;
                m_iHResult = e.HResult;
                m_strErrorInfo = "VM " + m_strVmName + ": " + e.Message;
                return m_iErrorCode;
            }
        }

        /// <summary>"[ds] vm/vm.vmdk" 或本地路径中的文件名.</summary>
        private static string DiskFileName(string path)
        {
            // "[ds] vm/vm.vmdk" gives "vm.vmdk". When no separator is present, LastIndexOfAny
            // returns -1 and the whole trimmed path is kept.
            return path.Substring(path.LastIndexOfAny(new[] { '/', '\\', ']' }) + 1).Trim();
        }

        /// <summary>
        /// 备份模式 1/4 完整, 2/3/5 增量/差异 (快照磁盘写入本地备份磁盘); 7 完整, 8 增量 (快照磁盘直接写入目标虚拟机
        /// desVmxSpec 的磁盘 desname); 9 本地磁盘 filename 写入目标虚拟机磁盘 desname, 10 同 9 (从挂载的还原点恢复原虚拟机).
        /// </summary>
        private List<CDiskCopy> PlanBackup(ARG_VDDK p)
        {
            var copies = new List<CDiskCopy>();
            int mode = p.iBackupMode;
            // Modes 1, 4, 7, 9 and 10 copy whole disks. Modes 7 to 10 write to the destination VM
            // instead of the backup directory.
            bool full = mode == 1 || mode == 4 || mode == 7 || mode >= 9, toVm = mode >= 7;
            VixConnection conn = mode >= 9 ? VixDiskLib.Connect(null, null, null, null, null, null)
                : VixDiskLib.Connect(p.serverName, p.username, p.password, p.thumbPrint, p.vmxSpec, p.snapSpec);
            // Server name and vmx spec fall back to the source values when empty. Credentials and
            // thumbprint fall back only when null.
            VixConnection des = !toVm ? null : VixDiskLib.Connect(string.IsNullOrEmpty(p.desServerName) ? p.serverName : p.desServerName,
                p.desUsername ?? p.username, p.desPassword ?? p.password, p.desThumbPrint ?? p.thumbPrint,
                string.IsNullOrEmpty(p.desVmxSpec) ? p.vmxSpec : p.desVmxSpec, null);
            string dir = p.strbackupFile;
            // change.aci (在 strbackupLocalFile 目录, 否则在备份点): 各磁盘的变化区依次排列, 每盘 changearealength 项.
            string changeFile = (string.IsNullOrEmpty(p.strbackupLocalFile) ? dir : p.strbackupLocalFile) + "change.aci";
            byte[] changes = CFileHelper.IsFileExist(changeFile) == 1 ? File.ReadAllBytes(CFileHelper.LocalPath(changeFile)) : new byte[0];
            // item indexes change.aci entries of 16 bytes each. Only incremental disks with
            // changearealength above 0 advance it, so disks must appear in the file's order.
            int item = 0;
            foreach (BACKUP_DISK_PARAM d in p.listDisks)
            {
                string source = mode >= 9 ? CFileHelper.LocalPath(d.filename) : d.filename;
                string target = CFileHelper.LocalPath(dir + DiskFileName(string.IsNullOrEmpty(d.desname) ? d.filename : d.desname));
                var copy = new CDiskCopy
                {
                    Source = () => VixDiskLib.Open(conn, source, true),
                    // 已有的备份磁盘 (create 为 0) 直接写入, 否则新建.
                    Target = sectors => toVm ? VixDiskLib.Open(des, d.desname, false)
                        : d.create == 0 && File.Exists(target) ? VixDiskLib.Open(VixDiskLib.Connect(null, null, null, null, null, null), target, false)
                        : VixDiskLib.Create(target, sectors),
                    Sectors = d.total_sectors,
                    ChangeFile = toVm ? null : target.Substring(0, target.Length - ".vmdk".Length) + "-change.aci"
                };
                if (!full && d.changearealength > 0)
                {
                    copy.Areas = ReadAreas(changes, item, d.changearealength);
                    item += d.changearealength;
                }
                copies.Add(copy);
            }
            return copies;
        }

        /// <summary>按恢复链 (完整备份在前) 依次写入: 有变化区文件的备份点只写其变化区.</summary>
        private List<CDiskCopy> PlanRestore(ARG_VDDK p)
        {
            var copies = new List<CDiskCopy>();
            VixConnection local = VixDiskLib.Connect(null, null, null, null, null, null);
            VixConnection conn = VixDiskLib.Connect(p.serverName, p.username, p.password, p.thumbPrint, p.vmxSpec, null);
            foreach (RESTORE_DISK_PARAM d in p.listDisks)
            {
                foreach (string ver in p.listRestoteFiles)
                {
                    // Every chain directory is tried for every disk; a backslash is appended when
                    // the directory has no trailing separator.
                    string file = CFileHelper.LocalPath(ver.EndsWith("\\") || ver.EndsWith("/") ? ver : ver + "\\") + DiskFileName(d.filename);
                    // 即时备份点 (InstantRestoreFiles) 中的磁盘是快照子盘 "名-00000N.vmdk"
                    if (!File.Exists(file) && p.InstantRestoreFiles != null)
                        file = p.InstantRestoreFiles.Cast<InstantRestoreFile>().Where(f => f.restoreFile.TrimEnd('/', '\\') == ver.TrimEnd('/', '\\')).SelectMany(f => f.listDisks.Cast<string>())
                            .FirstOrDefault(f => Regex.Replace(DiskFileName(f), @"-\d{6}\.vmdk$", ".vmdk") == DiskFileName(d.filename)) ?? file;
                    // A point without this disk's file is skipped. A disk found in no point adds
                    // no entry, and the run still succeeds.
                    if (!File.Exists(file))
                        continue;
                    // Entries follow chain order, so later incremental areas overwrite data from
                    // earlier points.
                    string changeFile = file.Substring(0, file.Length - ".vmdk".Length) + "-change.aci";
                    byte[] changes = File.Exists(changeFile) ? File.ReadAllBytes(changeFile) : null;
                    copies.Add(new CDiskCopy
                    {
                        Source = () => VixDiskLib.Open(local, file, true),
                        Target = sectors => VixDiskLib.Open(conn, d.newfilename, false),
                        Areas = changes == null ? null : ReadAreas(changes, 0, changes.Length / 16),
                        Sectors = d.total_sectors
                    });
                }
            }
            return copies;
        }

        private static List<long[]> ReadAreas(byte[] changes, int first, int count)
        {
            var areas = new List<long[]>();
            // Entry i starts at byte i*16, so first 3 with count 2 reads bytes 48 to 79. Too short
            // an array makes BitConverter throw.
            for (int i = first; i < first + count; i++)
                areas.Add(new[] { BitConverter.ToInt64(changes, i * 16), BitConverter.ToInt64(changes, i * 16 + 8) });
            return areas;
        }

        /// <summary>false: 任务被停止.</summary>
        private bool CopyDisk(CDiskCopy copy)
        {
            byte[] buffer = new byte[BlockSectors * VixDiskLib.SectorSize];
            using (VixDisk src = copy.Source())
            using (VixDisk dst = copy.Target(src.Capacity))
            {
                // Without areas the copy runs to the source's Capacity, not the planned Sectors.
                foreach (long[] area in copy.Areas ?? new List<long[]> { new[] { 0L, src.Capacity } })
                {
                    for (long s = area[0]; s < area[0] + area[1]; s += BlockSectors)
                    {
                        if (m_iStatus == STATUS_STOP)
                            return false;
                        // The last block of an area is shortened: area {0, 3000} copies 2048
                        // sectors, then 952.
                        long n = Math.Min(BlockSectors, area[0] + area[1] - s);
                        src.Read(s, n, buffer);
                        dst.Write(s, n, buffer);
                        m_lDoneBytes += n * VixDiskLib.SectorSize;
                        // Capped at 99, so 100 comes only from Run finishing. A zero plan keeps
                        // progress at 0.
                        m_iProgress = m_lPlanBytes == 0 ? 0 : (int)(m_lDoneBytes * 99 / m_lPlanBytes);
                    }
                }
            }
            // The change file is written only after the disk is copied and closed. A whole-disk
            // backup deletes the old change file, so a restore of this point writes the whole
            // disk.
            if (copy.ChangeFile != null)
            {
                if (copy.Areas == null)
                    File.Delete(copy.ChangeFile);
                else
                    File.WriteAllBytes(copy.ChangeFile, copy.Areas.SelectMany(a => BitConverter.GetBytes(a[0]).Concat(BitConverter.GetBytes(a[1]))).ToArray());
            }
            return true;
        }
    }
}
