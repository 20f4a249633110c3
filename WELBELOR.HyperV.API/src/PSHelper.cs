/*
 * Runs PowerShell scripts in a local runspace or over WinRM on a remote host, and turns the output
 * into strings, typed objects or status texts for disk, iSCSI and share work. GetConnect builds
 * the WSManConnectionInfo that the other methods take, and most of them treat a null connection or
 * the computer name "localhost" as a local run. Each executor opens its own runspace for one
 * script and closes or disposes it before returning, so no runspace is shared between calls. Typed
 * results are built by reflection, copying PowerShell properties onto same-named public properties
 * of T. The progress-reporting executors collect error records in a static dictionary keyed by
 * PowerShell instance id: the error-stream event fills it, and the executor reads its entry back
 * after the run.
 */
using WELBELOR.HyperV.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Security;
using System.Text;

namespace WELBELOR.HyperV.API
{
    /// <summary>
    /// 远程操作Hyper-V要注意对方防火墙是否开启启动ps远程服务（Enable - PSRemoting -force）
    /// </summary>
    public class PSHelper
    {
        /// <summary>
        /// Error records per PowerShell instance id string, shared across all calls and threads;
        /// Error_DataAdded appends to it and the ExecuteCommandWithProcess overloads take and
        /// remove their own entry.
        /// </summary>
        private static Dictionary<string, List<ErrorRecord>> dicErrors;

        /// <summary>
        /// 静态初始化
        /// </summary>
        static PSHelper()
        {
            dicErrors = new Dictionary<string, List<ErrorRecord>>();
        }

