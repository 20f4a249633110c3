/*
 * Builds a VM on an ESXi host in stages. First, createdummyvm makes a VM with a placeholder disk
 * in context.VmDir. Its .vmx config is then downloaded, edited locally with the context's disk
 * keys, devices, name, networks and USB entries, uploaded and reloaded. Last, the placeholder disk
 * is removed and each device's disk is created with vmkfstools and attached. Create runs these in
 * that order and stops at the first failure, returning a code with a message. Progress goes to
 * context.Logs, and the parsed id to context.VmId. The public constructor binds the steps to
 * SSHHelper and a config client; the internal one takes them as delegates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VMHelper.Relocate
{
    public sealed class RelocateEsxiSshVmCreator
    {
        /// <summary>
        /// Runs one shell command on the host and returns its output. The public constructor binds
        /// SSHHelper.ExecuteSSH, which returns "Error:" plus stderr on a nonzero exit, the form
        /// RelocateSshCommandPolicy checks for.
        /// </summary>
        private readonly Func<string, string> _execute;
        /// <summary>
        /// Takes a VM id and directory and returns a code, 0 for success, with the local path of
        /// the downloaded config in Item2.
        /// </summary>
        private readonly Func<string, string, Tuple<int, string>> _download;
        /// <summary>
        /// Takes VM id, directory and the local config path; a nonzero Item1 stops Create with that
        /// code.
        /// </summary>
        private readonly Func<string, string, string, Tuple<int, string>> _upload;
        /// <summary>
        /// Reloads the VM's config by id; Create treats a nonzero code or any non-empty message as
        /// failure.
        /// </summary>
        private readonly Func<string, Tuple<int, string>> _reload;

        public RelocateEsxiSshVmCreator(
            IAmEsxiWeb configClient,
            string hostIp,
            string userName,
            string password,
            int port = 22)
        {
            if (configClient == null)
            {
                throw new ArgumentNullException("configClient");
            }

            var ssh = new SSHHelper(hostIp, userName, password, port);
            _execute = ssh.ExecuteSSH;
            // The adapter fixes the client's third parameter to an empty string so the delegate
            // keeps two inputs.
            _download = (vmId, vmDir) => configClient.DownloadConfig(vmId, vmDir, "");
            _upload = configClient.UploadConfig;
            _reload = configClient.ReloadConfig;
        }

        /// <summary>
        /// Takes the four operations directly, so Create can run without an SSH connection or
        /// config client; each must be non-null.
        /// </summary>
        internal RelocateEsxiSshVmCreator(
            Func<string, string> execute,
            Func<string, string, Tuple<int, string>> download,
            Func<string, string, string, Tuple<int, string>> upload,
            Func<string, Tuple<int, string>> reload)
        {
            _execute = execute ?? throw new ArgumentNullException("execute");
            _download = download ?? throw new ArgumentNullException("download");
            _upload = upload ?? throw new ArgumentNullException("upload");
            _reload = reload ?? throw new ArgumentNullException("reload");
        }

        /// <summary>
        /// Returns (0, "success") or the first failure: -1 create command failed, -2 output not a
        /// nonzero integer, the download or upload code unchanged, -3 reload, -4 disk creation, -5
        /// disk attach. Disks created or attached before a failure stay in place.
        /// </summary>
        public Tuple<int, string> Create(OpContext context, string configFileName)
        {
            var createCommand = "vim-cmd vmsvc/createdummyvm "
                + QuoteShellArgument(context.VmDir)
                + " "
                + QuoteShellArgument(configFileName);
            context.Logs.Add("vm dir:" + context.VmDir);
            // The command's output is the new VM id as text, for example "12" followed by a
            // newline.
            var vmId = _execute(createCommand);
            if (RelocateSshCommandPolicy.IsCommandFailure(vmId))
            {
                context.Logs.Add("create vm failed:" + vmId);
                return Tuple.Create(-1, "create vm failed:" + vmId);
            }

            // int.TryParse allows surrounding whitespace, so "12\n" parses to 12; any other text,
            // or an id of 0, gives -2.
            if (!int.TryParse(vmId, out var vmIdInt) || vmIdInt == 0)
            {
                context.Logs.Add("create vm failed: unknown reason.");
                return Tuple.Create(-2, "create vm failed: unknown reason.");
            }

            // The id is stored in trimmed form, "12", before download, upload and reload use it.
            context.VmId = vmIdInt.ToString();
            var configResult = _download(context.VmId, context.VmDir);
            if (configResult.Item1 != 0)
            {
                context.Logs.Add("download cfg file failed:" + configResult.Item2);
                return Tuple.Create(
                    configResult.Item1,
                    "download cfg file failed:" + configResult.Item2);
            }

            // The local file is rewritten in place, so the upload below sends the edited config.
            UpdateConfiguration(context, configResult.Item2);
            var uploadResult = _upload(context.VmId, context.VmDir, configResult.Item2);
            if (uploadResult.Item1 != 0)
            {
                context.Logs.Add("upload cfg file failed:" + uploadResult.Item2);
                return Tuple.Create(
                    uploadResult.Item1,
                    "upload cfg file failed:" + uploadResult.Item2);
            }

            var reloadResult = _reload(context.VmId);
            // A zero code alone is not enough; a message returned with code 0 also counts as
            // failure.
            if (reloadResult.Item1 != 0 || !string.IsNullOrEmpty(reloadResult.Item2))
            {
                context.Logs.Add("reload config failed:" + reloadResult.Item2);
                return Tuple.Create(-3, "reload config failed:" + reloadResult.Item2);
            }

            // The local copy is deleted only on this path; earlier returns leave it on disk.
            TryDelete(configResult.Item2);
            // Failures while removing the placeholder disk are only logged and do not stop
            // creation.
            RemoveDummyDisk(context, vmIdInt, configFileName);

            foreach (var device in context.Devices)
            {
                // Only the file name of DiskName is kept: data store "ds1", VmDir "vm1" and
                // DiskName "disks/a.vmdk" give "/vmfs/volumes/ds1/vm1/a.vmdk".
                var diskPath = "/vmfs/volumes/"
                    + device.DataStore + "/"
                    + context.VmDir + "/"
                    + Path.GetFileName(device.DiskName);
                // DiskSize is passed with a K suffix, so 1048576 asks for 1048576 KB; the disk
                // type goes through NormalizeDiskType first.
                var addDisk = _execute(
                    "vmkfstools --createvirtualdisk "
                    + device.DiskSize
                    + "K -d "
                    + NormalizeDiskType(device.DiskType)
                    + " "
                    + QuoteShellArgument(diskPath));
                context.Logs.Add("add disk:" + addDisk);
                if (RelocateSshCommandPolicy.IsCommandFailure(addDisk))
                {
                    return Tuple.Create(-4, "create disk failed:" + addDisk);
                }

                var attach = _execute(
                    "vim-cmd vmsvc/device.diskaddexisting "
                    + vmIdInt + " "
                    + QuoteShellArgument(diskPath) + " "
                    + device.BusNumber + " "
                    + device.UnitNumber);
                context.Logs.Add("mount disk:" + attach);
                // The attach check treats empty output as success, unlike the create check above,
                // which treats it as failure.
                if (RelocateSshCommandPolicy.IsDiskAttachFailure(attach))
                {
                    return Tuple.Create(-5, "mount disk failed:" + attach);
                }
            }

            return Tuple.Create(0, "success");
        }

        /// <summary>
        /// Swaps in the guestOS line from DiskKeys and appends the remaining DiskKeys. It then
        /// applies device controller and disk entries and writes the file back. It removes the used
        /// guestOS entry from context.DiskKeys.
        /// </summary>
        private static void UpdateConfiguration(OpContext context, string localConfigFile)
        {
            var lines = File.ReadAllLines(localConfigFile).ToList();
            // Only the first DiskKeys entry starting with guestOS is used.
            var guestOs = context.DiskKeys.Find(item => item.StartsWith("guestOS"));
            for (var i = 0; i < lines.Count; i++)
            {
                if (guestOs != null && lines[i].StartsWith("guestOS"))
                {
                    // If DiskKeys has no guestOS entry, the original guestOS line is kept.
                    lines[i] = guestOs;
                    // Removing the entry keeps AddRange below from appending a second guestOS
                    // line.
                    context.DiskKeys.Remove(guestOs);
                    break;
                }
            }

            lines.AddRange(context.DiskKeys);
            foreach (var device in context.Devices)
            {
                ApplyDeviceConfiguration(lines, device);
            }

            // Overwrites the file; edited lines, then network lines, then missing USB keys are
            // written in that order.
            using (var writer = new StreamWriter(localConfigFile, false))
            {
                foreach (var line in lines)
                {
                    // Every displayName line, with or without a space before '=', is replaced by
                    // one holding the context's VM name.
                    writer.WriteLine(
                        line.StartsWith("displayName = ") || line.StartsWith("displayName=")
                            ? "displayName = \"" + context.VmName + "\""
                            : line);
                }

                foreach (var network in context.Networks)
                {
                    // An addressType entry is cut after its first '=' and given "generated":
                    // ethernet0.addressType = "static" becomes ethernet0.addressType ="generated".
                    // The > 0 test requires text before the key.
                    if (network.IndexOf(".addressType=", StringComparison.Ordinal) > 0
                        || network.IndexOf(".addressType =", StringComparison.Ordinal) > 0)
                    {
                        writer.WriteLine(network.Substring(
                            0,
                            network.IndexOf("=", StringComparison.Ordinal) + 1)
                            + "\"generated\"");
                    }
                    else if (!network.StartsWith("ethernet0.generatedAddress = \"")
                        && !network.StartsWith("ethernet0.generatedAddress="))
                    {
                        // Only ethernet0.generatedAddress lines are dropped; generatedAddress
                        // lines of other adapters and all other network lines pass through
                        // unchanged.
                        writer.WriteLine(network);
                    }
                }

                var usbKeys = new[]
                {
                    "usb.present = \"TRUE\"",
                    "usb.pciSlotNumber = \"33\"",
                    "usb:0.present = \"TRUE\"",
                    "usb:0.deviceType = \"hid\"",
                    "usb:0.port = \"0\"",
                    "usb:0.parent = \"-1\"",
                    "usb:1.speed = \"2\"",
                    "usb:1.present = \"TRUE\"",
                    "usb:1.deviceType = \"hub\"",
                    "usb:1.port = \"1\"",
                    "usb:1.parent = \"-1\""
                };
                foreach (var key in usbKeys)
                {
                    // Matching is exact string equality against the edited lines, so a USB key
                    // written with different spacing or value is not seen and the fixed line is
                    // added as well.
                    if (!lines.Contains(key))
                    {
                        writer.WriteLine(key);
                    }
                }
            }
        }

        /// <summary>
        /// If a controller line for CtrlPrefix exists, sets it to device.virtualDev and returns
        /// without disk entries; a second device on the same controller finds the first device's
        /// line. Otherwise appends controller, present flag and disk entries: DiskPrefix "scsi0:1"
        /// and ControllerType "scsi" give scsi0:1.deviceType = "scsi-hardDisk".
        /// </summary>
        private static void ApplyDeviceConfiguration(
            List<string> lines,
            SShDevice device)
        {
            var controllerKey = device.CtrlPrefix + ".virtualDev";
            for (var i = 0; i < lines.Count; i++)
            {
                if (lines[i].StartsWith(controllerKey))
                {
                    lines[i] = controllerKey + " = \"" + device.virtualDev + "\"";
                    return;
                }
            }

            lines.Add(controllerKey + " = \"" + device.virtualDev + "\"");
            lines.Add(device.CtrlPrefix + ".present = \"TRUE\"");
            lines.Add(
                device.DiskPrefix
                + ".deviceType = \""
                + device.ControllerType
                + "-hardDisk\"");
            lines.Add(device.DiskPrefix + ".fileName = \"" + Path.GetFileName(device.DiskName) + "\"");
            lines.Add(device.DiskPrefix + ".present = \"TRUE\"");
        }

        /// <summary>
        /// Detaches and deletes the placeholder disk named after the config: "vm1.vmx" maps to
        /// "vm1.vmdk" and "vm1-flat.vmdk". All three commands run regardless of earlier results;
        /// errors are only logged.
        /// </summary>
        private void RemoveDummyDisk(OpContext context, int vmId, string configFileName)
        {
            var dummyDisk = configFileName.Replace(".vmx", ".vmdk");
            var result = _execute(
                "vim-cmd vmsvc/device.diskremove "
                + vmId
                + " 0 0 "
                + QuoteShellArgument(dummyDisk));
            if (result.StartsWith("Error:"))
            {
                context.Logs.Add("remove default vmdk failed:" + result);
            }

            result = _execute("rm " + QuoteShellArgument(dummyDisk));
            if (result.StartsWith("Error:"))
            {
                context.Logs.Add("remove default vmdk failed 1:" + result);
            }

            var flat = configFileName.Replace(".vmx", "-flat.vmdk");
            result = _execute("rm " + QuoteShellArgument(flat));
            if (result.StartsWith("Error:"))
            {
                context.Logs.Add("remove default vmdk failed 2:" + result);
            }
        }

        /// <summary>
        /// Wraps the value in single quotes for the remote shell and turns each embedded quote into
        /// '"'"', so it's becomes 'it'"'"'s'; null becomes ''.
        /// </summary>
        private static string QuoteShellArgument(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\"'\"'") + "'";
        }

        /// <summary>
        /// Accepts thin, zeroedthick or eagerzeroedthick in any case and with surrounding spaces,
        /// returning the lowercase form (" EagerZeroedThick " gives "eagerzeroedthick"); empty,
        /// blank or any other value gives "thin".
        /// </summary>
        private static string NormalizeDiskType(string diskType)
        {
            if (string.IsNullOrWhiteSpace(diskType))
            {
                return "thin";
            }

            var normalized = diskType.Trim().ToLowerInvariant();
            if (normalized == "thin" || normalized == "zeroedthick" || normalized == "eagerzeroedthick")
            {
                return diskType.Trim().ToLowerInvariant();
            }

            return "thin";
        }

        /// <summary>
        /// Any exception from the check or delete is swallowed, so a leftover local file never
        /// fails Create.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
