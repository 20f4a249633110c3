/*
 * Static helpers for restoring a Hyper-V VM from a backup mount point: checking host CPU and
 * memory, rejecting older server versions, reading the saved JSON VM config, rebuilding and
 * merging virtual-disk chains, and fixing config paths for the import command. Each PowerShell
 * command is built as text, with paths passed through QuotePS, and run through PSHelper over the
 * WSMan connection. Callers pass a logs list that collects messages, and many command failures are
 * logged there rather than thrown. ProcessDiskName fills the caller's dicReplace and tempCopyFiles
 * collections, and dicReplace keeps a shared parent disk from being swapped twice.
 */
using WELBELOR.HyperV.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Management;
using System.Management.Automation.Runspaces;
using System.Text;

namespace WELBELOR.HyperV.API
{
    internal class CMMUtils
    {
        // Separator of the paths this program builds (a backslash on Windows).
        private static readonly string Sep = System.IO.Path.DirectorySeparatorChar.ToString();
        /// <summary>
        /// Returns (error code, message, enough). A failed WMI query gives code 0 with the message.
        /// Too little CPU or memory gives CResourceNotEnough. A second query, made with the flag
        /// set to true, must also show enough, but its failure returns code 0, an empty message and
        /// false.
        /// </summary>
        internal static Tuple<int,string,bool> CheckHostResource(RestoreContext Context,List<string> logs)
        {
            // When a new VM id will be generated, the query gets an empty id instead of the
            // backup's VMId. Item1 is an error text, and Item2 and Item3 are the CPU and memory
            // amounts compared below.
            var infos = WmiHelper.GetAvailableDynamicCpuAndMemroy(Context.GenerateNewId ? "" : Context.VMId, false);
            string sInfo = "";
            if (!String.IsNullOrEmpty(infos.Item1))
            {
                sInfo = "check cpu and memory resource failed:" + infos.Item1;
                logs.Add(sInfo);
                return new Tuple<int, string, bool>(0, sInfo, false);
            }
            logs.Add(string.Format("check resource:cpu:{0},memory:{1},need->cpus:{2},cpucors:{3}", infos.Item2, infos.Item3, Context.Cpus, Context.CpuCores));

            // A Cpus of 0 counts as 1: Cpus 0 with CpuCores 4 needs 4, and Cpus 2 with CpuCores 4
            // needs 8.
            var checkCpus = (Context.Cpus == 0 ? 1 : Context.Cpus) * Context.CpuCores;
            if (infos.Item2 < checkCpus || infos.Item3 < Context.MemorySize)
            {
                sInfo = string.Format("resource not enough! cpu:need->{0},current->{1}; memory:need->{2},current->{3}",
                    checkCpus, infos.Item2, Context.MemorySize, infos.Item3);
                logs.Add(sInfo);
                return new Tuple<int, string, bool>((int)Constant.ErrorCode.CResourceNotEnough, "hyper-V host cpu or memory resource not enough", false);
            }
            infos = WmiHelper.GetAvailableDynamicCpuAndMemroy(Context.GenerateNewId ? "" : Context.VMId,true);
            if (!String.IsNullOrEmpty(infos.Item1))
                return new Tuple<int, string, bool>(0, "", false);
            if (infos.Item2 < checkCpus || infos.Item3 < Context.MemorySize)
                return new Tuple<int, string, bool>(0, "", false);
            return new Tuple<int, string, bool>(0, "", true);
        }

