/*
 * Runs ESXi host commands over SSH and moves .vmx files over SFTP, parsing vim-cmd text output
 * into VmEntity and EsxiSnapshot objects. Each ExecuteSSH call opens its own keyboard-interactive
 * session, whose password prompt HandleKeyEvent answers from the stored credentials. The
 * higher-level methods build on that call. Command failures travel as output strings starting with
 * "Error:", while the file-transfer methods catch exceptions and return a flag with a message.
 * Several methods wait fixed times after power, upload and reload commands before returning.
 */
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VMHelper
{
    class SSHHelper
    {
        /// <summary>
        /// Endpoint and credentials used for every SSH and SFTP connection; the parameterless
        /// constructor leaves them empty with port 22.
        /// </summary>
        string hostIP = string.Empty;
        string userName = string.Empty;
        string password = string.Empty;
        int Port = 22;
        public SSHHelper()
        {
        }
        public SSHHelper(string ip, string username, string password, int port = 22)
        {
            hostIP = ip;
            userName = username;
            this.password = password;
            this.Port = port;
        }
        /// <summary>
        /// Connects once and disconnects; returns an empty string on success or the exception
        /// message.
        /// </summary>
        internal string TestConnect()
        {
            KeyboardInteractiveAuthenticationMethod keyboardInteractiveAuthenticationMethod = new KeyboardInteractiveAuthenticationMethod(userName);
            keyboardInteractiveAuthenticationMethod.AuthenticationPrompt += new EventHandler<AuthenticationPromptEventArgs>(HandleKeyEvent);
            ConnectionInfo connectionInfo = new ConnectionInfo(hostIP, Port, userName, new AuthenticationMethod[] { keyboardInteractiveAuthenticationMethod });
            try
            {
                using (SshClient client = new SshClient(connectionInfo))
                {
                    client.Connect();
                }
                return "";

            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// Opens a new connection for each command, so consecutive calls share no shell state such
        /// as the working directory. Polls every 10 ms until done, then returns stdout on exit
        /// status 0, otherwise "Error:" plus stderr, just "Error:" when stderr is empty. Connection
        /// and authentication failures are not caught and reach the caller as exceptions.
        /// </summary>
        internal string ExecuteSSH(string command)
        {
            var result = "";

            KeyboardInteractiveAuthenticationMethod keyboardInteractiveAuthenticationMethod = new KeyboardInteractiveAuthenticationMethod(userName);
            keyboardInteractiveAuthenticationMethod.AuthenticationPrompt += new EventHandler<AuthenticationPromptEventArgs>(HandleKeyEvent);
            ConnectionInfo connectionInfo = new ConnectionInfo(hostIP, Port, userName, new AuthenticationMethod[] { keyboardInteractiveAuthenticationMethod });

            using (SshClient client = new SshClient(connectionInfo))
            {
                client.Connect();
                var commandResult = client.CreateCommand(command);
                var asyncResult = commandResult.BeginExecute();
                while (!asyncResult.IsCompleted)
                {
                    System.Threading.Tasks.Task.Delay(10).Wait();
                }

                if (commandResult.ExitStatus == 0)
                {
                    result = commandResult.Result;
                    return result;
                }
                else
                {
                    result = "Error:" + commandResult.Error;
                }

            }
            return result;
        }

        /// <summary>
        /// Answers every prompt whose text contains "Password:", in any case, with the stored
        /// password; other prompts get no response.
        /// </summary>
        private void HandleKeyEvent(object sender, AuthenticationPromptEventArgs e)
        {
            foreach (AuthenticationPrompt prompt in e.Prompts)
            {
                if (prompt.Request.IndexOf("Password:", StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    prompt.Response = password;
                }
            }
        }
        /// <summary>
        /// Returns the first non-empty token after the token equal to path, splitting on single
        /// spaces so runs of spaces give skipped empty tokens. For "12     web   [ds1] web/web.vmx
        /// otherGuest   vmx-13" and path "web/web.vmx" it returns "otherGuest"; no matching token
        /// gives "".
        /// </summary>
        string GetOSName(string row, string path)
        {
            string osName = "";
            var arr = row.TrimEnd().Split(' ');
            for (int j = 0; j < arr.Length; j++)
            {
                if (arr[j] == path)
                {
                    for (int m = j + 1; m < arr.Length; m++)
                    {
                        if (!string.IsNullOrEmpty(arr[m]))
                        {
                            osName = arr[m];
                            break;
                        }
                    }
                    break;
                }
            }
            return osName;
        }

        /// <summary>
        /// Finds the getallvms row whose first token equals vmid. Without a name, row 0 is the
        /// header and is skipped (i = 1); with the grep filter, scanning starts at row 0. A grep
        /// that matches nothing exits nonzero, so that case returns through the "Error:" branch.
        /// </summary>
        public Tuple<VmEntity, string> GetVm(int vmid,string vmName)
        {
            int i = 1;
            string commandGetAll = "vim-cmd vmsvc/getallvms";
            if (!string.IsNullOrEmpty(vmName))
            {
                i = 0;
                commandGetAll += " | grep " + QuoteShellArgument(vmName);
            }
            var vmList = ExecuteSSH(commandGetAll);
            if (vmList.StartsWith("Error:"))
            {
                return new Tuple<VmEntity, string>(null, vmList);
            }
            // Rows are split on \n only; fewer rows than i means nothing but the header, or
            // nothing at all, came back.
            var arr = vmList.TrimEnd().Split(new string[] { "\n" }, StringSplitOptions.None);
            if (arr.Length <= i)
            {
                return new Tuple<VmEntity, string>(null, "The special vm not found");
            }
            else
            {
                for (int j = i; j < arr.Length; j++)
                {
                    var arr1 = arr[j].TrimEnd().Split(' ');
                    if (arr1[0].Trim() == vmid.ToString())
                    {
                        // Relies on the last '[' and ']' around the data store, the last ".vmx",
                        // and the name starting at character 7. In the GetOSName example row, '['
                        // is at 13, ']' at 17 and ".vmx" at 26, giving path "web/web.vmx", data
                        // store "ds1" and name "web". A row missing a marker makes Substring
                        // throw.
                        var index = arr[j].LastIndexOf("[");
                        var index1 = arr[j].LastIndexOf("]");
                        var index3 = arr[j].LastIndexOf(".vmx");
                        var path = arr[j].Substring(index1 + 1, index3 + 4 - index1).Trim();



                        var dataStore = arr[j].Substring(index, index1 - index + 1);
                        dataStore = dataStore.Substring(1, dataStore.Length - 2);
                        var vmName1 = arr[j].Substring(7, index - 7).Trim();
                        var osName = GetOSName(arr[j], path);
                        var vm = new VmEntity
                        {
                            Id = Convert.ToInt32(arr1[0]),
                            Name = vmName1,
                            DataStore = dataStore,
                            ConfigPath = path,
                            OSName = osName
                        };
                        return new Tuple<VmEntity, string>(vm, "");
                    }
                }
                return new Tuple<VmEntity, string>(null, "The special vm id not found");

            }
        }

        static string QuoteShellArgument(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\"'\"'") + "'";
        }

        /// <summary>
        /// Returns true at once when power.getstate output contains "Powered off" after its first
        /// character; otherwise powers off, returns false on an "Error:" result, and waits 2
        /// seconds before returning true.
        /// </summary>
        internal bool CloseVM(int id)
        {
            var vmList = ExecuteSSH($"vim-cmd vmsvc/power.getstate {id}");
            if (vmList.IndexOf("Powered off") > 0)
            {
                return true;
            }

            var vmList2 = ExecuteSSH($"vim-cmd vmsvc/power.off {id}");
            if (vmList2.StartsWith("Error:"))
            {
                return false;
            }

            System.Threading.Thread.Sleep(2000);
            return true;

        }
        /// <summary>
        /// Same sequence as CloseVM for "Powered on" and power.on, with the same 2-second wait.
        /// </summary>
        internal bool PowerOnVM(int id)
        {
            var vmList = ExecuteSSH($"vim-cmd vmsvc/power.getstate {id}");
            if (vmList.IndexOf("Powered on") > 0)
            {
                return true;
            }

            var vmList2 = ExecuteSSH($"vim-cmd vmsvc/power.on {id}");
            if (vmList2.StartsWith("Error:"))
            {
                return false;
            }
            System.Threading.Thread.Sleep(2000);
            return true;

        }

        /// <summary>
        /// Returns an empty string on success or the "Error:" output.
        /// </summary>
        internal string ReloadConfig(int id)
        {
            var vmList2 = ExecuteSSH($"vim-cmd vmsvc/reload {id}");
            if (vmList2.StartsWith("Error:"))
            {
                return vmList2;
            }
            return "";
        }

        /// <summary>
        /// Parses every row after the header as GetVm does. A null list means the command failed or
        /// returned no rows, with the reason in Item2.
        /// </summary>
        public Tuple<List<VmEntity>, string> GetVms()
        {
            int i = 1;
            string commandGetAll = "vim-cmd vmsvc/getallvms";
            var vmList = ExecuteSSH(commandGetAll);
            if (vmList.StartsWith("Error:"))
            {
                return new Tuple<List<VmEntity>, string>(null, vmList);
            }
            var arr = vmList.TrimEnd().Split(new string[] { "\n" }, StringSplitOptions.None);
            if (arr.Length <= i)
            {
                return new Tuple<List<VmEntity>, string>(null, "The special vm not found");
            }
            List<VmEntity> result = new List<VmEntity>();
            for (int j = i; j < arr.Length; j++)
            {
                var arr1 = arr[j].TrimEnd().Split(' ');
                var index = arr[j].LastIndexOf("[");
                var index1 = arr[j].LastIndexOf("]");
                var index3 = arr[j].LastIndexOf(".vmx");
                var path = arr[j].Substring(index1 + 1, index3 + 4 - index1);
                var dataStore = arr[j].Substring(index, index1 - index + 1);
                dataStore = dataStore.Substring(1, dataStore.Length - 2);
                var vmName1 = arr[j].Substring(7, index - 7).Trim();
                var osName = GetOSName(arr[j], path);

                var vm = new VmEntity
                {
                    Id = Convert.ToInt32(arr1[0]),
                    Name = vmName1,
                    DataStore = dataStore,
                    ConfigPath = path,
                    OSName = osName
                };
                result.Add(vm);
            }
            return new Tuple<List<VmEntity>, string>(result, "The special vm id not found");
        }
        /// <summary>
        /// Adds missing keys to a VM's .vmx and reloads the VM only when something was added;
        /// existing keys are never changed. With isLocal false the file is fetched by SFTP into the
        /// application directory, edited, put back after deleting the remote copy, then removed
        /// locally. With isLocal true the datastore path is opened directly as a local file.
        /// </summary>
        public Tuple<bool, string> ChangeConfig(VmEntity vm, Dictionary<string, string> options, bool isLocal)
        {
            SFtp sFtp = null;
            string tempFile = "";
            try
            {
                string fileName = vm.ConfigPath.Substring(vm.ConfigPath.LastIndexOf("/") + 1);

                string vmfsFile = $"vmfs/volumes/{vm.DataStore}/{vm.ConfigPath}";

                if (!isLocal)
                {
                    sFtp = new SFtp(hostIP, Port, userName, password);
                    tempFile = AppDomain.CurrentDomain.BaseDirectory + fileName;
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                    sFtp.Get(vmfsFile, tempFile);
                }
                else
                {
                    tempFile = vmfsFile;
                }
                var arr = File.ReadAllLines(tempFile, System.Text.Encoding.UTF8).ToList();
                var isModi = false;
                // Opened in append mode, so new keys go after the existing content.
                StreamWriter sw = new StreamWriter(tempFile, true, System.Text.Encoding.UTF8);
                foreach (var key in options.Keys)
                {
                    // A key counts as present only when a line starts with it followed by " =",
                    // compared case-insensitively; "key=value" without a space is not matched, so
                    // the key is appended.
                    var key1 = arr.Find(f => f.ToLower().StartsWith(key.ToLower() + " ="));
                    if (key1 == null)
                    {
                        sw.WriteLine(key + " = \"" + options[key] + "\"");
                        isModi = true;
                    }
                }
                sw.Close();
                if (isModi)
                {
                    if (!isLocal)
                    {
                        try
                        {
                            // A failed remote delete is ignored; the put below still runs.
                            sFtp.Delete(vmfsFile);
                        }
                        catch (Exception ex1)
                        {
                            var error = ex1.Message;
                        }
                        System.Threading.Thread.Sleep(500);
                        sFtp.Put(tempFile, vmfsFile);

                        System.Threading.Thread.Sleep(2000);
                    }
                    // Reload runs for local edits too; an "Error:" result returns false with the
                    // message.
                    var result = ExecuteSSH($"vim-cmd vmsvc/reload {vm.Id}");
                    if (result.StartsWith("Error:"))
                    {
                        if (!isLocal && File.Exists(tempFile))
                        {
                            File.Delete(tempFile);
                        }
                        return new Tuple<bool, string>(false, "reload config failed:" + result);
                    }
                    System.Threading.Thread.Sleep(2000);
                }
                if (!isLocal && File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
                return new Tuple<bool, string>(true, "success");
            }
            catch (Exception ex)
            {
                return new Tuple<bool, string>(false, "change config failed:" + ex.Message);
            }
            finally
            {
                if (sFtp != null)
                {
                    sFtp.Disconnect();
                }
                // The temp file is removed on every path. With isLocal the vmfs path is left in
                // place.
                if (!isLocal && !string.IsNullOrEmpty(tempFile))
                {
                    try
                    {
                        if (File.Exists(tempFile))
                        {
                            File.Delete(tempFile);
                        }

                    }
                    catch
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Fetches the .vmx by SFTP to outFile, or to the application directory under the config's
        /// file name when outFile is empty; returns the local path or an error message.
        /// </summary>
        public Tuple<bool, string> DownloadConfig(VmEntity vm, string outFile = "")
        {
            string configFile = outFile;
            SFtp sFtp = null;
            try
            {
                string fileName = vm.ConfigPath.Substring(vm.ConfigPath.LastIndexOf("/") + 1);

                string vmfsFile = $"vmfs/volumes/{vm.DataStore}/{vm.ConfigPath}";
                sFtp = new SFtp(hostIP, Port, userName, password);
                if (string.IsNullOrEmpty(outFile))
                {
                    configFile = AppDomain.CurrentDomain.BaseDirectory + fileName;
                }
                sFtp.Get(vmfsFile, configFile);

                return new Tuple<bool, string>(true, configFile);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, string>(false, "download config file failed:" + ex.Message);
            }
            finally
            {
                if (sFtp != null)
                {
                    sFtp.Disconnect();
                }

            }
        }
        /// <summary>
        /// On failure the list holds one element, the exception message, with Item1 false.
        /// </summary>
        internal Tuple<bool, List<string>> GetFileList(string path, string suffix)
        {
            List<string> result = new List<string>();
            SFtp sFtp = null;
            try
            {
                sFtp = new SFtp(hostIP, Port, userName, password);
                result = sFtp.GetFileList(path, suffix);
                return new Tuple<bool, List<string>>(true, result);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, List<string>>(false, new List<string> { ex.Message });
            }
            finally
            {
                if (sFtp != null)
                {
                    sFtp.Disconnect();
                }

            }
        }
        /// <summary>
        /// Removes the remote .vmx over SSH, ignoring the result, then uploads fileName in its
        /// place; Item2 is empty on success.
        /// </summary>
        public Tuple<bool, string> UploadConfig(VmEntity vm, string fileName)
        {
            string localFileName = "";
            SFtp sFtp = null;
            try
            {
                string fName = vm.ConfigPath.Substring(vm.ConfigPath.LastIndexOf("/") + 1);

                string vmfsFile = $"vmfs/volumes/{vm.DataStore}/{vm.ConfigPath}";
                sFtp = new SFtp(hostIP, Port, userName, password);
                ExecuteSSH("rm " + QuoteShellArgument(vmfsFile));
                sFtp.Put(fileName, vmfsFile);

                return new Tuple<bool, string>(true, localFileName);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, string>(false, "upload config file failed:" + ex.Message);
            }
            finally
            {
                if (sFtp != null)
                {
                    sFtp.Disconnect();
                }

            }
        }
        /// <summary>
        /// Creates a snapshot with newSnapshotName as both name and description, or a fixed default
        /// when empty, and returns its id as text with code 0. Failure codes: -1 after ten failed
        /// attempts, -2 for unexpected output, -3 when the snapshot list cannot be read.
        /// </summary>
        public Tuple<string, int> CreateSnapshot(int vmid, string vmName, string newSnapshotName)
        {
            if (string.IsNullOrEmpty(newSnapshotName))
            {
                newSnapshotName = "DortavikBackup";
            }
            string quotedName = QuoteShellArgument(newSnapshotName);
            string commandCreate = $"vim-cmd vmsvc/snapshot.create {vmid} {quotedName} {quotedName} 0 1";
            int retryTimes = 10;
            string vmList = "";
            // Each "Error:" result uses one of ten attempts. A quiescing error switches the final
            // argument from 1 to 0 and retries at once; any other error waits 2 seconds first. On
            // the tenth failure retryTimes is already 0, so the message ends with ";retryTimes：0".
            while (retryTimes > 0)
            {
                vmList = ExecuteSSH(commandCreate);
                if (!vmList.StartsWith("Error:"))
                {
                    break;
                }
                retryTimes = retryTimes - 1;
                if (retryTimes == 0)
                {
                    return new Tuple<string, int>(vmList + $";retryTimes：{retryTimes}", -1);
                }
                else
                {
                    if (vmList.Contains("An error occurred while quiescing the virtual machine"))
                    {
                        commandCreate = $"vim-cmd vmsvc/snapshot.create {vmid} {quotedName} {quotedName} 0 0";
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(2000);
                    }
                }
            }
            var arr = vmList.Split(new string[] { "\n" }, StringSplitOptions.None);
            if (vmList != "Create Snapshot:\n") ////只有第一行"Create Snapshot:" 是创建成功
            {
                return new Tuple<string, int>("Create snapshot failed", -2);
            }
            // The new snapshot's id is taken from the last block parsed from snapshot.get.
            var tuple = GetVmSnapshot(vmid.ToString());
            if (tuple.Item1 != 0)
            {
                return new Tuple<string, int>(tuple.Item2, -3);
            }
            return new Tuple<string, int>(tuple.Item3.Last().Id.ToString(), 0);
        }

        /// <summary>
        /// Returns the trimmed text after the first colon, "Id : 3" giving "3"; a line with no
        /// colon, or one starting with a colon, gives "".
        /// </summary>
        string GetSnapshotValue(string rowV)
        {
            int i = rowV.IndexOf(":");
            if (i > 0)
            {
                return rowV.Substring(i + 1).Trim();
            }
            return "";
        }

        /// <summary>
        /// Returns (0, "", list), (-1, error output, empty list), or (-2, message with the raw
        /// output, empty list) when no snapshot block is found.
        /// </summary>
        public Tuple<int, string, List<EsxiSnapshot>> GetVmSnapshot(string vmid)
        {
            string commandGets = "vim-cmd vmsvc/snapshot.get " + QuoteShellArgument(vmid);
            List<EsxiSnapshot> result = new List<EsxiSnapshot>();
            var vmList = ExecuteSSH(commandGets);
            if (vmList.StartsWith("Error:"))
            {

                return new Tuple<int, string, List<EsxiSnapshot>>(-1, vmList, result);
            }
            else
            {
                Logger.Instance.WriteInfo("getss", vmList ?? "");
                var arr = vmList.Split(new string[] { "\n" }, StringSplitOptions.None);
                if (arr.Length == 0)
                {
                    return new Tuple<int, string, List<EsxiSnapshot>>(-2, "This vm has not snapshot now.", result);
                }

                // Each row ending in |-ROOT or |-CHILD starts a block whose next lines hold name,
                // id, description, creation time and state, at offsets 1 to 5. The name and id
                // lines must exist and the id must be an integer, or an exception leaves this
                // method. An unreadable or missing time becomes the current time.
                for (int i = 1; i < arr.Length; i++)
                {
                    var row = arr[i];
                    if (row.EndsWith("|-ROOT") || row.EndsWith("|-CHILD"))
                    {
                        EsxiSnapshot s = new EsxiSnapshot();
                        s.Name = GetSnapshotValue(arr[i + 1]);
                        s.Id = Convert.ToInt32(GetSnapshotValue(arr[i + 2]));
                        if (arr.Length > i + 3)
                        {
                            s.Description = GetSnapshotValue(arr[i + 3]);
                        }
                        try
                        {
                            s.CreateOn = Convert.ToDateTime(GetSnapshotValue(arr[i + 4]));
                        }
                        catch
                        {
                            s.CreateOn = DateTime.Now;
                        }
                        if (arr.Length > i + 5)
                        {
                            s.State = GetSnapshotValue(arr[i + 5]);
                        }
                        // Only the first block parsed is marked as root.
                        s.IsRoot = result.Count == 0;
                        result.Add(s);
                        // With the loop's own increment, scanning resumes six rows after the
                        // marker.
                        i += 5;
                    }
                }

                if (result.Count == 0)
                {
                    return new Tuple<int, string, List<EsxiSnapshot>>(-2, "fetch snapshot failed.ori ss info:" + vmList, result);
                }
                return new Tuple<int, string, List<EsxiSnapshot>>(0, "", result);

            }
        }
        /// <summary>
        /// The code is 0, or 1 when the command failed (its output starts with "Error:").
        /// </summary>
        public Tuple<string, int> RemoveSnapshot(string vmid, int snapshotId)
        {
            string commandRemove = $"vim-cmd vmsvc/snapshot.remove {QuoteShellArgument(vmid)} {snapshotId}";
            var vmList = ExecuteSSH(commandRemove);
            return new Tuple<string, int>(vmList, vmList.StartsWith("Error:") ? 1 : 0);
        }
        /// <summary>
        /// Reports failure only when the output contains "destroy failed" in any case; any other
        /// output, including "Error:" text without those words, returns true after a 2-second wait.
        /// </summary>
        internal bool DestroyVM(int id)
        {
            var vmList = ExecuteSSH($"vim-cmd vmsvc/destroy {id}");
            if (vmList.ToLower().IndexOf("destroy failed") >= 0)
            {
                return false;
            }

            System.Threading.Thread.Sleep(2000);
            return true;

        }
    }

    /// <summary>
    /// One getallvms row: numeric id, display name, data store without brackets, config path
    /// relative to the data store, and the token GetOSName finds after that path.
    /// </summary>
    public class VmEntity
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string DataStore { get; set; }
        public string ConfigPath { get; set; }
        public string OSName { get; set; }

    }
}
