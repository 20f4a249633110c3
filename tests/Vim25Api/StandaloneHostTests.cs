using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Vim25Api;
using VMM65;
using Xunit;

namespace Tests.Vim25Api
{
    /// <summary>
    /// A host whose HTTPS port is up before the program logs in (stubs/VsphereStandIn, as UtilService's reachability
    /// check needs it), with 003 logged in through its own SDK client on the same model and port.
    /// </summary>
    public class StandaloneHostTests : IDisposable
    {
        readonly string m_root = Path.Combine(Path.GetTempPath(), "vsphere-host-test-" + Guid.NewGuid().ToString("N"));
        readonly Process m_host;
        readonly int m_port;

        public StandaloneHostTests()
        {
            var model = new HostModel(m_root);
            var inv = model.Load();
            inv.vms.Add(new ModelVm { id = "1", name = "vm1", host = "ha-host", vmx = "[datastore1] vm1/vm1.vmx" });
            model.Save(inv);
            Directory.CreateDirectory(model.LocalPath("datastore1", "vm1"));
            File.WriteAllText(model.LocalPath("datastore1", "vm1/vm1.vmx"), "displayName = \"vm1\"\nuuid.bios = \"56 4d 0d 6b 1a 47 2c 5b-a8 21 2b 4b 2e 37 1e 9b\"\n");
            string repo = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "VMBackup.sln"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            m_host = Process.Start(new ProcessStartInfo("mono", "\"" + repo + "/stubs/VsphereStandIn/bin/Release/VsphereStandIn.exe\" 0 \"" + m_root + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            var line = m_host.StandardOutput.ReadLineAsync();
            Assert.True(line.Wait(TimeSpan.FromSeconds(30)) && line.Result != null, "the host stand-in did not start");
            m_port = int.Parse(line.Result.Substring(line.Result.LastIndexOf(':') + 1));
            Environment.SetEnvironmentVariable("VSPHERE_STANDIN_ROOT", m_root);
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
        }

        public void Dispose()
        {
            m_host.Kill();
            m_host.WaitForExit(10000);
            Environment.SetEnvironmentVariable("VSPHERE_STANDIN_ROOT", null);
            Directory.Delete(m_root, true);
        }

        [Fact]
        public void ThumbprintsAndSessionFilesComeFromTheRunningHost()
        {
            var vc = new CvCenter();
            Assert.Equal(0, vc.connect("127.0.0.1", "root", "vmware", m_port));
            vc.ListEsxiHost(null, true, true);
            CvExsi esxi = vc.GetExsi(0);
            // the certificate the SDK reports (ESXi route) is the one the port presents (vCenter route)
            Assert.NotEqual("", esxi.GetThumbprint());
            Assert.Equal(vc.GetThumbprint(), esxi.GetThumbprint());
            // the VM folder is listed with the SDK session's cookie
            CVirtualMachine vm = esxi.m_lstVMachine.Cast<CVirtualMachine>().Single();
            var attempts = new List<DatastoreHttpAttempt>();
            new CvmExtention(vm.GetSelf(), vm.GetService(), vm.GetHost()).DownloadConfig(m_root + "/", attempts.Add);
            Assert.Equal(200, attempts.First().HttpStatus);
            vc.disconnect();
        }
    }
}