        public static WSManConnectionInfo GetConnect(string remoteComputer, string userName, string password)
        {
            // Plain http on port 5985, the WinRM HTTP default; the t value is the current tick
            // count, so every call builds a distinct URI.
            Uri connUri = new Uri(string.Format(@"http://{0}:5985/wsman?NoCache=true&t=" + System.DateTime.Now.Ticks, remoteComputer));

            // PSCredential takes the password only as a SecureString, so it is copied in character
            // by character; a null password throws here straight to the caller, since this method
            // catches nothing.
            SecureString pass = new SecureString();
            for (int i = 0; i < password.Length; i++)
            {
                pass.AppendChar(password[i]);
            }


            string connDomain = "";

            userName = userName.Replace("/", "\\");

            var strs = userName.Split('\\');
            if (strs.Length == 1)
            {
                connDomain = ".";
                userName = strs[0];
            }
            else
            {
                connDomain = strs[0];
                userName = strs[1];
                if (string.IsNullOrEmpty(connDomain))
                    connDomain = ".";
            }

            PSCredential credential = new PSCredential(connDomain + @"\" + userName, pass);

            // The shell URI selects the standard Microsoft.PowerShell endpoint on the target host.
            var connection = new WSManConnectionInfo(
                connUri,
                @"http://schemas.microsoft.com/powershell/Microsoft.Powershell",
                credential);


            connection.AuthenticationMechanism = AuthenticationMechanism.Default;
            connection.SkipCACheck = false;
            connection.SkipCNCheck = false;

            return connection;
        }

        #region 执行Powershell
        /// <summary>
        /// Runs the script and maps only its first output object onto a new T through RunPSCMD,
        /// placing it in Data rather than Datas. A script with no output still gives SuccessResult
        /// with Data at default(T), and logs then receives a "results is null" line.
        /// </summary>
        public static PSResult<T> ExecuteCommand<T>(WSManConnectionInfo connection, string command, List<string> logs = null) where T : new()
        {
            Runspace runspace = null;
            T t = default(T);
            if (logs == null)
                logs = new List<string>();
            try
            {
                bool flag = false;
                if (connection == null || connection.ComputerName.ToLower() == "localhost")
                {
                    InitialSessionState state = InitialSessionState.CreateDefault();
                    runspace = RunspaceFactory.CreateRunspace(state);
                    flag = true;
                }
                else
                {
                    runspace = RunspaceFactory.CreateRunspace(connection);
                }
                try
                {
                    runspace.Open();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                t = RunPSCMD<T>(runspace, command, flag, logs);
            }
            catch (Exception ex)
            {
                // Any exception, whether from opening the runspace, a terminating error thrown by
                // Invoke or the mapping, becomes ErrorResult carrying only the message.
                return PSResult<T>.ErrorResult(ex.Message);
            }
            finally
            {
                // Close and Dispose run on every path once a runspace was created, including when
                // Open failed.
                if (runspace != null)
                {
                    runspace.Close();
                    runspace.Dispose();
                }
            }
            return PSResult<T>.SuccessResult(t);
        }

        /// <summary>
        /// Always runs the script in a local runspace, whatever it contains, and returns each
        /// output object's ToString joined by "|", or "Error:" plus the message when opening or
        /// running throws.
        /// </summary>
        public static string TestWSMan(string command)
        {
            Runspace runspace = null;

            try
            {
                runspace = RunspaceFactory.CreateRunspace();

                runspace.Open();

                using (PowerShell pshell = PowerShell.Create())
                {
                    pshell.Runspace = runspace;

                    pshell.AddScript(command);

                    //执行并返回结果
                    Collection<PSObject> result = pshell.Invoke();
                    if (result == null) return null;

                    return string.Join("|", result.Select(s => s.ToString()).ToArray());
                }
            }
            catch (Exception ex)
            {
                return "Error:" + ex.Message;
            }
            finally
            {
                if (runspace != null)
                {
                    runspace.Close();
                    runspace.Dispose();
                }
            }
        }
        /// <summary>
        /// Same local-or-remote choice as ExecuteCommand&lt;T&gt;, but the output is one string:
        /// outputs A and B give "A|B", and no output gives "". Failures come back as "Error:" plus
        /// the message, so callers tell results from errors by that prefix. Errors the script only
        /// writes to the error stream do not throw and are not included.
        /// </summary>
        public static string ExecuteCommand(WSManConnectionInfo connection, string command)
        {
            Runspace runspace = null;
            try
            {
                bool flag = false;
                if (connection == null || connection.ComputerName.ToLower() == "localhost")
                {
                    InitialSessionState state = InitialSessionState.CreateDefault();
                    runspace = RunspaceFactory.CreateRunspace(state);
                    flag = true;
                }
                else
                {
                    runspace = RunspaceFactory.CreateRunspace(connection);
                }

                runspace.Open();

                using (PowerShell powershell = PowerShell.Create())
                {
                        powershell.Runspace = runspace;
                        powershell.AddScript(command);
                        Collection<PSObject> collection = powershell.Invoke();
                        if (collection == null)
                            return null;
                        return string.Join("|", collection.Select(s => s.ToString()).ToArray());
                }
            }
            catch (Exception ex)
            {
                return "Error:" + ex.Message;
            }
            finally
            {
                if (runspace != null)
                {
                    runspace.Close();
                    runspace.Dispose();
                }
            }

        }
        /// <summary>
        /// Like ExecuteCommand&lt;T&gt;, but maps every output object through RunPSCommand and puts
        /// the list in Datas while Data stays default. Empty output gives a success with an empty
        /// list.
        /// </summary>
        public static PSResult<T> ExecuteCommands<T>(WSManConnectionInfo connection, string command) where T : new()
        {
            Runspace runspace = null;
            List<T> list = new List<T>();
            try
            {
                bool flag = false;
                if (connection == null || connection.ComputerName.ToLower() == "localhost")
                {
                    InitialSessionState state = InitialSessionState.CreateDefault();
                    runspace = RunspaceFactory.CreateRunspace(state);
                    flag = true;
                }
                else
                {
                    runspace = RunspaceFactory.CreateRunspace(connection);
                }
                runspace.Open();
                list = RunPSCommand<T>(runspace, command, flag);
            }
            catch (Exception ex)
            {
                return PSResult<T>.ErrorResult(ex.Message);
            }
            finally
            {
                if (runspace != null)
                {
                    runspace.Close();
                    runspace.Dispose();
                }
            }
            return PSResult<T>.SuccessResult(list);
        }

        #endregion
        #region 磁盘管理


        /// <summary>
        /// Returns "" when a disk matched, and an "Error:" string otherwise. diskNumber stays 0
        /// when nothing matched, so it is only meaningful when "" is returned.
        /// </summary>
        public static string GetDiskNumber(string diskPath, out int diskNumber, WSManConnectionInfo connection = null)
        {
            diskNumber = 0;

            string command = "get-disk";

            Runspace runspace = null;

            try
            {
                // A null connection or localhost uses a plain local runspace; any other computer
                // name goes through the connection.
                if (connection == null || (connection != null && connection.ComputerName.ToLower() == "localhost"))
                    runspace = RunspaceFactory.CreateRunspace();
                else
                    runspace = RunspaceFactory.CreateRunspace(connection);

                runspace.Open();

                using (PowerShell pshell = PowerShell.Create())
                {
                    pshell.Runspace = runspace;

                    pshell.AddScript(command);

                    //执行并返回结果
                    Collection<PSObject> result = pshell.Invoke();
                    if (result == null) return "Error:return null";

                    // Disks without a Location are skipped, and the first disk whose Location
                    // equals diskPath ignoring case wins, with its Number converted to int. A null
                    // diskPath throws on ToLower once a disk with a Location is reached, and the
                    // catch turns that into an "Error:" string.
                    foreach (var item in result)
                    {
                        //判断是否为空
                        if (item.Properties["Location"].Value == null) continue;

                        string loc = item.Properties["Location"].Value.ToString();

                        if (loc.ToLower() == diskPath.ToLower())
                        {
                            diskNumber = Convert.ToInt32(item.Properties["Number"].Value);
                            return "";
                        }
                    }

                    return "Error:disk not found";
                }
            }
            catch (Exception ex)
            {
                return "Error:" + ex.Message;
            }
            finally
            {
                if (runspace != null)
                {
                    runspace.Close();
                    runspace.Dispose();
                }
            }
        }
        /// <summary>
        /// The physical path (MSFT_Disk Path) of the first disk the command returns, or "" when it returns none or
        /// fails.
        /// </summary>
        public static string GetDiskPysicalPath(WSManConnectionInfo connection, string command)
        {
            // The command runs as given and its output objects are mapped onto PSDiskInfo; a
            // failed run gives a non-successful result that falls through to "".
            var res = ExecuteCommands<PSDiskInfo>(connection, command);
            if (res.Succeeded && res.Datas != null && res.Datas.Count > 0)
                return res.Datas[0].Path ?? "";
            return "";
        }
        #endregion

        /// <summary>
        /// Reports the disk number of the first partition whose access paths contain mountPoint, or
        /// -1 when none matches or the command fails.
        /// </summary>
        internal static void GetDiskNumberByMount(WSManConnectionInfo connection, string mountPoint, out int diskNum)
        {
            diskNum = -1;
            // The value is wrapped in * wildcards, so any access path containing it matches; for
            // example mountPoint E:\ gives the pattern '*E:\*'. Since AccessPaths is a list, -like
            // keeps the matching entries, and any non-empty match counts as true.
            string cmd = " Get-Partition | where-object {$_.AccessPaths -like '*" + EscapeSingleQuoted(mountPoint) + "*'}";
            var res = PSHelper.ExecuteCommands<PSDiskPartInfo>(connection, cmd);
            if (res.Succeeded && res.Datas != null && res.Datas.Count > 0)
                diskNum = res.Datas[0].DiskNumber;
        }

        #region private
        /// <summary>
        /// Maps only the first output object onto a new T and returns it, ignoring later objects;
        /// an empty output returns default(T) after logging. When T is PSObject, the first raw
        /// object is returned unchanged.
        /// </summary>
        private static T RunPSCMD<T>(Runspace runspace, string command, bool clear = false, List<string> logs = null) where T : new()
        {
            using (PowerShell pshell = PowerShell.Create())
            {
                pshell.Runspace = runspace;
                pshell.AddScript(command);
                var results = pshell.Invoke();
                if (results == null || results.Count == 0)
                {
                    if (logs != null)
                        logs.Add("results is null");
                    return default(T);
                }

                // Property names are read once, from the first object, and List.Contains compares
                // them with exact casing; only public properties of T whose names appear there are
                // set.
                PropertyInfo[] properties = typeof(T).GetProperties();
                List<string> propertyNames = new List<string>();

                foreach (var item in results)
                {
                    //非自建类型直接返回
                    if (typeof(T) == typeof(PSObject))
                        return (T)(object)item;
                    T t = new T();
                    if (propertyNames.Count == 0)
                    {
                        var items = item.Properties.GetEnumerator();
                        while (items.MoveNext())
                        {
                            propertyNames.Add(items.Current.Name);
                        }
                    }

                    foreach (PropertyInfo p in properties)
                    {
                        if (!propertyNames.Contains(p.Name))
                            continue;

                        //判断是否为空
                        if (item.Properties[p.Name].Value == null)
                        {
                            // A null value is stored without conversion; reflection turns null
                            // into the default value for value-type properties.
                            p.SetValue(t, item.Properties[p.Name].Value);
                        }
                        else
                        {
                            // Enum properties are built from the raw value with Enum.ToObject, and
                            // DateTime properties whose value prints as 25 characters go through
                            // ConvertToDateTime. Everything else goes through Convert.ChangeType.
                            // A conversion that throws is swallowed, leaving that property at the
                            // value new T() gave it.
                            try
                            {
                                //判断该字段是否枚举类型，枚举类型的话需要进行转换
                                if (p.PropertyType.IsEnum)
                                    p.SetValue(t, Enum.ToObject(p.PropertyType, item.Properties[p.Name].Value));
                                else
                                {
                                    //判断该字段是否为datetime类型且powershell中的字段是否为25位错误格式日期，调用特殊格式化方法
                                    if (p.PropertyType == typeof(System.DateTime) && item.Properties[p.Name].Value.ToString().Length == 25)
                                        p.SetValue(t, ConvertToDateTime(item.Properties[p.Name].Value.ToString()));
                                    else
                                        p.SetValue(t, Convert.ChangeType(item.Properties[p.Name].Value, p.PropertyType));
                                }
                                    
                            }
                            catch
                            {
                            }
                        }
                    }
                    return t;
                }
            }
            return default(T);
        }
        /// <summary>
        /// Maps every output object onto a new T and returns them in output order; a null output
        /// gives an empty list. The rules match RunPSCMD, except that a few named properties get a
        /// second attempt when their conversion throws.
        /// </summary>
        private static List<T> RunPSCommand<T>(Runspace runspace, string command, bool clear = false) where T : new()
        {
            List<T> list = new List<T>();
            using (PowerShell pshell = PowerShell.Create())
            {
                pshell.Runspace = runspace;
                pshell.AddScript(command);
                var results = pshell.Invoke();
                if (results == null) return new List<T>();

                PropertyInfo[] properties = typeof(T).GetProperties();
                List<string> propertyNames = new List<string>();

                foreach (var item in results)
                {
                    //非自建类型直接返回
                    if (typeof(T) == typeof(PSObject))
                    {
                        list.Add((T)(object)item);
                    }
                    else
                    {
                        T t = new T();
                        // The names come from the first object only and are reused for every later
                        // object.
                        if (propertyNames.Count == 0)
                        {
                            var items = item.Properties.GetEnumerator();
                            while (items.MoveNext())
                            {

                                propertyNames.Add(items.Current.Name);
                            }

                        }

                        foreach (PropertyInfo p in properties)
                        {

                            if (!propertyNames.Contains(p.Name))
                                continue;
                            //判断是否为空
                            if (item.Properties[p.Name].Value == null)
                            {
                                p.SetValue(t, item.Properties[p.Name].Value);
                            }
                            else
                            {
                                try
                                {
                                    //判断该字段是否枚举类型，枚举类型的话需要进行转换
                                    if (p.PropertyType.IsEnum)
                                        p.SetValue(t, Enum.ToObject(p.PropertyType, item.Properties[p.Name].Value));
                                    else
                                    {
                                        //判断该字段是否为datetime类型且powershell中的字段是否为25位错误格式日期，调用特殊格式化方法
                                        if (p.PropertyType == typeof(System.DateTime) && item.Properties[p.Name].Value.ToString().Length == 25)
                                            p.SetValue(t, ConvertToDateTime(item.Properties[p.Name].Value.ToString()));
                                        else
                                            p.SetValue(t, Convert.ChangeType(item.Properties[p.Name].Value, p.PropertyType));
                                    }
                                      
                                }
                                catch
                                {
                                    //因枚举类型，尝试其他方式
                                    if (p.Name == "ControllerType" || p.Name == "TargetIqn")
                                    {
                                        //尝试使用字符串类型接收
                                        p.SetValue(t, item.Properties[p.Name].Value.ToString());
                                    }
                                    else if (p.Name == "InitiatorIds" && item.Properties[p.Name].Value != null)
                                    {
                                        // InitiatorIds arrives as an array whose elements are
                                        // turned into strings and stored as a string[].
                                        // ControllerType and TargetIqn are retried with the
                                        // value's string form. Other failing properties keep their
                                        // defaults, and an exception inside this catch escapes to
                                        // the caller.
                                        Array array = (Array)item.Properties[p.Name].Value;
                                        List<string> list2 = new List<string>();
                                        foreach (var item2 in array)
                                        {
                                            list2.Add(item2.ToString());
                                        }
                                        p.SetValue(t, list2.ToArray());
                                    }
                                }

                            }
                        }
                        list.Add(t);
                    }
                }
                pshell.Dispose();
            }
            return list;
        }

        /// <summary>
        /// 转换成时间类型的特殊格式化方法
        /// 该方法主要用于应对powershell中返回datetime类型字段为长度25的错误格式的情况
        /// </summary>
        /// <param name="v">待转换的字符串时间 （格式形如：20191107211425.500000+000）</param>
        /// <returns></returns>
        private static object ConvertToDateTime(string v)
        {
            // Each index counts the characters already inserted. For 20191107211425.500000+000 the
            // steps give 2019-1107…, then 2019-11-07…, then 2019-11-07 211425…, then 2019-11-07
            // 21:1425…, and finally 2019-11-07 21:14:25.500000+000. Convert.ToDateTime then parses
            // this; if it throws, the caller's catch leaves the property unset.
            v = v.Insert(4, "-").Insert(7, "-").Insert(10, " ").Insert(13, ":").Insert(16, ":");
            return Convert.ToDateTime(v);
        }

        /// <summary>
        /// Null or empty gives "". Otherwise each single-quote character, typographic ones
        /// included, is doubled, so O'Neil becomes O''Neil and stays inside a '...' literal.
        /// </summary>
        private static string EscapeSingleQuoted(string input)
        {
            if (string.IsNullOrEmpty(input))
                return "";
            return System.Management.Automation.Language.CodeGeneration.EscapeSingleQuotedStringContent(input);
        }
        #endregion

        #region 有进度rrspace调用

        /// <summary>
        /// Runs without reading a VM id from the output.
        /// </summary>
        public static string ExecuteCommandWithProcess(WSManConnectionInfo connection, string commandText)
        {
            return ExecuteCommandWithProcess(connection, commandText, false);
        }
        /// <summary>
        /// Runs the script asynchronously into outputCollection and blocks until it ends, then
        /// reports in this order: recorded error-stream messages joined by ",", with no Error:
        /// prefix; "Execute failed." when the pipeline did not reach Completed; then "", or with
        /// isReturnID the vmid value. Exceptions, including a terminating error rethrown by
        /// EndInvoke, return "Error:" plus the message.
        /// </summary>
        public static string ExecuteCommandWithProcess(WSManConnectionInfo connection, string commandText, bool isReturnID)
        {
            string returnVal = "";
            Runspace runspace = null;
            PSDataCollection<PSObject> outputCollection = new PSDataCollection<PSObject>();

            outputCollection.DataAdded += Output_DataAdded;

            try
            {
                PowerShell powershell = PowerShell.Create();

                powershell.AddScript(commandText);


                // Attached before the run so every error record lands in dicErrors under this
                // instance's id.
                powershell.Streams.Error.DataAdded += Error_DataAdded;

                if (connection == null || connection.ComputerName.ToLower() == "localhost")
                    runspace = RunspaceFactory.CreateRunspace();
                else
                    runspace = RunspaceFactory.CreateRunspace(connection);

                try
                {
                    runspace.Open();
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                powershell.Runspace = runspace;

                // No input is passed and output goes to outputCollection; WaitOne blocks this
                // thread, so the call is synchronous for the caller.
                IAsyncResult result = powershell.BeginInvoke<PSObject, PSObject>(null, outputCollection);

                result.AsyncWaitHandle.WaitOne();

                powershell.EndInvoke(result);
                powershell.Streams.Error.DataAdded -= Error_DataAdded;

                // Errors are keyed by InstanceId and removed once read, so that entries do not
                // pile up in the static dictionary. Every access to that dictionary is done
                // under a lock on it.
                List<ErrorRecord> errors;
                lock (dicErrors)
                {
                    if (dicErrors.TryGetValue(powershell.InstanceId.ToString(), out errors))
                        dicErrors.Remove(powershell.InstanceId.ToString());
                }
                // Recorded errors take precedence over the output, even when the pipeline
                // completed.
                if (errors != null)
                {
                    // Only the exception messages are kept, so two errors A and B give "A,B".
                    return string.Join(",", errors.Select(e => e.Exception.Message).ToArray());
                }
                else if (powershell.InvocationStateInfo.State != PSInvocationState.Completed)
                {
                    return "Execute failed.";
                }
                else
                {
                    //判断是否需要返回结果
                    if (isReturnID)
                    {
                        foreach (var itm in outputCollection)
                        {
                            try
                            {
                                // The value is overwritten on each pass, so the last object with a
                                // non-null vmid wins; objects without one throw into the empty
                                // catch and are skipped, and the result is "" when none has it.
                                returnVal = itm.Properties["vmid"].Value.ToString();
                            }
                            catch
                            {
                            }
                        }
                        return returnVal;
                    }
                    else
                    {
                        return "";
                    }
                }
            }
            catch (Exception ex)
            {
                return "Error:" + ex.Message;
            }
            finally
            {
                outputCollection.DataAdded -= Output_DataAdded;

                if (runspace != null)
                {
                    runspace.Close();
                    runspace.Dispose();
                }
            }

        }
        /// <summary>
        /// Same run and result rules as the overload above, without the vmid option, plus progress
        /// and cancellation: each progress record first checks task for cancellation, then reports
        /// progress through notify. notify receives the increase as its sender argument, with null
        /// event args.
        /// </summary>
        public static string ExecuteCommandWithProcess(WSManConnectionInfo connection, string commandText, EventHandler notify, decimal filePercent, TaskBase task)
        {
            Runspace runspace = null;
            PSDataCollection<PSObject> outputCollection = new PSDataCollection<PSObject>();

            outputCollection.DataAdded += Output_DataAdded;

            try
            {
                PowerShell powershell = PowerShell.Create();

                powershell.AddScript(commandText);


                powershell.Streams.Error.DataAdded += Error_DataAdded;

                if (connection == null || connection.ComputerName.ToLower() == "localhost")
                    runspace = RunspaceFactory.CreateRunspace();
                else
                    runspace = RunspaceFactory.CreateRunspace(connection);

                try
                {
                    runspace.Open();
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                powershell.Runspace = runspace;
                // Holds the last value reported through notify, so notify only ever receives the
                // change.
                int per = 0;
                powershell.Streams.Progress.DataAdded += (sender, args) =>
                {
                    // A canceled task asks the pipeline to stop without waiting, and StopCommand
                    // completes the stop. The stopped run then ends through the catch or one of
                    // the failure returns.
                    if (task.TaskStatus == TaskStatusEnum.Canceled)
                    {
                        IAsyncResult result2 = powershell.BeginStop(new AsyncCallback(StopCommand), powershell);

                    }
                    else
                    {
                        // args.Index selects the record just added to the progress collection.
                        var records = sender as PSDataCollection<ProgressRecord>;
                        var progressRecord = records[args.Index];
                        // Records with zero or negative percent are ignored; PowerShell uses -1
                        // for an unknown percentage.
                        if (progressRecord.PercentComplete <= 0) return;
                        if (notify != null)
                        {
                            // Example: filePercent 0.5 with records at 40 and then 50 percent
                            // gives n = 20 and then 25, so notify receives 20 and then 5. The sum
                            // of deltas equals floor(filePercent × latest percent), an equal n
                            // sends nothing, and a falling percent would send a negative delta.
                            int n = Convert.ToInt32(Math.Floor(filePercent * progressRecord.PercentComplete));
                            if (per != n)
                            {
                                notify(n - per, null);
                                per = n;
                            }
                        }
                    }

                };

                IAsyncResult result = powershell.BeginInvoke<PSObject, PSObject>(null, outputCollection);

                result.AsyncWaitHandle.WaitOne();

                powershell.EndInvoke(result);
                powershell.Streams.Error.DataAdded -= Error_DataAdded;

                List<ErrorRecord> errors;
                lock (dicErrors)
                {
                    if (dicErrors.TryGetValue(powershell.InstanceId.ToString(), out errors))
                        dicErrors.Remove(powershell.InstanceId.ToString());
                }
                if (errors != null)
                {
                    return string.Join(",", errors.Select(e => e.Exception.Message).ToArray());
                }
                else if (powershell.InvocationStateInfo.State != PSInvocationState.Completed)
                {
                    return "Execute failed.";
                }
                else
                {


                    return "";
                }
            }
            catch (Exception ex)
            {
                return "Error:" + ex.Message;
            }
            finally
            {
                outputCollection.DataAdded -= Output_DataAdded;

                if (runspace != null)
                {
                    runspace.Close();
                    runspace.Dispose();
                }
            }
        }
        /// <summary>
        /// Completion callback for BeginStop: ends the stop on the PowerShell object passed as
        /// async state, and swallows any exception from EndStop.
        /// </summary>
        static void StopCommand(IAsyncResult ar)
        {
            try
            {
                PowerShell powershell = ar.AsyncState as PowerShell;
                if (powershell != null)
                    powershell.EndStop(ar);
            }
            catch { }
        }
        /// <summary>
        /// Appends each error record to the list for its PowerShell instance id, creating the list
        /// on the first error. Holding the lock keeps this consistent with executors that take and
        /// remove their entry.
        /// </summary>
        static void Error_DataAdded(object sender, DataAddedEventArgs e)
        {
            //获取错误内容
            ErrorRecord err = ((PSDataCollection<ErrorRecord>)sender)[e.Index];
            //添加该命令执行过程中的错误信息内容
            lock (dicErrors)
            {
                if (!dicErrors.ContainsKey(e.PowerShellInstanceId.ToString()))
                    dicErrors.Add(e.PowerShellInstanceId.ToString(), new List<ErrorRecord>());
                dicErrors[e.PowerShellInstanceId.ToString()].Add(err);
            }
        }
        static void Output_DataAdded(object sender, DataAddedEventArgs e)
        {

        }
        #endregion

        /// <summary>
        /// 获取磁盘的iscsi链接
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="diskNumber"></param>
        /// <param name="iScsiTargetIqn">该路径下的会话不存在会return not Equils</param>
        /// <returns></returns>
        public static string GetIscsiSessionByDiskNumber(WSManConnectionInfo connection, int diskNumber, string iScsiTargetIqn)
        {
            // Returns "" when a session of disk diskNumber targets iScsiTargetIqn by exact,
            // case-sensitive match, and "not Equils" when none does. With an empty iScsiTargetIqn
            // it returns the first session's TargetNodeAddress, or "" when that is null. Failures
            // come back as "Error:" plus the message.
            string command = string.Format(@"get-disk -number {0} | get-iscsisession", diskNumber);

            Runspace runspace = null;

            try
            {
                if (connection == null || (connection != null && connection.ComputerName.ToLower() == "localhost"))
                    runspace = RunspaceFactory.CreateRunspace();
                else
                    runspace = RunspaceFactory.CreateRunspace(connection);

                runspace.Open();

                using (PowerShell pshell = PowerShell.Create())
                {
                    pshell.Runspace = runspace;

                    pshell.AddScript(command);

                    //执行并返回结果
                    Collection<PSObject> result = pshell.Invoke();
                    if (result == null) return "Error:return null";

                    //如果传入的iSCSI目标为空，直接返回信息
                    if (string.IsNullOrEmpty(iScsiTargetIqn))
                    {
                        // With no sessions, result[0] throws and the catch returns an "Error:"
                        // string; with a non-empty iScsiTargetIqn the same empty result gives "not
                        // Equils" instead.
                        if (result[0].Properties["TargetNodeAddress"].Value == null)
                            return "";
                        else
                            return result[0].Properties["TargetNodeAddress"].Value.ToString();
                    }


                    foreach (var item in result)
                    {
                        // A session with a null TargetNodeAddress throws here, and the whole call
                        // then returns an "Error:" string.
                        string target = item.Properties["TargetNodeAddress"].Value.ToString();

                        if (target == iScsiTargetIqn)
                            return "";
                    }


                    return "not Equils";
                }
            }
            catch (Exception ex)
            {
                return "Error:" + ex.Message;
            }
            finally
            {
                if (runspace != null)
                {
                    runspace.Close();
                    runspace.Dispose();
                }
            }
        }

        /// <summary>
        /// Maps sharePath as a FileSystem PSDrive with the given credentials, in a runspace opened
        /// on connection, naming the drive driveLetter or "Temp". Every value is single-quote
        /// escaped before going into the script. Returns "" on success, the error messages joined
        /// by ";" when the script reported errors, or the bare exception message when opening or
        /// running throws.
        /// </summary>
        public static string ConnectToShare(WSManConnectionInfo connection, string sharePath, string username, string password, string driveLetter = null)
        {
            try
            {
                using (Runspace runspace = RunspaceFactory.CreateRunspace(connection))
                {
                    runspace.Open();

                    using (PowerShell ps = PowerShell.Create())
                    {
                        ps.Runspace = runspace;
                        string script = $@"
                        $cred = New-Object System.Management.Automation.PSCredential(
                            '{EscapeSingleQuoted(username)}', 
                            [System.Runtime.InteropServices.Marshal]::PtrToStringAuto(
                                [System.Runtime.InteropServices.Marshal]::SecureStringToBSTR(
                                    (ConvertTo-SecureString -String '{EscapeSingleQuoted(password)}' -AsPlainText -Force)
                                )
                            )
                        )
                        
                        try {{
                            New-PSDrive -Name '{EscapeSingleQuoted(driveLetter ?? "Temp")}' -PSProvider FileSystem -Root '{EscapeSingleQuoted(sharePath)}' -Credential $cred -ErrorAction Stop
                            Write-Output 'Success'
                        }} 
                        catch {{
                            Write-Error $_.Exception.Message
                            exit 1
                        }}
                    ";
                        ps.AddScript(script);
                        var results = ps.Invoke();
                        // Success is decided by HadErrors alone; the script's "Success" output is
                        // never read.
                        if (ps.HadErrors)
                        {
                            var errors = string.Join(";", ps.Streams.Error.Select(r => r.Exception.Message).ToList());
                            return errors;
                        }
                        else
                        {
                            return "";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Escapes for PowerShell double-quoted strings: ` → ``, $ → `$, and each double quote
        /// (including the typographic ones) gets a ` before it. It throws on null input.
        /// </summary>
        public static string EscapePowerShellString(string input)
        {
            // The backtick is replaced first so that backticks added by the later replacements are
            // not doubled; for example a$"b becomes a`$`"b.
            return input.Replace(@"`", "``")
                       .Replace(@"$", "`$")
                       .Replace("\"", "`\"")
                       .Replace("\u201C", "`\u201C")
                       .Replace("\u201D", "`\u201D")
                       .Replace("\u201E", "`\u201E");
        }
        /// <summary>
        /// Builds the same drive-mapping script and runs it as an encoded command through
        /// Invoke-Command. Unlike the static members, this is an instance method. Results follow
        /// ConnectToShare: "", ";"-joined error messages, or the exception message.
        /// </summary>
        public string ConnectWithBase64(WSManConnectionInfo connection, string sharePath, string username, string password, string driveLetter = null)
        {
            try
            {
                var script = $@"
                $securePwd = ConvertTo-SecureString -AsPlainText -Force -String '{EscapeSingleQuoted(password)}'
                $cred = New-Object System.Management.Automation.PSCredential('{EscapeSingleQuoted(username)}', $securePwd)
                New-PSDrive -Name '{EscapeSingleQuoted(driveLetter ?? "Temp")}' -PSProvider FileSystem -Root '{EscapeSingleQuoted(sharePath)}' -Credential $cred
            ";

                // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
                // produces.
                var bytes = System.Text.Encoding.Unicode.GetBytes(script);
                var encoded = Convert.ToBase64String(bytes);
                string computerName = "localhost";
                if (connection != null)
                {
                    computerName = connection.ComputerName;
                }
                using (Runspace runspace = connection == null ? RunspaceFactory.CreateRunspace() : RunspaceFactory.CreateRunspace(connection))
                {

                    runspace.Open();

                    using (PowerShell ps = PowerShell.Create())
                    {
                        ps.Runspace = runspace;

                        // The runspace runs Invoke-Command against the connection's own computer
                        // name, or localhost when connection is null. Its script block starts a
                        // new powershell process that decodes and runs the script.
                        ps.AddCommand("Invoke-Command")
                          .AddParameter("ComputerName", computerName)
                          .AddParameter("ScriptBlock", ScriptBlock.Create($"powershell -EncodedCommand {encoded}"));
                        var results = ps.Invoke();
                        if (ps.HadErrors)
                        {
                            var errors = string.Join(";", ps.Streams.Error.Select(r => r.Exception.Message).ToList());
                            return errors;
                        }
                        else
                        {
                            return "";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
