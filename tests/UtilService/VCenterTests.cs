using System;
using System.Security.Cryptography.X509Certificates;
using Vim25Api;
using VMM65;
using Xunit;

namespace Tests.UtilService
{
    /// <summary>
    /// VMM65's jobs on a vCenter (the stand-in model answers as VirtualCenter), as UtilService's handler starts them.
    /// </summary>
    public class VCenterTests : VsphereModel
    {
        public VCenterTests() : base(true) { }

        [Fact]
        public void ThumbprintOfTheVCenterIsItsCertificates()
        {
            // every vCenter task of UtilService asks for it first (5022 when it comes back empty)
            var vc = new CvCenter();
            Assert.Equal(0, vc.connect("127.0.0.1", "root", "vmware", m_port));
            Assert.True(vc.m_bvCenter);
            Assert.Equal(BitConverter.ToString(new X509Certificate2(DatastoreFileService.CertificateDer(m_root)).GetCertHash()).Replace('-', ':'), vc.GetThumbprint());
            vc.disconnect();
        }
    }
}
