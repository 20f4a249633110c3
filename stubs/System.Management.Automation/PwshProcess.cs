// Stand-in for the PowerShell engine behind a Runspace: one long-lived pwsh process (PowerShell 7)
// running PwshHost.ps1, which imports the Hyper-V stand-in module and answers one request at a time
// with JSON lines; this class also turns the typed JSON values back into .NET values and PSObjects.
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management.Automation
{
    internal sealed class PwshProcess : IDisposable
    {
        private const string Mark = "\u0001PSH ";
        private static readonly ConcurrentDictionary<string, Type> enumTypes = new ConcurrentDictionary<string, Type>();
        private static ModuleBuilder enumModule;

        private readonly Process process;
        private readonly StreamWriter input;
        private readonly StreamReader output;
        private readonly object runLock = new object();
        private readonly object writeLock = new object();
        private readonly StringBuilder stderr = new StringBuilder();
        private readonly string key;

        // One process is started ahead for the next Open (pwsh and the module take a second or two to load); it is
        // used only while the settings it was started with still hold.
        private static PwshProcess spare;
        private static readonly object spareLock = new object();

        internal static PwshProcess Start()
        {
            PwshProcess p;
            lock (spareLock)
            {
                p = spare;
                spare = null;
            }
            if (p != null && (p.key != Key() || p.process.HasExited))
            {
                p.Dispose();
                p = null;
            }
            if (p == null) p = new PwshProcess();
            try
            {
                var next = new PwshProcess();
                lock (spareLock)
                {
                    if (spare == null) { spare = next; next = null; }
                }
                next?.Dispose();
            }
            catch { }
            p.WaitReady();
            return p;
        }

        /// <summary>What a started process depends on: pwsh, module, host state folder and working folder.</summary>
        private static string Key()
        {
            return string.Join("|", Environment.GetEnvironmentVariable("PWSH"), Environment.GetEnvironmentVariable("HYPERV_STANDIN_MODULE"),
                Environment.GetEnvironmentVariable("HYPERV_STANDIN_STATE"), Directory.GetCurrentDirectory());
        }

        private PwshProcess()
        {
            key = Key();
            string script;
            using (var s = typeof(PwshProcess).Assembly.GetManifestResourceStream("PwshHost.ps1"))
            using (var r = new StreamReader(s))
                script = r.ReadToEnd();
            string file = Path.Combine(Path.GetTempPath(), "psh-host-" + script.GetHashCode().ToString("x8") + ".ps1");
            if (!File.Exists(file))
            {
                string part = file + "." + Process.GetCurrentProcess().Id;
                File.WriteAllText(part, script);
                try { File.Move(part, file); } catch (IOException) { File.Delete(part); }
            }
            var psi = new ProcessStartInfo(FindPwsh(), "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + file + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                CreateNoWindow = true
            };
            string module = Environment.GetEnvironmentVariable("HYPERV_STANDIN_MODULE");
            if (string.IsNullOrEmpty(module)) module = FindUp(Path.Combine("stubs", "HyperV", "HyperV.psm1"));
            psi.EnvironmentVariables["PSH_MODULE"] = module ?? "";
            process = Process.Start(psi);
            input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
            output = process.StandardOutput;
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (stderr) stderr.AppendLine(e.Data); };
            process.BeginErrorReadLine();
        }

        private bool ready;

        /// <summary>Waits for the host loop's first record, once.</summary>
        private void WaitReady()
        {
            lock (runLock)
            {
                if (ready) return;
                JObject first = ReadRecord();
                if (first == null || (string)first["k"] != "ready")
                {
                    Dispose();
                    throw new InvalidOperationException("pwsh did not start: " + StdErr());
                }
                ready = true;
            }
        }

        private string StdErr()
        {
            lock (stderr) return stderr.ToString().Trim();
        }

        /// <summary>Sends one request and hands every record to onRecord until the closing record, which it returns.</summary>
        internal JObject Run(JObject request, Action<JObject> onRecord)
        {
            // A second request waits on this lock until the first ends, where a PowerShell
            // runspace refuses a new pipeline while another is running.
            lock (runLock)
            {
                Send(request);
                while (true)
                {
                    JObject rec = ReadRecord();
                    if (rec == null) throw new InvalidOperationException("The pwsh process ended: " + StdErr());
                    if ((string)rec["k"] == "d") return rec;
                    onRecord(rec);
                }
            }
        }

        internal void Stop()
        {
            Send(new JObject { ["op"] = "stop" });
        }

        private void Send(JObject request)
        {
            lock (writeLock) input.WriteLine(request.ToString(Formatting.None));
        }

        private JObject ReadRecord()
        {
            string line;
            while ((line = output.ReadLine()) != null)
            {
                if (line.StartsWith(Mark, StringComparison.Ordinal))
                    return JObject.Parse(line.Substring(Mark.Length));
            }
            return null;
        }

        /// <summary>Closes stdin, which ends the host loop; a process still running 5 seconds later is killed.</summary>
        public void Dispose()
        {
            try { input.Close(); } catch { }
            Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    if (!process.WaitForExit(5000)) process.Kill();
                }
                catch { }
                process.Dispose();
            });
        }

        private static string FindPwsh()
        {
            string pwsh = Environment.GetEnvironmentVariable("PWSH");
            if (!string.IsNullOrEmpty(pwsh)) return pwsh;
            return FindUp(Path.Combine(".tools", "pwsh")) ?? "pwsh";
        }

        /// <summary>Looks for a relative path in the stand-in's folder, the current folder and their parents.</summary>
        internal static string FindUp(string relative)
        {
            foreach (string start in new[] { Path.GetDirectoryName(typeof(PwshProcess).Assembly.Location), Directory.GetCurrentDirectory() })
            {
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string candidate = Path.Combine(dir.FullName, relative);
                    if (File.Exists(candidate)) return candidate;
                }
            }
            return null;
        }

        internal static ErrorRecord ToErrorRecord(JObject rec)
        {
            var ex = new RuntimeException((string)rec["m"], (string)rec["x"]);
            var er = new ErrorRecord(ex, (string)rec["id"], (ErrorCategory)(int)rec["c"], (string)rec["tn"], (string)rec["s"]);
            ex.ErrorRecord = er;
            return er;
        }

        /// <summary>Turns one typed JSON value written by PwshHost.ps1 back into a .NET value.</summary>
        internal static object ToValue(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            string t = (string)token["t"];
            JToken v = token["v"];
            switch (t)
            {
                case "System.String": return (string)v;
                case "System.Guid": return Guid.Parse((string)v);
                case "System.DateTime": return new DateTime((long)v, (DateTimeKind)(int)token["k"]);
                case "System.TimeSpan": return new TimeSpan((long)v);
                case "enum": return Enum.ToObject(EnumType(token), Convert.ChangeType((string)v, Type.GetType((string)token["u"]), CultureInfo.InvariantCulture));
                case "{}":
                    var table = new Hashtable();
                    var keys = (JArray)token["k"];
                    for (int i = 0; i < keys.Count; i++) table[ToValue(keys[i])] = ToValue(v[i]);
                    return table;
                case "[]":
                    var items = new List<object>();
                    foreach (JToken item in (JArray)v) items.Add(ToValue(item));
                    Type element = Type.GetType((string)token["e"]);
                    if (element == null || !(element.IsPrimitive || element == typeof(string) || element == typeof(Guid) || element == typeof(DateTime) || element == typeof(decimal)))
                        element = typeof(object);
                    Array array = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                // Other objects come back as PSObjects that hold only their type names, text and
                // note properties, and not as the live .NET objects that a PowerShell runspace in
                // the same process returns.
                case "o":
                    var obj = new PSObject(token["tn"].ToObject<string[]>(), (string)token["s"]);
                    foreach (JToken p in (JArray)token["p"]) obj.AddProperty((string)p["n"], ToValue(p["v"]));
                    return obj;
                default:
                    Type type = Type.GetType(t);
                    if (type == null || !typeof(IConvertible).IsAssignableFrom(type)) return (string)v;
                    return Convert.ChangeType((string)v, type, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>An enum of the same name, underlying type and members as the one in pwsh, made once per name.</summary>
        private static Type EnumType(JToken token)
        {
            string name = (string)token["n"];
            return enumTypes.GetOrAdd(name, n =>
            {
                lock (enumTypes)
                {
                    if (enumModule == null)
                        enumModule = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("PwshEnums"), AssemblyBuilderAccess.Run).DefineDynamicModule("PwshEnums");
                    Type underlying = Type.GetType((string)token["u"]);
                    EnumBuilder eb = enumModule.DefineEnum(n, TypeAttributes.Public, underlying);
                    if ((bool)token["f"])
                        eb.SetCustomAttribute(new CustomAttributeBuilder(typeof(FlagsAttribute).GetConstructor(Type.EmptyTypes), new object[0]));
                    var names = (JArray)token["m"];
                    var values = (JArray)token["mv"];
                    for (int i = 0; i < names.Count; i++)
                        eb.DefineLiteral((string)names[i], Convert.ChangeType((string)values[i], underlying, CultureInfo.InvariantCulture));
                    return eb.CreateType();
                }
            });
        }
    }
}
