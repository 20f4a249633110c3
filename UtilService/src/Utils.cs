using System;
using System.Collections.Generic;

namespace UtilService
{
    /// <summary>
    /// The names of the instant VMs this service made, per host: FastRestoreExec takes a name with CheckName
    /// (a name another fast restore holds gets the next suffix), and gives it back with Remove when the restore
    /// fails or FastRestoreDelete has removed the VM.
    /// </summary>
    internal static class Utils
    {
        private static readonly Dictionary<string, HashSet<string>> s_names = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// suffix is the one the name already carries ("Name(2)", on a free host "Name_2"), 0 for none.
        /// </summary>
        public static string CheckName(string host, string name, int suffix, bool isFree)
        {
            lock (s_names)
            {
                HashSet<string> names;
                if (!s_names.TryGetValue(host ?? "", out names))
                {
                    names = new HashSet<string>(StringComparer.Ordinal);
                    s_names.Add(host ?? "", names);
                }
                string baseName = name;
                string tail = isFree ? "_" + suffix : "(" + suffix + ")";
                if (suffix > 0 && name.EndsWith(tail, StringComparison.Ordinal))
                    baseName = name.Substring(0, name.Length - tail.Length);
                while (names.Contains(name))
                {
                    suffix++;
                    name = isFree ? baseName + "_" + suffix : baseName + "(" + suffix + ")";
                }
                names.Add(name);
                return name;
            }
        }

        public static void Remove(string host, string name)
        {
            lock (s_names)
            {
                HashSet<string> names;
                if (s_names.TryGetValue(host ?? "", out names))
                    names.Remove(name);
            }
        }
    }
}
