/*
 * Runs PowerShell scripts in a local runspace or, when a WSMan connection names a computer other
 * than localhost, in a remote one, opening a fresh runspace per call and closing it in finally.
 * Most methods report failure as a string beginning with Error: and success as an empty string or
 * joined output, instead of throwing. ExecuteCommandWithProcess gathers error-stream records
 * through Error_DataAdded into the shared dicErrors table keyed by PowerShell instance ID.
 * ExecuteCommands hands output objects to RunPSCommand, which copies same-named properties onto
 * new T instances by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;

namespace AM.TransferCore
{
    public class TransferPSHelper
    {
        /// <summary>
        /// Errors are collected per PowerShell instance ID from the error stream event; this
        /// dictionary is static, shared by all calls, and accessed only under a lock on it.
        /// </summary>
        private static Dictionary<string, List<ErrorRecord>> dicErrors = new Dictionary<string, List<ErrorRecord>>();
        /// <summary>
        /// A null connection selects a local runspace in the full overload.
        /// </summary>
        public static string ExecuteCommandWithProcess(string commandText)
        {
            return ExecuteCommandWithProcess(null, commandText, false);
        }
        public static string ExecuteCommandWithProcess(WSManConnectionInfo connection, string commandText)
        {
            return ExecuteCommandWithProcess(connection, commandText, false);
        }
        /// <summary>
        /// The script is started asynchronously but the call blocks on the wait handle, so it is
        /// synchronous; it returns joined error messages, Execute failed., Error: text, the last
        /// readable vmid when isReturnID is true, or an empty string.
        /// </summary>
        public static string ExecuteCommandWithProcess(WSManConnectionInfo connection, string commandText, bool isReturnID)
        {
            string backID = "";

            Runspace runspace = null;

            PSDataCollection<PSObject> outputCollection = new PSDataCollection<PSObject>();

            outputCollection.DataAdded += Output_DataAdded;

            try
            {

                PowerShell powershell = PowerShell.Create();

                powershell.AddScript(commandText);

                // The error handler is attached before invocation so records written during the
                // run are stored under this instance's ID.
                powershell.Streams.Error.DataAdded += Error_DataAdded;

                // ComputerName is compared case-insensitively by lowering it; any other name opens
                // the runspace over the given connection.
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
                IAsyncResult ar1 = powershell.BeginInvoke<PSObject, PSObject>(null, outputCollection);
               
                ar1.AsyncWaitHandle.WaitOne();
                powershell.EndInvoke(ar1);
                powershell.Streams.Error.DataAdded -= Error_DataAdded;
                List<ErrorRecord> errList;
                // Removing the entry under the lock keeps dicErrors from holding records of
                // finished runs.
                lock (dicErrors)
                {
                    if (dicErrors.TryGetValue(powershell.InstanceId.ToString(), out errList))
                        dicErrors.Remove(powershell.InstanceId.ToString());
                }
                // Any error record, even from a non-terminating error, makes the result the
                // comma-joined exception messages, ahead of the completion check.
                if (errList != null)
                {
                    return string.Join(",", (from e in errList select e.Exception.Message).ToArray());
                }
                if (powershell.InvocationStateInfo.State != PSInvocationState.Completed)
                    return "Execute failed.";
                if (isReturnID == true)
                {
                    // Every output object is read in turn, so the last one carrying a vmid wins;
                    // objects where the property is missing or null throw inside the try and are
                    // skipped.
                    foreach (var result in outputCollection)
                    {
                        try
                        {
                            backID = result.Properties["vmid"].Value.ToString();
                        }
                        catch { }
                    }

                    return backID;
                }

                return "";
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
        /// Runs for each record added to an error stream: the sender is that stream's collection,
        /// e.Index locates the new record, and the list is created on the first error for that
        /// instance ID.
        /// </summary>
        private static void Error_DataAdded(object sender, DataAddedEventArgs e)
        {
            ErrorRecord errObj = ((PSDataCollection<ErrorRecord>)sender)[e.Index];
            lock (dicErrors)
            {
                if (dicErrors.ContainsKey(e.PowerShellInstanceId.ToString()) == false)
                    dicErrors.Add(e.PowerShellInstanceId.ToString(), new List<ErrorRecord>());
                dicErrors[e.PowerShellInstanceId.ToString()].Add(errObj);
            }
        }
        private static void Output_DataAdded(object sender, DataAddedEventArgs e)
        {

        }
     
        /// <summary>
        /// Runs get-disk and sets diskNumber from the first disk whose Location equals diskPath
        /// ignoring case; returns an empty string or Error: text.
        /// </summary>
        public static string GetDiskNumber(string diskPath, out int diskNumber, WSManConnectionInfo connection = null)
        {
            diskNumber = 0;
            string strCmd = "get-disk";

            Runspace runspace = null;
            try
            {
                if (connection == null || connection != null && connection.ComputerName.ToLower() == "localhost")
                    runspace = RunspaceFactory.CreateRunspace();
                else
                    runspace = RunspaceFactory.CreateRunspace(connection);

                runspace.Open();
                using (PowerShell ps = PowerShell.Create())
                {

                    ps.Runspace = runspace;
                    ps.AddScript(strCmd);
                    var res = ps.Invoke();
                    if (res == null)
                        return "Error:return null";
                    foreach (var r in res)
                    {
                        // Disks with a null Location are skipped; if none matches, diskNumber
                        // stays 0 and the method still returns an empty string, the same result as
                        // a match on disk 0.
                        if (r.Properties["Location"].Value!=null&&r.Properties["Location"].Value.ToString().ToLower() == diskPath.ToLower())
                        {
                            diskNumber = Convert.ToInt32(r.Properties["Number"].Value);
                            break;
                        }
                    }

                    return "";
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
        /// Returns each output object's ToString joined with |, so objects a, b and c give a|b|c
        /// and no output gives an empty string; failures return Error: text.
        /// </summary>
        public static string ExecuteCommand(WSManConnectionInfo connection, string command)
        {
            Runspace runspace = null;
            try
            {
                if (connection == null || connection.ComputerName.ToLower() == "localhost")
                    runspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault());
                else
                    runspace = RunspaceFactory.CreateRunspace(connection);

                runspace.Open();
                using (PowerShell ps = PowerShell.Create())
                {

                    ps.Runspace = runspace;
                    ps.AddScript(command);
                    var res = ps.Invoke();
                    if (res == null)
                        return null;
                    return string.Join("|", (from s in res select s.ToString()).ToArray());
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
        /// An exception while opening the runspace or running the script becomes
        /// PsResults&lt;T&gt;.ErrorResult with its message; otherwise the mapped list is wrapped by
        /// SuccessResult.
        /// </summary>
        public static PsResults<T> ExecuteCommands<T>(WSManConnectionInfo connection, string command) where T : new()
        {
            Runspace runspace = null;
            List<T> resultModels = new List<T>();
            try
            {
                bool clear = false;
                if (connection == null || connection.ComputerName.ToLower() == "localhost")
                {
                    runspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault());
                    clear = true;
                }
                else
                    runspace = RunspaceFactory.CreateRunspace(connection);

                runspace.Open();
                resultModels = RunPSCommand<T>(runspace, command, clear);
            }
            catch (Exception ex)
            {
                return PsResults<T>.ErrorResult(ex.Message);
            }
            finally
            {
                if (runspace != null)
                {
                    runspace.Close();
                    runspace.Dispose();
                }
            }
            return PsResults<T>.SuccessResult(resultModels);
        }

        /// <summary>
        /// Returns the raw PSObjects when T is PSObject; otherwise builds one T per output object
        /// and copies each public property whose name matches an output property.
        /// </summary>
        private static List<T> RunPSCommand<T>(Runspace runspace, string command,bool clear=false) where T : new()
        {
            List<T> resultModels = new List<T>();
            using (PowerShell ps = PowerShell.Create())
            {

                ps.Runspace = runspace;
                ps.AddScript(command);
                var res = ps.Invoke();
                if (res == null)
                    return new List<T>();

                PropertyInfo[] properties = typeof(T).GetProperties();
                List<string> lstMembers = new List<string>();
                foreach (var result in res)
                {
                    if (typeof(T) == typeof(PSObject))
                        resultModels.Add((T)(object)result);
                    else
                    {

                        T model = new T();
                        // Member names are read from the first output object only and reused for
                        // every later object.
                        if (lstMembers.Count == 0)
                        {
                            foreach (var p in result.Properties)
                            {
                                lstMembers.Add(p.Name);
                            }
                        }
                        foreach (PropertyInfo property in properties)
                        {
                            if (lstMembers.Contains(property.Name))
                            {
                                // A null value is assigned directly; for a value-type property
                                // reflection stores that type's default.
                                if (result.Properties[property.Name].Value == null)

                                    property.SetValue(model, result.Properties[property.Name].Value);
                                else
                                {
                                    try
                                    {
                                        // Conversion order: enums through Enum.ToObject on the raw
                                        // value, DateTime from a 25-character string through
                                        // ConvertToDateTime, anything else through
                                        // Convert.ChangeType.
                                        if (property.PropertyType.IsEnum)
                                            property.SetValue(model, Enum.ToObject(property.PropertyType, result.Properties[property.Name].Value));
                                        else if (property.PropertyType == typeof(DateTime) && result.Properties[property.Name].Value.ToString().Length == 25)
                                            property.SetValue(model, ConvertToDateTime(result.Properties[property.Name].Value.ToString()));
                                        else
                                            property.SetValue(model, Convert.ChangeType(result.Properties[property.Name].Value, property.PropertyType));
                                    }
                                    catch
                                    {
                                        // When conversion throws, ControllerType and TargetIqn
                                        // fall back to the value's string form and InitiatorIds to
                                        // a string array built from each element; any other
                                        // property keeps its default from new T().
                                        if (property.Name == "ControllerType" || property.Name == "TargetIqn")
                                            property.SetValue(model, result.Properties[property.Name].Value.ToString());
                                        else if (property.Name == "InitiatorIds" && result.Properties[property.Name].Value != null)
                                        {

                                            var tempArray = (Array)result.Properties[property.Name].Value;
                                            List<string> tmpIni = new List<string>();
                                            foreach (var o in tempArray)
                                            {
                                                tmpIni.Add(o.ToString());
                                            }
                                            property.SetValue(model, tmpIni.ToArray());
                                        }
                                    }
                                }
                            }
                        }


                        resultModels.Add(model);
                    }
                }
                ps.Dispose();
            }

          
            return resultModels;
        }

        /// <summary>
        /// Separators go in at positions 4, 7, 10, 13 and 16, each index counting the characters
        /// already inserted: a value shaped yyyyMMddHHmmss.ffffff+zzz becomes yyyy-MM-dd
        /// HH:mm:ss.ffffff+zzz before Convert.ToDateTime parses it.
        /// </summary>
        private static object ConvertToDateTime(string v)
        {
            v = v.Insert(4, "-").Insert(7, "-").Insert(10, " ").Insert(13, ":").Insert(16, ":");
            return Convert.ToDateTime(v);
        }
    }
}
