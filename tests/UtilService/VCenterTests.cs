using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Vim25Api;
using VMM65;
using Xunit;

namespace Tests.UtilService
{
    /// <summary>
    /// 003's jobs on a vCenter (the stand-in model answers as VirtualCenter), as 012's handler starts them.
    /// </summary>
    public class VCenterTests : IDisposable
    {
        readonly string m_root = Path.Combine(Path.GetTempPath(), "vcenter-test-" + Guid.NewGuid().ToString("N"));
        readonly int m_port;

        public VCenterTests()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            m_port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var model = new HostModel(m_root);
            var inv = model.Load();
            inv.apiType = "VirtualCenter";
            model.Save(inv);
            Environment.SetEnvironmentVariable("VSPHERE_STANDIN_ROOT", m_root);
        }

        public void Dispose()
        {
            DatastoreFileService.Stop(m_port);
            Environment.SetEnvironmentVariable("VSPHERE_STANDIN_ROOT", null);
            Directory.Delete(m_root, true);
        }

        [Fact]
        public void ThumbprintOfTheVCenterIsItsCertificates()
        {
            // every vCenter task of 012 asks for it first (5022 when it comes back empty)
            var vc = new CvCenter();
            Assert.Equal(0, vc.connect("127.0.0.1", "root", "vmware", m_port));
            Assert.True(vc.m_bvCenter);
            Assert.Equal(BitConverter.ToString(new X509Certificate2(DatastoreFileService.CertificateDer(m_root)).GetCertHash()).Replace('-', ':'), vc.GetThumbprint());
            vc.disconnect();
        }
    }
}