        /// <summary>
        /// Returns false on Server 2012 R2, 2012 and 2008 R2, and true for any other value the
        /// detector returns.
        /// </summary>
        internal static bool CheckOS()
        {
            var serverVersion = WindowsServerVersionDetector.GetServerVersion();
            switch (serverVersion)
            {
                case WindowsServerVersionDetector.ServerVersion.Server2012R2:
                case WindowsServerVersionDetector.ServerVersion.Server2012:
                case WindowsServerVersionDetector.ServerVersion.Server2008R2:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Wraps a value in single quotes for PowerShell, doubling each ASCII apostrophe and each
        /// typographic single quote PowerShell also treats as a quote mark, so a'b becomes 'a''b'.
        /// Null becomes ''.
        /// </summary>
        private static string QuotePS(string value)
        {
            var sb = new StringBuilder("'");
            foreach (var c in value ?? "")
            {
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
                    sb.Append(c);
                sb.Append(c);
            }
            return sb.Append('\'').ToString();
        }

        /// <summary>
        /// Merges each child disk listed in the version's inc file into its parent. It relinks
        /// first so that Merge-VHD follows the chain written in the file. A failed command is
        /// logged and the next line is still processed.
        /// </summary>
        internal static void MergeToBase(string mountPoint,int backVersion,WSManConnectionInfo connect,List<string> logs)
        {
            // The version is zero-padded to three digits, so backVersion 7 reads inc007.txt.
            string ivcTxtPath = mountPoint + Sep + "inc" + backVersion.ToString("000") + ".txt";
            string[] incFiles = System.IO.File.ReadAllLines(ivcTxtPath);
            var vhdDir = mountPoint + Sep + "Virtual Hard Disks";
            foreach (string line in incFiles)
            {
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }
                // Each non-empty line must be child,parent with file names relative to the Virtual
                // Hard Disks folder. A line with an empty parent name is skipped.
                var items = line.Split(',');
                var childVhd = vhdDir + Sep + items[0];
                var partentVhd = vhdDir + Sep + items[1];
                if (string.IsNullOrEmpty(items[1]))
                {
                    continue;
                }
                // A missing child falls back to its .vhdx name: d.avhdx and d.avhd both become
                // d.vhdx.
                if (!System.IO.File.Exists(childVhd))
                    childVhd = childVhd.Replace(".avhdx", ".vhdx").Replace(".avhd", ".vhdx");
                if (!System.IO.File.Exists(partentVhd))
                    partentVhd = partentVhd.Replace(".avhdx", ".vhdx").Replace(".avhd", ".vhdx");
                // A parent is tried as .vhdx in place of a plain .vhd only when it is still
                // missing.
                if (!System.IO.File.Exists(partentVhd) && partentVhd.EndsWith(".vhd"))
                    partentVhd = partentVhd.Replace(".vhd", ".vhdx");
                var cmdText = "Set-VHD -path " + QuotePS(childVhd) + " -ParentPath " + QuotePS(partentVhd) + " -IgnoreIdMismatch";
                string result = PSHelper.ExecuteCommandWithProcess(connect, cmdText);
                if (!string.IsNullOrEmpty(result))
                    logs.Add("set data failed:" + result);
                cmdText = "Merge-VHD -Path " + QuotePS(childVhd) + " -Destination " + QuotePS(partentVhd);
                result = PSHelper.ExecuteCommandWithProcess(connect, cmdText);
                if (!string.IsNullOrEmpty(result))
                    logs.Add("merge data failed:" + result);
            }
        }

        /// <summary>
        /// Reads cfg.txt in the mount point as JSON. A missing or empty file, or JSON that fails to
        /// deserialize, gives null.
        /// </summary>
        internal static Common.BackupVmConfig GetVmConfig(string mountPoint)
        {
            var configPath = mountPoint + Sep + "cfg.txt";
            if (!System.IO.File.Exists(configPath))
                return null;
            var strConf = System.IO.File.ReadAllText(configPath);
            if (string.IsNullOrEmpty(strConf))
                return null;
            try
            {
                var conf = JsonConvert.DeserializeObject<BackupVmConfig>(strConf);
                return conf;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// True for base disks (.vhd or .vhdx, in any case) and false for differencing .avhd and
        /// .avhdx files.
        /// </summary>
        private static bool IsPrimaryDisk(string file)
        {
            file = file.ToLower();
            return file.EndsWith(".vhd") || file.EndsWith(".vhdx");
        }
        /// <summary>
        /// For each clone disk not yet in hardPath, places an empty template disk of matching kind
        /// under its name and points it at its parent with Set-VHD. With MergeVHD, the real parent
        /// is first renamed to .bak and replaced by a template that is relinked to its own parent.
        /// dicReplace maps each placeholder to its .bak file.
        /// </summary>
        internal static void ProcessDiskName(string hardPath, List<string> cloneDisks,Dictionary<string,string> dicReplace, 
            List<string> tempCopyFiles,BackupVmConfig vmConfig,WSManConnectionInfo connect,BackupBase backupBase)
        {
            foreach (var cloneDisk in cloneDisks)
            {
                // Only the file name after the last separator is kept. A path with no separator is
                // used whole, because LastIndexOf gives -1.
                var hardDestFile = hardPath + Sep + cloneDisk.Substring(cloneDisk.LastIndexOf(Sep) + 1);
                // An existing destination is left as is and gets no template, no link and no
                // tempCopyFiles entry.
                if (System.IO.File.Exists(hardDestFile))
                {
                    continue;
                }
                // The template format follows the clone's extension: .vhdx and .avhdx pick the
                // VHDX templates and anything else picks the VHD ones, while IsPrimaryDisk chooses
                // between the base and snapshot templates.
                var avhdx = cloneDisk.ToLower().EndsWith(".vhdx") || cloneDisk.ToLower().EndsWith(".avhdx");
                var initPath = AppDomain.CurrentDomain.BaseDirectory + Sep + "Init" + Sep + (IsPrimaryDisk(cloneDisk) ?
                    (avhdx ? "tmp.vhdx" : "test.vhd") :
                    (avhdx ? "tmp_snapshot.avhdx" : "test_snapshot.avhd"));
                System.IO.File.Copy(initPath, hardDestFile);

                var toFileName = cloneDisk.Substring(cloneDisk.LastIndexOf(Sep) + 1).ToLower();
                // The default parent name is derived by backupBase from the clone's file name. A
                // DiskChains entry whose file name matches (case-insensitive) and has a ParentPath
                // overrides it with that parent's file name in hardPath.
                var parentPath = hardPath + Sep + backupBase.GetAVHDXBaseName(cloneDisk.Substring(cloneDisk.LastIndexOf(Sep) + 1));
                var childDisk = vmConfig.DiskChains.Find(dc => backupBase.GetFileLastName(dc.Path,false).ToLower() == toFileName);
                if (childDisk != null && !string.IsNullOrEmpty(childDisk.ParentPath))
                    parentPath = hardPath + Sep + backupBase.GetFileLastName(childDisk.ParentPath, false);
                // A disk whose computed parent is itself is not linked.
                if (parentPath != hardDestFile)
                {
                    if (vmConfig.MergeVHD && !dicReplace.ContainsKey(parentPath))
                    {
                        var newBasePath = parentPath + ".bak";
                        System.IO.File.Move(parentPath, newBasePath);
                        tempCopyFiles.Add(newBasePath);
                        parentPath = hardPath + Sep + parentPath.Substring(parentPath.LastIndexOf(Sep) + 1);
                        // The placeholder's base or snapshot template follows the parent's
                        // extension, but its VHD or VHDX format still comes from the child's avhdx
                        // flag.
                        initPath = AppDomain.CurrentDomain.BaseDirectory + Sep + "Init" + Sep + 
                            (IsPrimaryDisk(parentPath) ? 
                        (avhdx ? "tmp.vhdx" : "test.vhd") :
                        (avhdx ? "tmp_snapshot.avhdx" : "test_snapshot.avhd"));
                        System.IO.File.Copy(initPath, parentPath);

                        toFileName = parentPath.Substring(parentPath.LastIndexOf(Sep) + 1).ToLower();
                        // Looks up the parent's own chain entry so the placeholder can be linked
                        // to the grandparent. Without such an entry the placeholder stays
                        // unlinked.
                        childDisk = vmConfig.DiskChains.Find(dc => backupBase.GetFileLastName(dc.Path, false).ToLower() == toFileName);
                        if (childDisk != null && !string.IsNullOrEmpty(childDisk.ParentPath))
                        {
                            var parParentPath = hardPath + Sep + backupBase.GetFileLastName(childDisk.ParentPath, false);
                            var cmdText = "Set-VHD -path " + QuotePS(parentPath) + " -ParentPath " + QuotePS(parParentPath) + "  -IgnoreIdMismatch";
                            PSHelper.ExecuteCommand(connect, cmdText);
                        }
                        if (!dicReplace.ContainsKey(parentPath))
                            dicReplace.Add(parentPath, newBasePath);
                    }
                    // The clone's template is linked last, after any placeholder has been created
                    // at parentPath. IgnoreIdMismatch lets Set-VHD accept a parent whose disk id
                    // differs from the one the template records.
                    var cmdText1 = "Set-VHD -path " + QuotePS(hardDestFile) + " -ParentPath " + QuotePS(parentPath) + "  -IgnoreIdMismatch";
                    var setResult = PSHelper.ExecuteCommand(connect, cmdText1);
                }
                // With ConvertVHD or MergeVHD, each newly created clone file is also recorded in
                // tempCopyFiles.
                if(vmConfig.ConvertVHD || vmConfig.MergeVHD)
                    tempCopyFiles.Add(hardDestFile);
            }
        }

        /// <summary>
        /// Ensures the host's VM config folder exists. It also appends a -Path argument for the
        /// config destination to the import command in sbImp when that folder exists.
        /// </summary>
        internal static void CheckHyperVConfig(PSHost host, RestoreContext Context,StringBuilder sbImp, List<string> logs)
        {
            if (host != null)
            {
                logs.Add("hostCfgPath:" + host.VirtualMachinePath);
                // A null or missing folder is replaced. Null or empty gets the default Hyper-V
                // folder on C:. Otherwise everything after the first three characters is kept
                // under C:\, so D:\Hyper-V becomes C:\Hyper-V.
                if (!Directory.Exists(host.VirtualMachinePath ?? ""))
                {
                    if (string.IsNullOrEmpty(host.VirtualMachinePath))
                        host.VirtualMachinePath = @"C:\ProgramData\Microsoft\Windows\Hyper-V";
                    else
                        host.VirtualMachinePath = @"C:\" + host.VirtualMachinePath.Substring(3);
                    logs.Add("newCfgPath:" + host.VirtualMachinePath);
                    // Creating the folder and registering it with Set-VMHost are logged on
                    // failure, not thrown.
                    try
                    {
                        if (!Directory.Exists(host.VirtualMachinePath))
                            Directory.CreateDirectory(host.VirtualMachinePath);
                        var result = PSHelper.ExecuteCommandWithProcess(Context.Connect, "Set-VMHost -VirtualMachinePath " + QuotePS(host.VirtualMachinePath));
                        if (!String.IsNullOrEmpty(result))
                        {
                            logs.Add("set host vm config dir failed:" + result);
                        }
                    }
                    catch (Exception ex)
                    {
                        logs.Add("create cfg path ex:" + ex.Message);
                    }
                }
            }
            if (Directory.Exists(Context.RestoreTo.ConfigDestPath))
            {
                var destPath = Context.RestoreTo.ConfigDestPath;
                logs.Add(" destcfgpath:" + destPath);
                // Strips a trailing Virtual Machines folder, then a folder ending with the new VM
                // name, both case-insensitive. With NewVMName NewVm, D:\VMs\NewVm\Virtual Machines
                // becomes D:\VMs, and a bare drive such as D: gets its separator back.
                if (destPath.ToLower().EndsWith("Virtual Machines".ToLower()))
                    destPath = destPath.Substring(0, destPath.LastIndexOf(Sep));
                if (destPath.EndsWith(Sep))
                    destPath = destPath.Substring(0, destPath.Length - 1);
                if (destPath.ToLower().EndsWith(Context.NewVMName.ToLower()))
                    destPath = destPath.Substring(0, destPath.LastIndexOf(Sep));
                if (destPath.EndsWith(Sep))
                    destPath = destPath.Substring(0, destPath.Length - 1);
                if (destPath.EndsWith(":"))
                    destPath += Sep;
                logs.Add(" finallycfgpath:" + destPath);
                // A path that no longer exists after trimming is only logged, and sbImp is left
                // unchanged.
                if (Directory.Exists(destPath))
                    sbImp.Append(" -Path " + QuotePS(destPath));
                else
                    logs.Add("path not exist:" + destPath);
            }
        }
    }
}
