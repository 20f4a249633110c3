// Stand-in for the WMI service (System.Management): every instance, association and method is
// answered by the Hyper-V stand-in module's functions (Get-StandInWmiObject, Get-StandInWmiRelated,
// Invoke-StandInWmiMethod), run in one long-lived pwsh runspace of the System.Management.Automation stand-in.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal static class WmiHost
    {
        private static readonly object sync = new object();
        private static Runspace runspace;
        private static string startedWith;

        private static List<PSObject> Call(string command, IDictionary<string, object> parameters)
        {
            lock (sync)
            {
                // A runspace started with another stand-in module or host state folder is replaced.
                string settings = Environment.GetEnvironmentVariable("HYPERV_STANDIN_MODULE") + "|" + Environment.GetEnvironmentVariable("HYPERV_STANDIN_STATE");
                if (runspace != null && startedWith != settings)
                {
                    runspace.Dispose();
                    runspace = null;
                }
                if (runspace == null)
                {
                    startedWith = settings;
                    var rs = RunspaceFactory.CreateRunspace();
                    rs.Open();
                    runspace = rs;
                }
                using (PowerShell ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    ps.AddCommand(command);
                    foreach (var kv in parameters)
                        if (kv.Value != null) ps.AddParameter(kv.Key, kv.Value);
                    List<PSObject> result;
                    try
                    {
                        result = ps.Invoke().ToList();
                    }
                    catch (RuntimeException ex)
                    {
                        throw new ManagementException(ex.Message);
                    }
                    catch (InvalidOperationException ex)
                    {
                        runspace.Dispose();
                        runspace = null;
                        throw new ManagementException(ex.Message);
                    }
                    if (ps.HadErrors)
                    {
                        string message = ps.Streams.Error[0].ToString();
                        // This stub takes the error code from the message text alone: a message
                        // that says "not found" gives NotFound and any other gives Failed.
                        throw new ManagementException(message.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0 ? ManagementStatus.NotFound : ManagementStatus.Failed, message);
                    }
                    return result;
                }
            }
        }

        internal static IEnumerable<ManagementBaseObject> GetInstances(ManagementScope scope, string ns, string className)
        {
            return Call("Get-StandInWmiObject", new Dictionary<string, object> { { "Namespace", ns }, { "ClassName", className } })
                .Select(o => (ManagementBaseObject)new ManagementObject(scope, Values(o)));
        }

        internal static IEnumerable<ManagementBaseObject> GetRelated(ManagementScope scope, string ns, string path, string resultClass, string associationClass)
        {
            return Call("Get-StandInWmiRelated", new Dictionary<string, object> { { "Namespace", ns }, { "Path", path }, { "ResultClass", resultClass }, { "AssociationClass", associationClass } })
                .Select(o => (ManagementBaseObject)new ManagementObject(scope, Values(o)));
        }

        /// <summary>The one instance that an object path names: its class's instances matched on the path's keys.</summary>
        internal static ManagementObject GetInstance(string ns, string path)
        {
            var p = new ManagementPath(path);
            if (!string.IsNullOrEmpty(p.NamespacePath)) ns = p.NamespacePath;
            var keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string rel = p.RelativePath;
            int dot = rel.IndexOf('.');
            if (dot >= 0)
            {
                foreach (Match m in Regex.Matches(rel.Substring(dot + 1), @"\s*(\w+)\s*=\s*(?:""((?:[^""\\]|\\.)*)""|'((?:[^'\\]|\\.)*)'|([^,]*))\s*,?"))
                {
                    string value = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value.Trim();
                    keys[m.Groups[1].Value] = Regex.Replace(value, @"\\(.)", "$1");
                }
            }
            ManagementObject found = GetInstances(new ManagementScope(ns), ns, p.ClassName).Cast<ManagementObject>().FirstOrDefault(o =>
                string.Equals(o.Path.Path, path, StringComparison.OrdinalIgnoreCase) ||
                keys.Count > 0 && keys.All(k => o.values.TryGetValue(k.Key, out object v) && v != null && string.Equals(v.ToString(), k.Value, StringComparison.OrdinalIgnoreCase)));
            if (found == null) throw new ManagementException(ManagementStatus.NotFound, "Not found");
            return found;
        }

        internal static ManagementBaseObject InvokeMethod(string ns, string path, string method, ManagementBaseObject inParameters)
        {
            var arguments = new Dictionary<string, object>();
            if (inParameters != null)
                foreach (var kv in inParameters.values)
                    if (!kv.Key.StartsWith("__", StringComparison.Ordinal)) arguments[kv.Key] = ToWire(kv.Value);
            PSObject result = Call("Invoke-StandInWmiMethod", new Dictionary<string, object> { { "Namespace", ns }, { "Path", path }, { "Method", method }, { "Arguments", arguments } }).FirstOrDefault();
            var outParameters = new ManagementBaseObject(false);
            if (result != null) outParameters.Load(Values(result));
            // Every WMI method's ReturnValue is a uint32.
            if (outParameters.values.TryGetValue("ReturnValue", out object rv) && rv != null && !(rv is uint))
                outParameters.values["ReturnValue"] = Convert.ToUInt32(rv);
            return outParameters;
        }

        /// <summary>An argument as it travels to the module: embedded instances as their class name and properties.</summary>
        private static object ToWire(object value)
        {
            var embedded = value as ManagementBaseObject;
            if (embedded != null)
                return embedded.values.Where(kv => kv.Key == "__CLASS" || !kv.Key.StartsWith("__", StringComparison.Ordinal))
                    .ToDictionary(kv => kv.Key, kv => ToWire(kv.Value));
            if (value is Array && !(value is byte[])) return ((Array)value).Cast<object>().Select(ToWire).ToArray();
            if (value is Enum) return Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()));
            return value;
        }

        /// <summary>The properties of one object from the module: nested objects become embedded instances, same-typed arrays typed arrays.</summary>
        private static Dictionary<string, object> Values(PSObject o)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (PSPropertyInfo p in o.Properties) values[p.Name] = FromWire(p.Value);
            return values;
        }

        private static object FromWire(object value)
        {
            var nested = value as PSObject;
            if (nested != null)
            {
                var embedded = new ManagementBaseObject(false);
                embedded.Load(Values(nested));
                return embedded;
            }
            var array = value as object[];
            if (array != null)
            {
                object[] items = array.Select(FromWire).ToArray();
                Type element = items.Length > 0 && items.All(i => i != null && i.GetType() == items[0].GetType()) ? items[0].GetType() : typeof(object);
                Array typed = Array.CreateInstance(element, items.Length);
                Array.Copy(items, typed, items.Length);
                return typed;
            }
            return value;
        }
    }
}
