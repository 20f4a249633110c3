/*
 * Runs one transfer command on the receiving Hyper-V host. The constructor deserializes the JSON
 * command, and DoOperate dispatches on its Command value. Each handler reads its own body, either
 * JSON or a bare path or id, and either does directory work or builds PowerShell scripts run
 * through TransferPSHelper. Most handlers return a serialized TransferResponse, reporting trouble
 * through ErrCode, ErrMessage and Logs. Exceptions from JSON parsing or path handling propagate to
 * the caller. String values taken from the command are wrapped with PsQuote before they go into
 * generated scripts.
 */
using AM.TransferCore;
using WELBELOR.HyperV.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using VMCommon;

namespace AM.TransferServer
{
    public class MigrateServer
    {
        /// <summary>
        /// Parsed command: Command selects the handler, and CommandBodyJsonString carries its
        /// argument.
        /// </summary>
        TransferCommand cmd;
        /// <summary>
        /// Deserialization happens here, so a malformed command throws before DoOperate runs.
        /// </summary>
        public MigrateServer(string command)
        {
            cmd = JsonConvert.DeserializeObject<TransferCommand>(command);
        }
     
        /// <summary>
        /// Maps each TransCmd to its handler. Share_NeteWork and CreateReceiveVM_With_Child_Files
        /// answer with an empty string rather than a serialized response, and an unmatched command
        /// returns plain error text.
        /// </summary>
        internal string DoOperate()
        {
            switch (cmd.Command)
            {
                case TransCmd.Create_ConfigPath:
                    {
                        return CreateDir();
                    }
                case TransCmd.Init_MigrateStatus:
                    {
                        return InitMigrateDirectory();
                    }
                case TransCmd.Share_NeteWork:
                    {
                        return "";
                    } 
                case TransCmd.ChangeVHDParentPath:
                    {
                        return SetVHD();
                    }
                // Same as ChangeVHDParentPath, but merges the child into the parent even when the
                // body's NeedMerge is false.
                case TransCmd.ChangeVHDParentPath_MergeFile:
                    {
                        return SetVHD(true);
                    }
                case TransCmd.CreateReceiveVM_With_Child_Files:
                    {
                        return "";
                    }
                case TransCmd.Import_VM_WithPlans:
                    {
                        return RegisterVM();
                    }
                case TransCmd.PowerOn_VM:
                    {
                        return PowerOnVM();
                    }
                case TransCmd.Remove_Files:
                    {
                        return RemoveFiles();
                    }
                case TransCmd.Remove_Directory:
                    {
                        return RemoveDirecotry();
                    }
                default:
                    {
                        return "Error:unknown command.";
                    }
            }
        }

        /// <summary>
        /// Builds a PowerShell single-quoted literal. Each apostrophe, including the typographic
        /// single-quote variants PowerShell also accepts, is doubled so it stays literal, e.g.
        /// O'Neil -&gt; 'O''Neil'. Null becomes ''.
        /// </summary>
        private static string PsQuote(string value)
        {
            StringBuilder sb = new StringBuilder("'");
            foreach (char c in value ?? "")
            {
                sb.Append(c);
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
                {
                    sb.Append(c);
                }
            }
            sb.Append("'");
            return sb.ToString();
        }

        /// <summary>
        /// The body is the VM id; the script looks the VM up by id and starts it. Any non-empty
        /// text returned by the helper is reported as the failure.
        /// </summary>
        private string PowerOnVM()
        {
            TransferResponse rsp = new TransferResponse();
            string err = TransferPSHelper.ExecuteCommandWithProcess(null, "$vm=Get-VM -ID " + PsQuote(cmd.CommandBodyJsonString) + ";Start-VM -VM $vm");
            if (!string.IsNullOrEmpty(err))
            {
                rsp.ErrMessage = "power on vm failed:" + err;
                rsp.Logs.Add(rsp.ErrMessage);
            }

            return JsonConvert.SerializeObject(rsp);
        }

