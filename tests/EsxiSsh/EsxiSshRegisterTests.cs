using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Vim25Api;
using VMHelper;
using VMM65;
using Xunit;

namespace Tests.EsxiSsh
{
    /// <summary>
    /// A VM that VMHelper registers over SSH (free ESXi restores and relocations), then found by VMM65 over the SDK.
    /// </summary>
    public class EsxiSshRegisterTests
    {
        [Fact]
        public void AVmRegisteredOverSshIsFoundBy003()
        {
            using (var host = new EsxiShellHost())
            {
                var web = AmEsxiWeb.Login("https://127.0.0.1:" + host.Port, EsxiShellHost.User, EsxiShellHost.Password).Item3;
                Assert.Equal(0, web.UnregisterVM("1").Item1);
                Assert.Equal(2, web.RegisterVM("[datastore1] vm1/vm1.vmx").Item1);
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                int port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                Environment.SetEnvironmentVariable("VSPHERE_STANDIN_ROOT", host.Root);
                try
                {
                    var vc = new CvCenter();
                    Assert.Equal(0, vc.connect("127.0.0.1", EsxiShellHost.User, EsxiShellHost.Password, port));
                    vc.ListEsxiHost(null, true, true);
                    CVirtualMachine listed = vc.GetExsi(0).m_lstVMachine.Cast<CVirtualMachine>().Single();
                    // a task names it by its uuid and the id it had before it was registered again
                    string uuid = listed.m_strRealUuid.Substring(0, listed.m_strRealUuid.LastIndexOf('_'));
                    Assert.NotNull(vc.GetExsi(0).GetSpecificVirtualMachine(uuid + "_1", "vm1"));
                    vc.disconnect();
                }
                finally
                {
                    DatastoreFileService.Stop(port);
                    Environment.SetEnvironmentVariable("VSPHERE_STANDIN_ROOT", null);
                }
            }
        }
    }
}
