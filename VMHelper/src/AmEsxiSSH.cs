/*
 * Drives an ESXi host over SSH by building vim-cmd, vmkfstools, esxcli and shell command strings
 * and sending them through one SSHHelper created in the constructor. Every path, name or id placed
 * into a command goes through QuoteShellArg first. Most methods turn the helper's output into a
 * Tuple of a code and a message, where 0 or true means success. Which output counts as failure
 * differs per command: for some, any output means failure; for others, output starting with
 * "Error:" does. CreateVM chains several of the others: it creates a dummy VM, downloads and
 * rewrites its .vmx, uploads and reloads it, then replaces its default disk with the requested
 * ones.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;
using System.Threading;

namespace VMHelper
{
    class AmEsxiSSH:IAmEsxiWeb
    {
        /// <summary>
        /// Single SSH wrapper used by every method; it is assigned only in the constructor.
        /// </summary>
        SSHHelper sshHelper;
        private string hostIp = string.Empty;
        private int Port = 22;
        /// <summary>
        /// Stays "root" when the constructor receives a null or empty user name.
        /// </summary>
        private string userName = "root";
        private string password = string.Empty;
        /// <summary>
        /// Exposed through Logs; the operations below write to the OpContext's own Logs list, not
        /// to this one.
        /// </summary>
        private List<string> logs;
        public AmEsxiSSH(string hostip, string userName, string password, int port = 22)
        {
            this.hostIp = hostip;
            if (!string.IsNullOrEmpty(userName))
            {
                this.userName = userName;
            }
            this.password = password;
            this.Port = port;
            logs = new List<string>();
            sshHelper = new SSHHelper(hostIp, userName, password, Port);
        }
        //return

        //null:success
        //!null:failed
        public string TestConnect()
        {
            // The helper's result is passed through unchanged: null or empty means the connection
            // works, and any text is the failure reason, which is also logged.
            var result = sshHelper.TestConnect();
            if (!string.IsNullOrEmpty(result))
            {
                Logger.Instance.WriteInfo("testconn", result);
            }
            return result;
        }
        public List<string> Logs
        {
            get
            {
                return logs;
            }
        }

        /// <summary>
        /// Wraps the value in single quotes so the shell takes it literally, and turns each inner
        /// quote into close-quote, double-quoted quote, reopen. Example: it's becomes 'it'"'"'s'.
        /// Null becomes ''.
        /// </summary>
        private static string QuoteShellArg(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\"'\"'") + "'";
        }

        /// <summary>
        /// Used for commands that must print something on success, such as createdummyvm printing
        /// the new id, so empty output also counts as failure. The "Error:" prefix test ignores
        /// case.
        /// </summary>
        private static bool IsSshCommandFailure(string result)
        {
            return string.IsNullOrEmpty(result) || result.StartsWith("Error:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces, so " EagerZeroedThick " gives
        /// "eagerzeroedthick". Blank or unknown values fall back to "thin", so only these three
        /// words ever reach vmkfstools -d.
        /// </summary>
        private static string NormalizeDiskType(string diskType)
        {
            if (string.IsNullOrWhiteSpace(diskType))
            {
                return "thin";
            }

            switch (diskType.Trim().ToLowerInvariant())
            {
                case "thin":
                    return "thin";
                case "zeroedthick":
                    return "zeroedthick";
                case "eagerzeroedthick":
                    return "eagerzeroedthick";
                default:
                    return "thin";
            }
        }

        //return
        //code
        //0: sccess
        //>0: failed
        public Tuple<int, string> AddConfig(OpContext ctx, string keyName, string keyValue)
        {
            // Convert.ToInt32 throws on a non-numeric VmId instead of returning a code. A null VM
            // means the lookup failed, and Item2 holds the reason.
            var tp = sshHelper.GetVm(Convert.ToInt32(ctx.VmId), ctx.VmName);
            if (tp.Item1 == null)
            {
                return new Tuple<int, string>(5005, tp.Item2);
            }
            Dictionary<string, string> cfgs = new Dictionary<string, string>();
            cfgs.Add(keyName, keyValue);
            // Sends the single key/value pair through ChangeConfig; a failed lookup and a failed
            // change both report 5005.
            var result1 = sshHelper.ChangeConfig(tp.Item1, cfgs, false);
            if (result1.Item1)
            {
                return new Tuple<int, string>(0, result1.Item2);
            }
            else
            {
                return new Tuple<int, string>(5005, result1.Item2);
            }
        }
        //return
        //true: success
        public Tuple<bool, string> CreateSnapshot(OpContext ctx)
        {
            // The helper returns (message, code); code 0 maps to true, and the message is returned
            // in both cases.
            var result = sshHelper.CreateSnapshot(Convert.ToInt32(ctx.VmId), ctx.VmName, ctx.SnapshotName);
            if (result.Item2 == 0)
            {
                return new Tuple<bool, string>(true, result.Item1);
            }
            else
            {
                return new Tuple<bool, string>(false, result.Item1);
            }
        }
        //return
        //code
        //0: success
        //others: failed
        public Tuple<int, string> OpenCBT(OpContext ctx)
        {
            var tp = sshHelper.GetVm(Convert.ToInt32(ctx.VmId), ctx.VmName);
            if (tp.Item1 == null)
            {
                ctx.Logs.Add("getvm:" + tp.Item2);
                Logger.Instance.WriteInfo("getvm", tp.Item2);
                return new Tuple<int, string>(5001, tp.Item2);
            }
            // All keys go through Dictionary.Add, so a DiskKeys entry that repeats another entry
            // or equals "ctkEnabled" or "snapshot.maxSnapshots" throws ArgumentException before
            // anything is sent.
            Dictionary<string, string> cfgs = new Dictionary<string, string>();
            cfgs.Add("ctkEnabled", "TRUE");
            foreach (var key in ctx.DiskKeys)
            {
                cfgs.Add(key, "TRUE");
            }
            // The snapshot limit is written in the same ChangeConfig call as the change-tracking
            // keys.
            cfgs.Add("snapshot.maxSnapshots", "512");
            var result1 = sshHelper.ChangeConfig(tp.Item1, cfgs, false);
            if (result1.Item1)
            {
                ctx.Logs.Add("getvm1:" + result1.Item2);
                Logger.Instance.WriteInfo("getvm1", result1.Item2);
                return new Tuple<int, string>(0, result1.Item2);
            }
            else
            {
                ctx.Logs.Add("getvm2:" + result1.Item2);
                Logger.Instance.WriteInfo("getvm2", result1.Item2);
                return new Tuple<int, string>(5005, result1.Item2);
            }
        }
        //return
        //true: success
        //false: failed
        public Tuple<bool, string> RemoveSnapshot(OpContext ctx)
        {
            int snapshotId = 0;
            var vmId = ctx.VmId;
            // With no usable SnapshotId, snapshots are matched by name instead, which can remove
            // several snapshots sharing that name.
            if (string.IsNullOrEmpty(ctx.SnapshotId) || ctx.SnapshotId == "0")
            {
                
                var result = sshHelper.GetVmSnapshot(vmId);
                if (result.Item1 != 0)
                {
                    return new Tuple<bool, string>(false, result.Item2);
                }
                // The name comparison ignores case. If nothing matches, the loop does not run and
                // the result is still success.
                var snps = result.Item3.Where(s => s.Name.ToLower() == ctx.SnapshotName.ToLower()).ToList();
                // Goes from last to first. The first failed removal aborts.
                for (int i = snps.Count - 1; i >= 0; i--)
                {
                    var result1 = sshHelper.RemoveSnapshot(vmId, snps[i].Id);
                    if (result1.Item2 != 0)
                    {
                        return new Tuple<bool, string>(false, result1.Item1);
                       
                    }
                }

                return new Tuple<bool, string>(true, "success");
            }
            // A given SnapshotId must have at least three dash-separated parts, with the third one
            // numeric; for example, "a-b-7" removes snapshot 7.
            snapshotId = Convert.ToInt32(ctx.SnapshotId.Split('-')[2]);
            var result2 = sshHelper.RemoveSnapshot(vmId, snapshotId);
            if (result2.Item2 == 0)
            {
                return new Tuple<bool, string>(true, result2.Item1);
            }
            else
            {
                return new Tuple<bool, string>(false, result2.Item1);
            }
        }
        //return
        //code 
        //0:success
        //-1:failed
        public Tuple<int, string> CloseVM(string vmid, string vmName)
        {
            int esxiVmId = 0;
            // A non-numeric or "0" id is rejected with -1 before any SSH call. CloseVM, RemoveVM
            // and PowerOnVM share this check.
            int.TryParse(vmid, out esxiVmId);
            if (esxiVmId == 0)
            {
                return new Tuple<int, string>(-1, "vmid is invalid.");
            }
            var result = sshHelper.CloseVM(esxiVmId);
            return new Tuple<int, string>(result ? 0 : -1, result ? "success" : "close vm failed.");
        }
        //return
        //code
        //0: success
        //others: failed
        public Tuple<int, string> DownloadConfig(string vmid, string vmName, string outfile = "")
        {
            var result = sshHelper.GetVm(Convert.ToInt32(vmid),vmName);
            if(result.Item1 == null)
            {
                Logger.Instance.WriteInfo("getvm", result.Item2);
                return new Tuple<int, string>(5001, result.Item2);
            }
            // The config path must contain a "/", because the helper's download works on the
            // directory and file name around it.
            if(string.IsNullOrEmpty(result.Item1.ConfigPath) || result.Item1.ConfigPath.LastIndexOf("/")<0)
            {
                return new Tuple<int, string>(-1, "Vm config path invalid:" + (string.IsNullOrEmpty(result.Item1.ConfigPath)?"empty": result.Item1.ConfigPath));
            }
            // On success, Item2 is the local file path that CreateVM later reads and rewrites.
            var result1 = sshHelper.DownloadConfig(result.Item1, outfile);
            if (result1.Item1)
            {
                return new Tuple<int, string>(0, result1.Item2);
            }
            else
            {
                return new Tuple<int, string>(-1, result1.Item2);
            }
        }

        //return
        //code
        //0: success
        //others: failed
        public Tuple<int, string> UploadConfig(string vmid, string vmName, string cfgFileName)
        {
            var result = sshHelper.GetVm(Convert.ToInt32(vmid), vmName);
            if (result.Item1 == null)
            {
                Logger.Instance.WriteInfo("getvm", result.Item2);
                return new Tuple<int, string>(5001, result.Item2);
            }
            var result1 = sshHelper.UploadConfig(result.Item1, cfgFileName);
            if (result1.Item1)
            {
                // Waits one second after the upload before reloading, and two seconds after a
                // successful reload. Codes: -1 for a failed upload, -2 for a failed reload, 5001
                // for a missing VM.
                Thread.Sleep(1000);
                var reloadRes = sshHelper.ReloadConfig(result.Item1.Id);
                if (!string.IsNullOrEmpty(reloadRes))
                {
                    return new Tuple<int, string>(-2, "reload config failed:" + reloadRes);
                }
                Thread.Sleep(2000);
                return new Tuple<int, string>(0, result1.Item2);
            }
            else
            {
                return new Tuple<int, string>(-1, result1.Item2);
            }
        }
        //return
        //0: success
        //others: failed
        public Tuple<int, string> CreateVM(OpContext ctx,string cfgFileName)
        {
            // Steps, in order: create a dummy VM, download its .vmx, merge in ctx's settings,
            // upload and reload, delete the local copy, drop the default disk, then create and
            // attach each device's disk. Each step returns a distinct code on failure, and earlier
            // steps are not undone.
            var cmdStr = "vim-cmd vmsvc/createdummyvm " + QuoteShellArg(ctx.VmDir) + " " + QuoteShellArg(cfgFileName);
            ctx.Logs.Add("vm dir:" + ctx.VmDir);
            var result = sshHelper.ExecuteSSH(cmdStr);
            if (IsSshCommandFailure(result))
            {
                ctx.Logs.Add("create vm failed:" + result);
                return new Tuple<int, string>(-1, "create vm failed:" + result);
            }
            int vmId = 0;
            // createdummyvm prints the new VM id; output that does not parse, or parses to 0,
            // gives -2.
            int.TryParse(result, out vmId);
            if (vmId == 0)
            {
                ctx.Logs.Add("create vm failed: unknown reason.");
                return new Tuple<int, string>(-2, "create vm failed: unknown reason.");
            }
            // The new id is stored in ctx so callers see it even if a later step fails. The config
            // is then fetched with VmDir passed as the VM name.
            ctx.VmId = vmId.ToString();
            //download cfg file
            //upload new cfg file
            var result1 = DownloadConfig(vmId.ToString(), ctx.VmDir);
            if (result1.Item1 != 0)
            {
                ctx.Logs.Add("download cfg file failed:" + result1.Item2);
                return new Tuple<int, string>(result1.Item1, "download cfg file failed:" + result1.Item2);
            }
            // Picks the first DiskKeys entry starting with "guestOS", which is meant to replace
            // the template's guest OS line.
            string firstLine = ctx.DiskKeys.Find(d => d.StartsWith("guestOS"));
            //change config file

            List<string> lines = File.ReadAllLines(result1.Item2).ToList();
            // Only the first guestOS line is replaced, and the entry is removed from ctx.DiskKeys
            // so it is not appended again. If the file has no guestOS line, the entry stays and is
            // appended with the other keys below.
            for (int i = 0; i < lines.Count; i++)
            {
                if (firstLine != null && lines[i].StartsWith("guestOS"))
                {
                    lines[i] = firstLine;
                    ctx.DiskKeys.Remove(firstLine);
                    break;
                }
            }
            // The remaining DiskKeys entries are appended verbatim, so they must already be
            // complete "key = value" lines.
            foreach (var key in ctx.DiskKeys)
            {
                lines.Add(key);
            }
            
            // If the controller's virtualDev line already exists, only that line is rewritten; for
            // example, CtrlPrefix "scsi0" and virtualDev "pvscsi" give scsi0.virtualDev =
            // "pvscsi". Otherwise the controller and disk entries are appended.
            foreach(var d in ctx.Devices)
            {
                bool isFind = false;
                for (int i = 0; i < lines.Count; i++)
                {
                    if (lines[i].StartsWith(d.CtrlPrefix+".virtualDev"))
                    {
                        lines[i] = d.CtrlPrefix + ".virtualDev = \"" + d.virtualDev + "\"";

                        isFind = true;
                        break;
                    }
                }
                if (!isFind)
                {
                    lines.Add(d.CtrlPrefix + ".virtualDev = \"" + d.virtualDev + "\"");
                    lines.Add(d.CtrlPrefix + ".present = \"TRUE\"");
                    lines.Add(d.DiskPrefix + ".deviceType = \"" + d.ControllerType+"-hardDisk" + "\"");
                    // Only the file name part of DiskName is kept: "/x/y/disk1.vmdk" gives
                    // "disk1.vmdk", which resolves relative to the VM's folder.
                    lines.Add(d.DiskPrefix + ".fileName = \"" + d.DiskName.Substring(d.DiskName.LastIndexOf("/") + 1) + "\"");
                    lines.Add(d.DiskPrefix + ".present = \"TRUE\"");
                }
            }
            //setnetwork
            using (StreamWriter sw = new StreamWriter(result1.Item2,false))
            {
                foreach(var line in lines)
                {
                    // Any displayName line is replaced with ctx.VmName as it is written out,
                    // whether or not it has spaces around "=".
                    if(line.StartsWith("displayName = ") || line.StartsWith("displayName="))
                    {
                        sw.WriteLine("displayName = \"" + ctx.VmName+"\"");
                    }
                    else
                    {
                        sw.WriteLine(line);
                    }
                    
                }
                foreach (var network in ctx.Networks)
                {
                    // addressType lines keep their key up to the first "=" and get the value
                    // "generated"; for example, ethernet0.addressType = "static" becomes
                    // ethernet0.addressType ="generated". ethernet0.generatedAddress lines are
                    // dropped, so the host assigns a new address.
                    if (network.IndexOf(".addressType=") > 0 || network.IndexOf(".addressType =") > 0)
                    {
                        sw.WriteLine(network.Substring(0, network.IndexOf("=")+1)+"\"generated\"");
                    }
                    else if (!network.StartsWith("ethernet0.generatedAddress = \"") && !network.StartsWith("ethernet0.generatedAddress="))
                    {
                        sw.WriteLine(network);
                    }
                }
                //append usb
                var USBlines = new List<string>();
                USBlines.Add("usb.present = \"TRUE\"");
                USBlines.Add("usb.pciSlotNumber = \"33\"");
                USBlines.Add("usb:0.present = \"TRUE\"");
                USBlines.Add("usb:0.deviceType = \"hid\"");
                USBlines.Add("usb:0.port = \"0\"");
                USBlines.Add("usb:0.parent = \"-1\"");

                USBlines.Add("usb:1.speed = \"2\"");
                USBlines.Add("usb:1.present = \"TRUE\"");
                USBlines.Add("usb:1.deviceType = \"hub\"");
                USBlines.Add("usb:1.port = \"1\"");
                USBlines.Add("usb:1.parent = \"-1\"");
                foreach(var item in USBlines)
                {
                    // Each USB line is written only if the exact same line is not already in
                    // lines; the network lines written above are not checked.
                    var f = lines.Find(l => l == item);
                    if (string.IsNullOrEmpty(f))
                    {
                        sw.WriteLine(item);
                    }
                }
            }
            //upload cfg file
            var result2 = UploadConfig(vmId.ToString(), ctx.VmDir, result1.Item2);
            // UploadConfig already reloads the VM once; the reload below is a second one, and its
            // failure returns -3.
            if(result2.Item1 !=0 )
            {
                ctx.Logs.Add("upload cfg file failed:" + result2.Item2);
                return new Tuple<int, string>(result2.Item1, "upload cfg file failed:" + result2.Item2);
            }
            var reloadRes = sshHelper.ReloadConfig(vmId);
            if (!string.IsNullOrEmpty(reloadRes))
            {
                ctx.Logs.Add("reload config failed:" + reloadRes);
                return new Tuple<int, string>(-3, "reload config failed:" + reloadRes);
            }
            //delete local cfg file 
            try
            {
                // Errors while deleting the local copy are swallowed, so a leftover file never
                // fails creation.
                if (File.Exists(result1.Item2))
                {
                    File.Delete(result1.Item2);
                }
            }
            catch { }
            //remove disk
            var removeResult = sshHelper.ExecuteSSH(string.Format("vim-cmd vmsvc/device.diskremove {0} 0 0 {1}",vmId,QuoteShellArg(cfgFileName.Replace(".vmx", ".vmdk"))));
            // This detach and the two rm calls below remove the dummy VM's default disk, named
            // after the .vmx: "vm1.vmx" gives "vm1.vmdk" and "vm1-flat.vmdk". Their failures are
            // only logged.
            if (removeResult.StartsWith("Error:"))
            {
                ctx.Logs.Add("remove default vmdk failed:" + removeResult);
            }
            removeResult = sshHelper.ExecuteSSH("rm " + QuoteShellArg(cfgFileName.Replace(".vmx", ".vmdk")));
            if (removeResult.StartsWith("Error:"))
            {
                ctx.Logs.Add("remove default vmdk failed 1:" + removeResult);
            }
            removeResult = sshHelper.ExecuteSSH("rm " + QuoteShellArg(cfgFileName.Replace(".vmx", "-flat.vmdk")));
            if (removeResult.StartsWith("Error:"))
            {
                ctx.Logs.Add("remove default vmdk failed 2:" + removeResult);
            }
            foreach (var d in ctx.Devices)
            {
                var diskType = NormalizeDiskType(d.DiskType);
                var addResult = sshHelper.ExecuteSSH(string.Format("vmkfstools --createvirtualdisk {0}K -d {1} {2}", QuoteShellArg(d.DiskSize.ToString()), diskType, QuoteShellArg("/vmfs/volumes/" + d.DataStore + "/" + ctx.VmDir + "/" + d.DiskName.Substring(d.DiskName.LastIndexOf("/") + 1))));
                ctx.Logs.Add("add disk:" + addResult);
                if (IsSshCommandFailure(addResult))
                {
                    return new Tuple<int, string>(-4, "create disk failed:" + addResult);
                }
                var addResult1 = sshHelper.ExecuteSSH(string.Format("vim-cmd vmsvc/device.diskaddexisting {0} {1} {2} {3}", vmId, QuoteShellArg("/vmfs/volumes/" + d.DataStore + "/" + ctx.VmDir + "/" + d.DiskName.Substring(d.DiskName.LastIndexOf("/") + 1)), QuoteShellArg(d.BusNumber.ToString()), QuoteShellArg(d.UnitNumber.ToString())));
                ctx.Logs.Add("mount disk:" + addResult1);
                // Unlike the create step, empty attach output counts as success; only an "Error:"
                // prefix fails.
                if (!string.IsNullOrEmpty(addResult1) && addResult1.StartsWith("Error:", StringComparison.OrdinalIgnoreCase))
                {
                    return new Tuple<int, string>(-5, "mount disk failed:" + addResult1);
                }

            }                                                                                                                                   
            return new Tuple<int, string>(0, "success");
        }
        //return
        //0: success
        //others: failed
        public Tuple<int, string> RemoveVM(string vmid)
        {
            // This id check is the same as in CloseVM.
            int esxiVmId = 0;
            int.TryParse(vmid, out esxiVmId);
            if (esxiVmId == 0)
            {
                return new Tuple<int, string>(-1, "vmid is invalid.");
            }
            var result = sshHelper.DestroyVM(esxiVmId);
            return new Tuple<int, string>(result ? 0 : -1, result ? "success" : "destroy vm failed.");
        }
        //return
        //0: success
        //others: failed
        public Tuple<int, string> AddDisk(OpContext ctx)
        {
            // Only devices marked IsNew are handled. Their files go under a folder named after
            // VmName, whereas CreateVM uses VmDir.
            var vmid = Convert.ToInt32(ctx.VmId);
            foreach (var d in ctx.Devices)
            {
                if (d.IsNew)
                {
                    var diskType = NormalizeDiskType(d.DiskType);
                    var diskFile = "/vmfs/volumes/" + d.DataStore + "/" + ctx.VmName + "/" + d.DiskName.Substring(d.DiskName.LastIndexOf("/") + 1);
                    var diskFileName = d.DiskName.Substring(d.DiskName.LastIndexOf("/") + 1).ToLower();
                    // The directory listing is used only to avoid recreating a disk file that
                    // already exists; existing files are still attached.
                    var dirList = sshHelper.GetFileList("/vmfs/volumes/" + d.DataStore + "/" + ctx.VmName, "");
                    bool isExist = false;
                    foreach (var f in dirList.Item2)
                    {
                        if (f.ToLower() == diskFileName)
                        {
                            isExist = true;
                            break;
                        }
                    }
                    // The disk is created only if listing the directory failed or the file is not
                    // there (the name check is case-insensitive). The first failed create or attach
                    // stops the loop and is returned, as in CreateVM.
                    if (!dirList.Item1 || (dirList.Item1 && !isExist))
                    {
                        var addResult = sshHelper.ExecuteSSH(string.Format("vmkfstools --createvirtualdisk {0}K -d {1} {2}", QuoteShellArg(d.DiskSize.ToString()), diskType, QuoteShellArg(diskFile)));
                        ctx.Logs.Add("add disk:" + addResult);
                        if (IsSshCommandFailure(addResult))
                        {
                            return new Tuple<int, string>(-4, "create disk failed:" + addResult);
                        }
                    }
                    var result = sshHelper.ExecuteSSH(string.Format("vim-cmd vmsvc/device.diskaddexisting {0} {1} {2} {3}", vmid, QuoteShellArg(diskFile), QuoteShellArg(d.BusNumber.ToString()), QuoteShellArg(d.UnitNumber.ToString())));
                    ctx.Logs.Add("mount disk:" + result);
                    // As in CreateVM, empty attach output is treated as success.
                    if (!string.IsNullOrEmpty(result) && result.StartsWith("Error:", StringComparison.OrdinalIgnoreCase))
                    {
                        return new Tuple<int, string>(-5, "mount disk failed:" + result);
                    }
                    
                }
            }
            return new Tuple<int, string>(0, "success");
        }
        /// <summary>
        /// There is nothing to release; Dispose only forwards here.
        /// </summary>
        public void Close()
        {

        }
        public void Dispose()
        {
            Close();
        }
        public Tuple<long, string> RegisterVM(string cfgPath)
        {
            var cmdstr = "vim-cmd solo/registervm " + QuoteShellArg(cfgPath);
            var result = sshHelper.ExecuteSSH(cmdstr);
            // registervm prints the new id. Output that is not numeric gives id 0, with that
            // output as the message; only empty output gives -1.
            if (string.IsNullOrEmpty(result))
            {
                return new Tuple<long, string>(-1, "esxi return null.");
            }
            long id = 0;
            long.TryParse(result, out id);
            return new Tuple<long, string>(id, result);
        }
        public Tuple<int, string> UnregisterVM(string vmId)
        {
            var cmdstr = "vim-cmd vmsvc/unregister " + QuoteShellArg(vmId);
            var result = sshHelper.ExecuteSSH(cmdstr);
            // This vim-cmd prints nothing on success, so any output becomes the failure message.
            // Rename, the NFS methods and CopyFile follow the same rule.
            if (string.IsNullOrEmpty(result))
            {
                return new Tuple<int, string>(0, "success");
            }
            return new Tuple<int, string>(-1, result);
        }
        public Tuple<int, string> Rename(string srcPath, string destPath)
        {
            var cmdstr = "mv " + QuoteShellArg(srcPath) + " " + QuoteShellArg(destPath);
            var result = sshHelper.ExecuteSSH(cmdstr);
            if (string.IsNullOrEmpty(result))
            {
                return new Tuple<int, string>(0, "success");
            }
            return new Tuple<int, string>(-1, result);
        }
        public Tuple<int, string> CreateDisk(string pa, string dt, string st, long size)
        {
            // Unlike the other disk paths, st is not normalized: an empty value becomes "thin",
            // and anything else is passed through quoted.
            st = string.IsNullOrEmpty(st) ? "thin" : st;

            var cmdstr = string.Format("vmkfstools --createvirtualdisk {0}K -d {1} {2}", size, QuoteShellArg(st), QuoteShellArg(pa));
            var result = sshHelper.ExecuteSSH(cmdstr);

            // Success requires "100%" to appear in the vmkfstools progress output at some position
            // after the first character.
            if (result.IndexOf("100%") > 0)
            {
                return new Tuple<int, string>(0, "success");
            }
            else
            {
                return new Tuple<int, string>(-1, result);
            }

        }

        public Tuple<int, string> MountNfsToDatastore(string nfsServer, string nfsFolder, string nfsStoreName,bool isNfs3=true, string userName="", string pwd="")
        {
            string cmd = "";
            // The two branches differ only in the version argument passed to nas_create: 3 or 4.1.
            if (isNfs3)
            {
                cmd = "vim-cmd hostsvc/datastore/nas_create " + QuoteShellArg(nfsStoreName) + " 3 " + QuoteShellArg(nfsFolder) + " 0 " + QuoteShellArg(nfsServer);
            }
            else
            {
                cmd = "vim-cmd hostsvc/datastore/nas_create " + QuoteShellArg(nfsStoreName) + " 4.1 " + QuoteShellArg(nfsFolder) + " 0 " + QuoteShellArg(nfsServer);
            }

            var result = sshHelper.ExecuteSSH(cmd);
            if (string.IsNullOrEmpty(result))
            {
                return new Tuple<int, string>(0, "success");
            }
            return new Tuple<int, string>(-1, result);
        }

        public Tuple<int,string> RemoveNFSDatastore(string datastoreName)
        {
            // the data store name is quoted so that special characters such as "$" are passed literally
            var result = sshHelper.ExecuteSSH("vim-cmd hostsvc/datastore/remove " + QuoteShellArg(datastoreName));
            if(string.IsNullOrEmpty(result))
            {
                return new Tuple<int, string>(0, "success");
            }
            return new Tuple<int, string>(-1, result);
        }

        public Tuple<int,string> PowerOnVM(string vmid, string vmName)
        {
            // A non-numeric or "0" id returns -1 without contacting the host.
            int vmId = 0;
            int.TryParse(vmid, out vmId);
            if (vmId == 0)
            {
                return new Tuple<int, string>(-1, "vmid is invalid.");
            }
            var result = sshHelper.PowerOnVM(vmId);
            return new Tuple<int, string>(result ? 0 : -1, result ? "success" : "power on vm failed.");
        }
        public Tuple<int, string> ReloadConfig(string vmid)
        {
            // Convert.ToInt32 throws on a non-numeric vmid rather than returning a code. An empty
            // reload result means success.
            var reloadRes = sshHelper.ReloadConfig(Convert.ToInt32(vmid));
            if (!string.IsNullOrEmpty(reloadRes))
            {
                return new Tuple<int, string>(-2, "reload config failed:" + reloadRes);
            }
            return new Tuple<int,string>(0,"");
        }

        public Tuple<int,string> CreateFolder(string foldeName)
        {
            // mkdir prints nothing on success, so any output is reported as failure with an
            // "Error:" prefix.
            var result = sshHelper.ExecuteSSH("mkdir " + QuoteShellArg(foldeName));
            if(!string.IsNullOrEmpty(result ))
            {
                return new Tuple<int, string>(-2, "Error:create folder failed:"+ result);
            }
            return new Tuple<int, string>(0,"");
        }
        public Tuple<int,string> DeleteFolder(string foldeName)
        {
            // rm -rf removes the folder and everything under it without prompting, and the quoting
            // keeps the name from being split or expanded.
            var result = sshHelper.ExecuteSSH("rm -rf " + QuoteShellArg(foldeName));
            if (!string.IsNullOrEmpty(result))
            {
                return new Tuple<int, string>(-2, "Error:delete folder failed:" + result);
            }
            return new Tuple<int, string>(0, "");
        }
        public Tuple<int, string> AddDiskForVM(string vmId, List<FreeDiskInfo> addInfos)
        {
            foreach (var d in addInfos)
            {
                var diskType = NormalizeDiskType(d.DiskType);
                var diskFile = d.DiskName;
                // DiskName is used as the full datastore path, not just a file name as in AddDisk.
                var result = sshHelper.ExecuteSSH(string.Format("vmkfstools --createvirtualdisk {0}K -d {1} {2}", QuoteShellArg(d.Size.ToString()), diskType, QuoteShellArg(diskFile)));
                // Output from the create step is accepted when it is empty or contains "100%";
                // anything else returns -1 and stops the loop.
                if (!string.IsNullOrEmpty(result))
                {
                    if(result.IndexOf("100%") < 0)
                    return new Tuple<int, string>(-1, result);
                }
                var result1 = sshHelper.ExecuteSSH(string.Format("vim-cmd vmsvc/device.diskaddexisting {0} {1} {2} {3}", QuoteShellArg(vmId), QuoteShellArg(diskFile), QuoteShellArg(d.BusNumber.ToString()), QuoteShellArg(d.UnitNumber.ToString())));
                // Attach must print nothing; any output returns -1, and disks already created
                // earlier in the list stay in place.
                if (!string.IsNullOrEmpty(result1))
                {
                    return new Tuple<int, string>(-1, result1);
                }
            }
            return new Tuple<int, string>(0, "");
        }
        public Tuple<int,string> ScanVmfs()
        {
            // Rescans all storage adapters; any output is reported as -2, with the text included.
            var result2 = sshHelper.ExecuteSSH("esxcli storage core adapter rescan --all");
            if (!string.IsNullOrEmpty(result2))
            {
                return new Tuple<int, string>(-2, "scanvmfs result:" + result2); 
            }
            return new Tuple<int, string>(0, "");
        }
        public Tuple<int,string> CopyFile(string src, string dst)
        {
            // cp prints nothing on success, so empty output means the copy worked.
            var result = sshHelper.ExecuteSSH("cp " + QuoteShellArg(src) + " " + QuoteShellArg(dst));
            if (string.IsNullOrEmpty(result))
            {
                return new Tuple<int, string>(0, "");
            }
            return new Tuple<int, string>(-1, result);
        }
    }
}