        /// <summary>
        /// Validates the registration body before Hyper-V is touched: a missing entity or an empty
        /// hardDisks list answers with ErrCode 4070. The raw body is logged first, so it appears in
        /// the response in either case.
        /// </summary>
        private string RegisterVM()
        {
            string body = cmd.CommandBodyJsonString;
            TransferResponse respTemp = new TransferResponse();
            respTemp.Logs.Add("regcmd:" + cmd.CommandBodyJsonString);
            RemoteRegVmEntity entity = JsonConvert.DeserializeObject<RemoteRegVmEntity>(body);
            if (entity == null || entity.hardDisks == null || entity.hardDisks.Count == 0)
            {
                respTemp.ErrCode = 4070;
                respTemp.ErrMessage = "parameter is invalid.";
                return JsonConvert.SerializeObject(respTemp);
            }
            return RegisterVM_NoMerge(entity, respTemp);
        }
        /// <summary>
        /// Creates the VM from the first disk in controller order, then attaches the remaining
        /// disks and sets CPU count, snapshot location and VLAN. Disk file names come from
        /// hardDisks but the folder comes from realDisks[0], so all disks are looked up beside that
        /// first real disk.
        /// </summary>
        private string RegisterVM_NoMerge(RemoteRegVmEntity entity, TransferResponse response)
        {
            // Sorting by controller type, controller number, then disk number picks the boot disk;
            // e.g. an IDE 0/0 disk sorts before SCSI 0/0 because 'IDE' sorts before 'SCSI'.
            List<PSHardDiskDrive> pList = entity.hardDisks.OrderBy(mv => mv.ControllerType).ThenBy(mv1 => mv1.ControllerNumber).ThenBy(mv2 => mv2.DiskNumber).ToList();
            int ok = 1;
            string path = pList[0].Path;

            // Keeps only the file name of the source path. Without RegSnapshotDisk, a
            // differencing-disk name is mapped back to its base disk name.
            path = path.Substring(path.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            if (!entity.RegSnapshotDisk)
            {
                path = GetAVHDXBaseName(path);
            }
            // Derives the disk folder and the VM location. Example: realDisks[0] =
            // D:\R\vm1\Virtual Hard Disks\a.vhdx gives parent D:\R\vm1\Virtual Hard Disks and
            // deployPath D:\R. For D:\vm1\Virtual Hard Disks\a.vhdx, deployPath ends as D:.
            string parent = entity.realDisks[0].Substring(0, entity.realDisks[0].LastIndexOf(Path.DirectorySeparatorChar));
            path = System.IO.Path.Combine(parent, path);
            string deployPath = parent.Substring(0, parent.LastIndexOf(Path.DirectorySeparatorChar));
            if (deployPath.LastIndexOf(Path.DirectorySeparatorChar) > 0)
            {
                deployPath = deployPath.Substring(0, deployPath.LastIndexOf(Path.DirectorySeparatorChar));
            }
            response.Logs.Add("generation:" + entity.Generation);
            StringBuilder builder = new StringBuilder("");
            builder.Append("New-VM -VHDPath " + PsQuote(path));

            if (!string.IsNullOrEmpty(deployPath))
            {
                // A bare drive such as D: refers to that drive's current directory, so a backslash
                // is added to make it the drive root.
                if(deployPath.EndsWith(":"))
                {
                    deployPath += "\\";
                }
                builder.Append(" -Path " + PsQuote(deployPath));
            }
            builder.Append(string.Format(" -Generation {0}", entity.Generation));
            builder.Append(string.Format(" -MemoryStartupBytes {0}", entity.MemorySize));
            builder.Append(" -Name " + PsQuote(entity.VmName));
            response.Logs.Add("input switchName:" + entity.SwitchName);
            // The switch is passed only when the host has one whose name or id matches SwitchName
            // case-insensitively; otherwise -SwitchName is omitted.
            List<PSwitch> switchList = GetVMSwitch(response.Logs);
            if (switchList.Count > 0 && !string.IsNullOrEmpty(entity.SwitchName))
            {
                response.Logs.Add("target switchs count:" + switchList.Count);
                bool hasSwitch = switchList.Exists(mv => mv.Name.ToLower() == entity.SwitchName.ToLower());//SwitchName need be same as guid or name
                var sw = switchList.Find(mv => mv.Id.ToString().ToLower() == entity.SwitchName.ToLower());
                
                if (hasSwitch || sw != null)
                {
                    response.Logs.Add("input switchName:" + entity.SwitchName);

                    // A name match uses the input as given; an id match substitutes the switch's
                    // name, because -SwitchName takes a name.
                    if (hasSwitch)
                    {
                        builder.Append(" -SwitchName " + PsQuote(entity.SwitchName));
                    }
                    else
                    {
                        builder.Append(" -SwitchName " + PsQuote(sw.Name));
                    }
                }
            }
            string command = builder.ToString();
            response.Logs.Add(Environment.NewLine + "new vm....");
            response.Logs.Add(command);
            string value = TransferPSHelper.ExecuteCommandWithProcess(null, command, true);
            response.Logs.Add(Environment.NewLine + "NewVm Result =>" + value);
            // If the output contains 'Generation', the same command is rerun with the '
            // -Generation N' fragment removed. ok is always 1 here, so only the text decides.
            if (ok != 0 && value.IndexOf("Generation") >= 0)
            {
                string arg = string.Format(" -Generation {0}", entity.Generation);
                command = command.Replace(arg, "");
                value = TransferPSHelper.ExecuteCommandWithProcess(null, command, true);

            }
            bool r = true;
            // Success means a 36-character result that does not start with 'Error:', the length of
            // a hyphenated GUID. That id goes into ResponseAttach and is reused below for
            // controller queries.
            if (!value.StartsWith("Error:") && value.Length == 36 && r)
            {
                response.ResponseAttach = value;
                response.Logs.Add("New Vm success: New VMID:" + value);
                //success
                TransferPSHelper.ExecuteCommandWithProcess(null, string.Format("Set-VMProcessor -VMName {0} -Count {1}", PsQuote(entity.VmName), entity.CpuCores));
                // Walks the disks in their original order and skips the boot disk New-VM already
                // attached, matched by Path. Every other disk is attached from the same parent
                // folder with its original controller type, number and location.
                for (int i = 0; i < entity.hardDisks.Count; i++)
                {
                    if (entity.hardDisks[i].Path == pList[0].Path)
                    {
                        continue;
                    }
                    else
                    {
                        string name = entity.hardDisks[i].Path.Substring(entity.hardDisks[i].Path.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                        if (!entity.RegSnapshotDisk)
                        {
                            //remove _VHDX_, _VHD_
                            name = GetAVHDXBaseName(name);
                        }
                        string diskName = System.IO.Path.Combine(parent, name);
                        string type = entity.hardDisks[i].ControllerType;
                        var sb = new StringBuilder("Add-VMHardDiskDrive");
                        sb.Append(" -VmName " + PsQuote(entity.VmName));
                        sb.Append(" -ControllerType " + PsQuote(type));
                        sb.Append(string.Format(" -ControllerNumber '{0}'", entity.hardDisks[i].ControllerNumber));
                        sb.Append(string.Format(" -ControllerLocation '{0}'", entity.hardDisks[i].ControllerLocation));
                        sb.Append(" -Path " + PsQuote(diskName));
                        string msg = TransferPSHelper.ExecuteCommandWithProcess(sb.ToString());
                     
                        if (!string.IsNullOrEmpty(msg))
                        {
                            response.Logs.Add(string.Format(" attach disk failed, diskName:'{0}', type:{1},number:{2},loc:{3}, error:{4}", diskName, entity.hardDisks[i].ControllerType, entity.hardDisks[i].ControllerNumber, entity.hardDisks[i].ControllerLocation, msg));
                            // Generation 2 VMs have no IDE controller, so a failed IDE attach is
                            // retried on SCSI with the same number and location.
                            if (entity.Generation == 2 && entity.hardDisks[i].ControllerType == "IDE")
                            {
                                type = "SCSI";
                                sb = new StringBuilder("Add-VMHardDiskDrive");
                                sb.Append(" -VmName " + PsQuote(entity.VmName));
                                sb.Append(" -ControllerType " + PsQuote(type));
                                sb.Append(string.Format(" -ControllerNumber '{0}'", entity.hardDisks[i].ControllerNumber));
                                sb.Append(string.Format(" -ControllerLocation '{0}'", entity.hardDisks[i].ControllerLocation));
                                sb.Append(" -Path " + PsQuote(diskName));
                                msg = TransferPSHelper.ExecuteCommandWithProcess(sb.ToString());
                                if (!string.IsNullOrEmpty(msg))
                                {
                                    response.Logs.Add(string.Format(" re attach disk failed, diskName:'{0}', type:{1},number:{2},loc:{3}, error:{4}", diskName, entity.hardDisks[i].ControllerType, entity.hardDisks[i].ControllerNumber, entity.hardDisks[i].ControllerLocation, msg));
                                }
                            }
                            // Still failing on SCSI, whether original or retried: if the VM has no
                            // more SCSI controllers than the disk's controller number, one
                            // controller is added and the attach is retried once. E.g.
                            // ControllerNumber 1 with one existing controller gives 1 <= 1, so one
                            // is added.
                            if(!string.IsNullOrEmpty(msg) && type == "SCSI")
                            {
                                string vmId = value;
                                // Each output row is read as a VmController; only the number of
                                // rows is used.
                                PsResults<VmController> slist = TransferPSHelper.ExecuteCommands<VmController>(null, "Get-vm -ID \"" + vmId + "\" | Get-VMScsiController | select-object *");
                                if (slist.Succeeded)
                                {
                                    if (slist.Datas != null && slist.Datas.Count <= entity.hardDisks[i].ControllerNumber)
                                    {
                                        string serr = TransferPSHelper.ExecuteCommandWithProcess("Get-vm -ID \"" + vmId + "\" | Add-VMScsiController");
                                        if (string.IsNullOrEmpty(serr))
                                        {
                                            msg = TransferPSHelper.ExecuteCommandWithProcess(sb.ToString());
                                            if (!string.IsNullOrEmpty(msg))
                                            {
                                                response.Logs.Add(" second failed->ddd scsi controller:" + msg);
                                            }
                                        }
                                        else
                                        {
                                            response.Logs.Add(" add scsi controller failed:" + serr);
                                        }
                                    }
                                }

                            }

                        }
                    }
                }
                // Snapshot location and VLAN are applied after all disks. Failures here only add
                // log lines and leave ErrCode unchanged.
                string msg1 = TransferPSHelper.ExecuteCommandWithProcess("Set-VM -VMName " + PsQuote(entity.VmName) + " -SnapshotFileLocation " + PsQuote(entity.SnapshotPath));
                if (!string.IsNullOrEmpty(msg1))
                {
                    response.Logs.Add("set snapshot path failed:" + msg1);
                }
                response.Logs.Add("set vlan:" + entity.VLanID);
                // A VLAN id of 0 or below is skipped; a positive id is set in access mode for the
                // VM's network adapter.
                if (entity.VLanID > 0)
                {
                    string merr = TransferPSHelper.ExecuteCommandWithProcess(string.Format("Set-VMNetworkAdapterVlan -VMName {0} -Access -VlanId {1}", PsQuote(entity.VmName), entity.VLanID));
                    if (!string.IsNullOrEmpty(merr))
                    {
                        response.Logs.Add("set vm vlanid failed:" + merr);
                    }
                }
            }
            else
            {
                // Any other New-VM result is reported with ErrCode 4114 and the raw output.
                response.Logs.Add("Migrate failed:" + value);
                response.ErrCode = 4114;
                response.ErrMessage = "Failed to perform to migrage virtual machine :" + value;
            }
            return JsonConvert.SerializeObject(response);
        }
        /// <summary>
        /// Re-points a differencing disk at a new parent and can merge it into that parent. Both
        /// files must exist beforehand, or the call returns 4103. If Set-VHD reports an error, it
        /// is still accepted when Get-VHD shows the parent already equals ParentPath, compared
        /// case-insensitively.
        /// </summary>
        private string SetVHD(bool forceMerge = false)
        {
            TransferResponse response = new TransferResponse();
            RemoteDiskOperEntiy entity = JsonConvert.DeserializeObject<RemoteDiskOperEntiy>(cmd.CommandBodyJsonString);
            if (!File.Exists(entity.Path))
            {
                response.ErrCode = 4103;
                response.ErrMessage = "Path file does not exist.";
                return JsonConvert.SerializeObject(response);
            }
            if (!File.Exists(entity.ParentPath))
            {
                response.ErrCode = 4103;
                response.ErrMessage = "Parent file does not exist.";
                return JsonConvert.SerializeObject(response);
            }
            string script = "Set-vhd -path " + PsQuote(entity.Path) + " -ParentPath " + PsQuote(entity.ParentPath) + " -IgnoreIdMismatch";
            string msg = TransferPSHelper.ExecuteCommandWithProcess(null, script);
            if (!string.IsNullOrEmpty(msg))
            {
                var vinfo = GetVhdInfo(entity.Path);
                if (vinfo == null)
                {
                    response.Logs.Add("get vhd is null");
                }
                else
                {
                    response.Logs.Add("p:" + vinfo.ParentPath);
                }
                if (vinfo == null || vinfo.ParentPath.ToLower() != entity.ParentPath.ToLower())
                {
                    response.ErrCode = 4103;
                    response.ErrMessage = "change parent path failed:" + msg;
                    return JsonConvert.SerializeObject(response);
                }
            }
            // The merge runs only after the parent is confirmed, so the child merges into the
            // intended file.
            if(entity.NeedMerge || forceMerge)
            {
                script = "Merge-vhd -path " + PsQuote(entity.Path) + " -Destination " + PsQuote(entity.ParentPath);
                msg = TransferPSHelper.ExecuteCommandWithProcess(null, script);
                if (!string.IsNullOrEmpty(msg))
                {
                    response.ErrCode = 4103;
                    response.ErrMessage = "merge file failed:" + msg;
                    return JsonConvert.SerializeObject(response);
                }
            }
           
            return JsonConvert.SerializeObject(response);
        }
        /// <summary>
        /// Runs Get-VHD and returns the first row, or null when the query fails or returns nothing.
        /// An empty Path, or one equal to the lower-cased input, is replaced by the input as given.
        /// </summary>
        public PSVhdFilecs GetVhdInfo(string vhdPath)
        {
            string pscmd = "Get-VHD -Path " + PsQuote(vhdPath);
            PsResults<PSVhdFilecs> pslist = TransferPSHelper.ExecuteCommands<PSVhdFilecs>(null, pscmd);
            if (pslist.Succeeded && pslist.Datas != null && pslist.Datas.Count > 0)
            {
                if (string.IsNullOrEmpty(pslist.Datas[0].Path) || pslist.Datas[0].Path == vhdPath.ToLower())//get info by path returned  null, so fill path now
                {
                    pslist.Datas[0].Path = vhdPath;
                }
                return pslist.Datas[0];
            }

            return null;
        }
        /// <summary>
        /// Checks free space for TotalSize on the drive of TargetFolderPath, or lets CheckDiskSpace
        /// choose a folder via the ref name when none is given. It then creates a uniquely named VM
        /// folder with its subfolders and returns the updated entity JSON in ResponseAttach. A
        /// failed space check sets ErrCode but does not stop folder creation.
        /// </summary>
        private string InitMigrateDirectory()
        {
            TransferResponse response = new TransferResponse();
            RemoteInitDirectory entity = JsonConvert.DeserializeObject<RemoteInitDirectory>(cmd.CommandBodyJsonString);

            string name = "";
            if (!string.IsNullOrEmpty(entity.TargetFolderPath))
            {
                // Only the first character, the drive letter of a path such as D:\Restore, is
                // passed.
                int res = TransferDiskHelper.CheckDiskSpace(null, entity.TotalSize, response.Logs, entity.TargetFolderPath.Substring(0, 1),ref name);
                if (res != 0)
                {
                    response.ErrCode = entity.ErrCode = res;
                }
            }
            else
            {
                int res = TransferDiskHelper.CheckDiskSpace(null, entity.TotalSize, response.Logs, "", ref name);
                if (res != 0)
                {
                    response.ErrCode = entity.ErrCode = res;
                }
                entity.TargetFolderPath = name;
            }
            response.Logs.Add("create res dir.");
            
            // The folder name may differ from NewVMName when that folder already exists; the
            // chosen name is stored in LastVMName and ExportPath.
            string lastVmName = GetAndCreateRestoreDirectory(entity.TargetFolderPath, entity.NewVMName);
            if (lastVmName.StartsWith("Error:"))
            {
                response.ErrCode = entity.ErrCode = 4115;
                response.Logs.Add(lastVmName);
            }
            else
            {
                entity.LastVMName = lastVmName;
                entity.ExportPath = entity.TargetFolderPath + Path.DirectorySeparatorChar + lastVmName;
                // The three subfolders follow the layout Hyper-V uses for an exported VM.
                Directory.CreateDirectory(entity.ExportPath + Path.DirectorySeparatorChar + "Virtual Hard Disks");
                Directory.CreateDirectory(entity.ExportPath + Path.DirectorySeparatorChar + "Virtual Machines");
                Directory.CreateDirectory(entity.ExportPath + Path.DirectorySeparatorChar + "Snapshots");
            }
            response.ResponseAttach = JsonConvert.SerializeObject(entity);
            return JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Returns the first name whose folder does not exist yet and creates that folder, or
        /// returns an 'Error:' text if creation throws. Collisions add or renumber a bracketed
        /// suffix: vm -&gt; vm(1) -&gt; vm(2). A name already ending in brackets has its last
        /// suffix replaced, so if vm(3) exists, vm(1), vm(2), vm(3) and vm(4) are tried in turn.
        /// </summary>
        private string GetAndCreateRestoreDirectory(string targetFolderPath, string vmName)
        {
            string lastName = vmName;
            string dir = targetFolderPath + Path.DirectorySeparatorChar + lastName;
            int index = 0;
            while (true)
            {
                if (!System.IO.Directory.Exists(dir))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(dir);
                        return lastName;
                    }
                    catch (Exception e)
                    {
                        return "Error:create ins dir error:" + e.Message;
                    }

                }
                // have VM with the same name
                index++;
                if (lastName.EndsWith(")") && lastName.IndexOf("(") > 0)
                {
                    string suffix = lastName.Substring(lastName.LastIndexOf("("));
                    lastName = lastName.Replace(suffix, string.Format("({0})", index));
                }
                else
                {
                    lastName += string.Format("({0})", index);
                }
                dir = targetFolderPath + Path.DirectorySeparatorChar + lastName;
            }
        }
   
        /// <summary>
        /// The body is a JSON list of paths. Each path is deleted as a directory tree or a file; a
        /// failure is logged and the rest still run, and missing paths are skipped. An empty list
        /// sets only ErrMessage. A null list ends in the outer catch with ErrCode -1.
        /// </summary>
        private string RemoveFiles()
        {
            TransferResponse resp = new TransferResponse();
            List<string> paths=JsonConvert.DeserializeObject<List<string>>(cmd.CommandBodyJsonString);
            if(paths == null || paths.Count == 0)
            {
                resp.ErrMessage = "list is null.";
            }
            try
            {
                foreach (string path in paths)
                {
                    resp.Logs.Add("clear file:" + path + " ");
                    try
                    {
                        if(Directory.Exists(path))
                        {
                            Directory.Delete(path, true);
                        }
                        else if(File.Exists(path))
                        {
                            File.Delete(path);
                        }
                    }
                    catch (Exception ex)
                    {
                        resp.Logs.Add("clear up file failed:" + path + ", message:" + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                resp.ErrCode = -1;
                resp.ErrMessage = "delete file ex:" + ex.Message;

            }
            return JsonConvert.SerializeObject(resp);
        }
         
        /// <summary>
        /// The body is a plain directory path that is deleted recursively. A missing directory sets
        /// only ErrMessage; an exception sets ErrCode -1.
        /// </summary>
        private string RemoveDirecotry()
        {
            TransferResponse resp = new TransferResponse();
            try
            {
                if(Directory.Exists(cmd.CommandBodyJsonString))
                {
                    Directory.Delete(cmd.CommandBodyJsonString, true);
                }
                else
                {
                    resp.ErrMessage = "directory does not exist.";
                }
            }
            catch (Exception ex)
            {
                resp.ErrCode = -1;
                resp.ErrMessage = "delete dir ex:" + ex.Message;

            } 
            return JsonConvert.SerializeObject(resp);
        }
        /// <summary>
        /// The body is a plain directory path. An existing directory is reported in ErrMessage
        /// without an ErrCode, and a creation exception gives ErrCode 4007.
        /// </summary>
        private string CreateDir()
        {
            TransferResponse resp = new TransferResponse();
            try
            {
                if (!Directory.Exists(cmd.CommandBodyJsonString))
                {
                    Directory.CreateDirectory(cmd.CommandBodyJsonString);
                }
                else
                {
                    resp.ErrMessage = "directory alreay exist.";
                }
            }
            catch (Exception ex)
            {
                resp.ErrCode = 4007;
                resp.ErrMessage = "create dir ex:" + ex.Message;

            }
            return JsonConvert.SerializeObject(resp);
        }
        /// <summary>
        /// Maps a snapshot disk name back to its base disk by cutting at the last underscore:
        /// 'disk_abc.avhdx' -&gt; 'disk.vhdx', and any other extension -&gt; '.vhd'. Names already
        /// ending in .vhd or .vhdx, or with no underscore, are returned unchanged. Only the
        /// file-name part of the input is kept.
        /// </summary>
        internal string GetAVHDXBaseName(string configPath)
        {
            string name = GetFileLastName(configPath);
            if (name.ToLower().EndsWith(".vhdx") || name.ToLower().EndsWith(".vhd"))
            {
                return name;
            }
            int last_ = name.LastIndexOf("_");
            if (last_ < 0)
            {
                return name;
            }
            if (name.ToLower().EndsWith(".avhdx"))
            {
                return name.Substring(0, last_) + ".vhdx";
            }
            return name.Substring(0, last_) + ".vhd";
        }
        /// <summary>
        /// Returns the text after the last backslash, ignoring one trailing backslash, e.g. C:\a\b\
        /// -&gt; b, and returns "" for null or empty input. With removeExtendName, the part from
        /// the last dot is dropped unless the dot is first or absent, so '.cfg' stays as it is.
        /// </summary>
        internal string GetFileLastName(string configPath, bool removeExtendName = false)
        {
            if (string.IsNullOrEmpty(configPath))
            {
                return "";
            }
            if (configPath.EndsWith("\\"))
            {
                configPath = configPath.Substring(0, configPath.Length - 1);
            }
            int last = configPath.LastIndexOf("\\");
            if (last < 0)
            {
                return configPath;
            }
            string name = configPath.Substring(last + 1);
            if (removeExtendName)
            {
                last = name.LastIndexOf(".");
                if (last <= 0)
                {
                    return name;
                }
                else
                {
                    return name.Substring(0, last);
                }
            }
            return name;
        }

        /// <summary>
        /// Lists the host's virtual switches. A failed query or an empty result yields an empty
        /// list, and the outcome is logged into the caller's list.
        /// </summary>
        public List<PSwitch> GetVMSwitch(List<string> logs)
        {
            string psScript = string.Format("Get-VMSwitch");
            PsResults<PSwitch> pRes = TransferPSHelper.ExecuteCommands<PSwitch>(null, psScript);
            logs.Add("Get-VMSwitch:get vm network " + (pRes.Succeeded ? "success" : "error." + pRes.ErrorMessage));
            if (!pRes.Succeeded || (pRes.Succeeded && pRes.Datas.Count == 0))
            {
                return new List<PSwitch>();
            }
            return pRes.Datas;
        }
    }
    /// <summary>
    /// Row shape for Get-VMScsiController output; RegisterVM_NoMerge counts these rows to decide
    /// whether to add a controller.
    /// </summary>
    public class VmController
    {
        public VmController()
        {
        }

        public int ControllerNumber { get; set; }
        public string Id { get; set; }
    }
}
