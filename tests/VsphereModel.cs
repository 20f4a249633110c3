using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Vim25Api;

namespace Tests
{
    /// <summary>
    /// A vSphere stand-in model of the test's own (VSPHERE_STANDIN_ROOT) and a free port that VMM65 connects to: a vCenter,
    /// or one paid ESXi with vm1 (2 CPUs, 1 GiB, one 4 MiB disk on datastore1).
    /// </summary>
    public abstract class VsphereModel : IDisposable
    {
        protected readonly string m_root = Path.Combine(Path.GetTempPath(), "vsphere-test-" + Guid.NewGuid().ToString("N"));
        protected readonly int m_port;

        protected VsphereModel(bool vCenter = false)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            m_port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var model = new HostModel(m_root);
            var inv = model.Load();
            if (vCenter)
                inv.apiType = "VirtualCenter";
            else
            {
                inv.hosts[0].licence = "paid";
                inv.vms.Add(new ModelVm { id = "1", name = "vm1", host = "ha-host", vmx = "[datastore1] vm1/vm1.vmx" });
                inv.nextId = 2;
                string dir = model.LocalPath("datastore1", "vm1");
                Directory.CreateDirectory(dir);
                DiskDescriptor.Create(Path.Combine(dir, "vm1.vmdk"), 4 << 20, "lsilogic", true);
                File.WriteAllText(Path.Combine(dir, "vm1.vmx"), ".encoding = \"UTF-8\"\nconfig.version = \"8\"\ndisplayName = \"vm1\"\nguestOS = \"centos7-64\"\n"
                    + "virtualHW.version = \"13\"\nmemSize = \"1024\"\nnumvcpus = \"2\"\nuuid.bios = \"56 4d 0d 6b 1a 47 2c 5b-a8 21 2b 4b 2e 37 1e 9b\"\n"
                    + "scsi0.present = \"TRUE\"\nscsi0.virtualDev = \"pvscsi\"\nscsi0:0.present = \"TRUE\"\nscsi0:0.fileName = \"vm1.vmdk\"\n");
            }
            model.Save(inv);
            Environment.SetEnvironmentVariable("VSPHERE_STANDIN_ROOT", m_root);
            // the host's self-signed certificate is trusted, as a deployment trusts its hosts
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
        }

        public virtual void Dispose()
        {
            DatastoreFileService.Stop(m_port);
            Environment.SetEnvironmentVariable("VSPHERE_STANDIN_ROOT", null);
            Directory.Delete(m_root, true);
        }
    }
}
