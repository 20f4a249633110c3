using System;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using Xunit;

namespace Tests
{
    /// <summary>A fixture on the Hyper-V stand-in: its state folder (unless the run names one) and its cmdlets run in a runspace.</summary>
    public abstract class HyperVStandIn
    {
        protected HyperVStandIn()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("HYPERV_STANDIN_STATE")))
                Environment.SetEnvironmentVariable("HYPERV_STANDIN_STATE", Path.Combine(Path.GetTempPath(), "hyperv-standin-tests"));
        }

        public static string Run(string script)
        {
            using (Runspace rs = RunspaceFactory.CreateRunspace())
            using (var ps = System.Management.Automation.PowerShell.Create())
            {
                rs.Open();
                ps.Runspace = rs;
                var output = ps.AddScript(script).Invoke();
                Assert.False(ps.HadErrors, string.Join("; ", ps.Streams.Error.Select(e => e.ToString())));
                return string.Join(" ", output.Select(o => o.ToString()));
            }
        }
    }
}
