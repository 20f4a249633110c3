/*
 * Restores a virtual machine's configuration file. It copies the given file into the application
 * directory and rewrites its disk entries from the VM's restore device list. It then logs into the
 * host over a web session, attaches any new disks, and saves the host's current configuration as a
 * backup before uploading the rewritten file. The order matters: login comes before the attach,
 * and the attach comes before the upload. The local working files are removed in the finally block
 * whatever the outcome, while the backup path stays in the bakCfgFile field.
 */
using System;
using System.Linq;
using System.Text;
using VMM65;
using System.IO;
using VMHelper;
using System.Net.NetworkInformation;
using System.ServiceModel;

namespace VMM65
{
    public partial class InstantOperater
    {
        #region 恢复虚拟机配置文件
        /// <summary>
        /// Rewrites the VM's configuration from vm.restoreDevices, attaches any new disks through
        /// the host web interface, saves the host's current configuration as a .bak and uploads the
        /// rewritten one. Returns error 0 on success, 4269 on a failed disk attach, upload or any
        /// exception, and 4270 or 4272 on login failure.
        /// </summary>
        private CErrorInfo RecoveryCfg(CVirtualMachine vm, string cfgFileName)
        {
            // These are declared outside the try so the finally block can delete whatever was
            // created; an empty value means that path was never built.
            var tmp = "";
            var chgCfg = "";
            var ret = new CErrorInfo();

            try
            {
                var fileName = Path.GetFileName(cfgFileName);

                // Both working files sit in the application base directory and are named after the
                // source file, so "vm.vmx" gives "vm.vmx.tmp" and "vm.vmx".
                tmp = AppDomain.CurrentDomain.BaseDirectory + fileName + ".tmp";
                chgCfg = AppDomain.CurrentDomain.BaseDirectory + fileName;

                // File.Copy without the overwrite flag throws if the target exists, so a leftover
                // .tmp from an earlier run must go first.
                if (File.Exists(tmp))
                {
                    File.Delete(tmp);
                }

                File.Copy(cfgFileName, tmp);

                var fileLines = File.ReadAllLines(tmp).ToList();

                var tmpDevs = vm.restoreDevices.Where(d => d.FileName != d.FileNameNew || d.IsNew == true).ToList();

                #region 修改cfg文件
                //修改cfg文件
                foreach (var d in vm.restoreDevices)
                {
                    // Each line is appended only when no existing line matches it ignoring case,
                    // so rerunning on the same file adds no duplicates.
                    if (d.IsNew)
                    {
                        var l = d.DiskPrefix + ".present = \"TRUE\"";

                        // List.Find returns null when nothing matches, so this test means "line
                        // absent".
                        if (string.IsNullOrEmpty(fileLines.Find((string sl) => sl.ToLower() == l.ToLower()))) fileLines.Add(l);

                        l = d.DiskPrefix + ".deviceType = \"" + d.DeviceType + "\"";

                        if (string.IsNullOrEmpty(fileLines.Find((string sl) => sl.ToLower() == l.ToLower()))) fileLines.Add(l);

                        var hasDiskName = false;

                        // An existing fileName line is replaced in place, and only the first match
                        // is touched. Only the part after the last slash is kept, so "[ds]
                        // vm/vm_1.vmdk" becomes "vm_1.vmdk"; a name with no slash is kept whole
                        // because LastIndexOf returns -1.
                        for (var n = 0; n < fileLines.Count; n++)
                        {
                            if (fileLines[n].StartsWith(d.DiskPrefix + ".fileName"))
                            {
                                fileLines[n] = d.DiskPrefix + ".fileName = \"" + d.FileName.Substring(d.FileName.LastIndexOf("/") + 1) + "\"";
                                hasDiskName = true;
                                break;
                            }
                        }

                        // The fileName line is appended only when the loop above found none for
                        // this prefix.
                        if (!hasDiskName)
                        {
                            l = d.DiskPrefix + ".fileName = \"" + d.FileName.Substring(d.FileName.LastIndexOf("/") + 1) + "\"";
                            fileLines.Add(l);
                        }

                        l = d.DiskPrefix + ".redo = \"\"";

                        if (string.IsNullOrEmpty(fileLines.Find((string sl) => sl.ToLower() == l.ToLower()))) fileLines.Add(l);

                        l = d.DiskPrefix + ".ctkEnabled = \"TRUE\"";

                        if (string.IsNullOrEmpty(fileLines.Find((string sl) => sl.ToLower() == l.ToLower()))) fileLines.Add(l);
                    }
                    else
                    {
                        // For an existing disk only its fileName line is rewritten; if none
                        // exists, nothing is added.
                        for (var n = 0; n < fileLines.Count; n++)
                        {

                            if (fileLines[n].StartsWith(d.DiskPrefix + ".fileName"))
                            {
                                fileLines[n] = d.DiskPrefix + ".fileName = \"" + d.FileName.Substring(d.FileName.LastIndexOf("/") + 1) + "\"";
                                break;
                            }
                        }
                    }
                }


                // The rewritten copy is written as UTF-8, replacing any file already at that path.
                StreamWriter sw = new StreamWriter(chgCfg, false, Encoding.UTF8);

                foreach (var l in fileLines)
                {
                    sw.WriteLine(l);
                }

                sw.Close();

                if (File.Exists(tmp))
                {
                    File.Delete(tmp);
                }
                #endregion

                #region 使用SDKWeb上传文件
                var ipOrName = m_svrUtil.GetIpAddr();
                var webUrl = "https://" + ipOrName;
                var account = m_svrUtil.GetUserName();
                var password = m_svrUtil.GetPassword();
                // Item1 reports success, Item2 carries the message and Item3 is the session used
                // later for AddDisk, DownloadConfig and UploadConfig.
                var ret2 = AmEsxiWeb.Login(webUrl, account, password);
                if (!ret2.Item1)
                {
                    CLog.WriteLine("recCfg:login esxi failed:" + ret2.Item2);

                    // A ping separates a reachable host that rejected the login (4270) from an
                    // unreachable one (4272).
                    if (VMHelper.AmPing.Ping(ipOrName))
                        ret.SetErrorInfo(4270, 1, "login web failed:" + ret2.Item2);
                    else
                        ret.SetErrorInfo(4272, 1, "login web failed:" + ret2.Item2);
                    return ret;
                }

                if (vm.restoreDevices.Exists(d => d.IsNew))
                {
                    // Only devices flagged IsNew go into this request.
                    VMHelper.OpContext pp = new OpContext();
                    pp.VmId = vm.GetSelf().Value;
                    pp.VmName = vm.m_strName;

                    foreach (var d in vm.restoreDevices)
                    {
                        if (!d.IsNew)
                            continue;
                        VMHelper.SShDevice dd = new SShDevice();
                        dd.BusNumber = d.BusNumber;
                        dd.ControllerType = d.ControllerType;
                        dd.DataStore = d.DataStore;
                        dd.DeviceType = d.DeviceType;
                        dd.DiskFormat = d.DiskFormat;
                        dd.DiskName = d.DiskName;
                        dd.DiskSize = d.DiskSize;
                        dd.FileName = d.FileName;
                        dd.FileNameNew = d.FileNameNew;
                        dd.IsNew = d.IsNew;
                        dd.Key = d.Key;
                        dd.UnitNumber = d.UnitNumber;
                        dd.virtualDev = d.virtualDev;
                        dd.DiskType = d.DiskType;

                        pp.Devices.Add(dd);

                        // The controller type is read from the rewritten lines and overrides the
                        // copied value, so a line with the prefix plus `.virtualDev = "abc"`
                        // yields abc. It takes the text after the first "=", removes quotes and
                        // trims; with no such line, the copied virtualDev stays.
                        var vd = fileLines.Find(l => l.StartsWith(dd.CtrlPrefix + ".virtualDev"));
                        if (vd != null)
                        {
                            dd.virtualDev = vd.Substring(vd.IndexOf("=") + 1).Replace("\"", "").Trim();
                        }
                    }

                    // A failed attach ends here, so no configuration referencing unattached disks
                    // is uploaded.
                    var ret3 = ret2.Item3.AddDisk(pp);
                    if (ret3.Item1 != 0)
                    {
                        ret.SetErrorInfo(4269, 1, "recCfg:add disk failed :" + ret3.Item2);
                        CLog.WriteLine("recCfg:add disk failed :" + ret3.Item2);
                        return ret;
                    }
                }

                // The host's configuration, as it is before the upload, is saved here so it can be
                // restored later through bakCfgFile.
                var bak = AppDomain.CurrentDomain.BaseDirectory + fileName + ".bak";

                if (File.Exists(bak)) File.Delete(bak);

                ret2.Item3.DownloadConfig(vm.GetVmMorValue(), vm.m_strName, bak);
                this.bakCfgFile = bak;

                // Only the upload result decides whether the call reports success.
                var ret4 = ret2.Item3.UploadConfig(vm.GetVmMorValue(), vm.m_strName, chgCfg);
                if (ret4.Item1 == 0)
                {
                    ret.SetErrorInfo(0, 0, "");
                }
                else
                {
                    ret.SetErrorInfo(4269, 1, "recCfg:upload cfg failed :" + ret4.Item2);
                    CLog.WriteLine("recCfg:upload cfg failed :" + ret4.Item2);
                }

                #endregion

                // The rewritten copy is removed once the upload has been tried.
                if (File.Exists(chgCfg))
                {
                    File.Delete(chgCfg);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including file errors from the copy or write steps, is reported
                // as 4269 with its message.
                ret.SetErrorInfo(4269, 1, "recCfg:recovery cfg failed :" + ex.Message);
            }
            finally
            {
                // This block also runs on the early returns after a failed login or attach, so the
                // working files are cleaned up on those paths too.
                if (!string.IsNullOrEmpty(chgCfg) && File.Exists(chgCfg))
                {
                    File.Delete(chgCfg);
                }

                if (!string.IsNullOrEmpty(tmp) && File.Exists(tmp))
                {
                    File.Delete(tmp);
                }
            }

            return ret;
        }
        #endregion
    }
}
