using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Xunit;

namespace Tests.PowerShell
{
    public class PowerShellStandInTests
    {
        [Fact]
        public void ScriptOutputComesBackWithTypedProperties()
        {
            using (Runspace rs = RunspaceFactory.CreateRunspace())
            using (var ps = System.Management.Automation.PowerShell.Create())
            {
                rs.Open();
                ps.Runspace = rs;
                ps.AddScript("[pscustomobject]@{Name='vm1';Cpu=[int]2;Mem=[uint64]4GB;On=$true;Id=[guid]'6f1d5c1e-0000-4000-8000-000000000001';Disks=@([pscustomobject]@{Path='/a.vhdx'})}");
                PSObject vm = ps.Invoke().Single();
                Assert.Equal("vm1", (string)vm.Properties["Name"].Value);
                Assert.Equal(2, (int)vm.Properties["Cpu"].Value);
                Assert.Equal(4UL << 30, (ulong)vm.Properties["Mem"].Value);
                Assert.True((bool)vm.Properties["On"].Value);
                Assert.Equal(new Guid("6f1d5c1e-0000-4000-8000-000000000001"), (Guid)vm.Properties["Id"].Value);
                var disk = (PSObject)((Array)vm.Properties["Disks"].Value).GetValue(0);
                Assert.Equal("/a.vhdx", disk.Properties["Path"].Value);
            }
        }

        [Fact]
        public void ErrorsReachTheErrorStreamAndATerminatingErrorFails()
        {
            using (Runspace rs = RunspaceFactory.CreateRunspace())
            {
                rs.Open();
                var ps = System.Management.Automation.PowerShell.Create();
                ps.Runspace = rs;
                ps.AddScript("Write-Error 'disk busy'; 'after'");
                Guid seen = Guid.Empty;
                ps.Streams.Error.DataAdded += (s, e) => seen = e.PowerShellInstanceId;
                var output = new PSDataCollection<PSObject>();
                ps.EndInvoke(ps.BeginInvoke<PSObject, PSObject>(null, output));
                Assert.True(ps.HadErrors);
                Assert.Equal("disk busy", ps.Streams.Error[0].Exception.Message);
                Assert.Equal(ps.InstanceId, seen);
                Assert.Equal("after", output[0].ToString());
                Assert.Equal(PSInvocationState.Completed, ps.InvocationStateInfo.State);

                var failing = System.Management.Automation.PowerShell.Create();
                failing.Runspace = rs;
                failing.AddScript("throw 'no such VM'");
                Assert.Equal("no such VM", Assert.Throws<RuntimeException>(() => failing.Invoke()).Message);
                Assert.Equal(PSInvocationState.Failed, failing.InvocationStateInfo.State);
            }
        }

        [Fact]
        public void WqlWhereAssociationAndMethodAnswerFromTheModule()
        {
            string old = Environment.GetEnvironmentVariable("HYPERV_STANDIN_MODULE");
            Environment.SetEnvironmentVariable("HYPERV_STANDIN_MODULE", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PowerShell", "TestStandIn.psm1"));
            try
            {
                var scope = new ManagementScope(@"\\localhost\root\virtualization\v2");
                var found = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT Name,EnabledState FROM Msvm_ComputerSystem WHERE ElementName = \"vm two\" OR (EnabledState < 3 AND NOT Name LIKE 'A%')")).Get();
                ManagementObject vm = found.Cast<ManagementObject>().Single();
                Assert.Equal("B2", vm["Name"]);
                Assert.Equal(3, Convert.ToUInt16(vm.Properties["EnabledState"].Value));

                var settings = new ManagementObjectSearcher(scope, new ObjectQuery("ASSOCIATORS OF {Msvm_ComputerSystem.Name='A1'} WHERE ResultClass = Msvm_VirtualSystemSettingData")).Get();
                Assert.Equal("Microsoft:A1", settings.Cast<ManagementObject>().Single()["InstanceID"]);
                Assert.Throws<ManagementException>(() => new ManagementObjectSearcher(scope, new ObjectQuery("ASSOCIATORS OF {Msvm_ComputerSystem.Name='A1'} WHERE ResultClass = X AND Y = 'z'")).Get());

                var process = new ManagementClass(scope, new ManagementPath("Win32_Process"), null);
                ManagementBaseObject inParams = process.GetMethodParameters("Create");
                inParams["CommandLine"] = "cmd.exe";
                ManagementBaseObject outParams = process.InvokeMethod("Create", inParams, null);
                Assert.Equal(0u, (uint)outParams.Properties["ReturnValue"].Value);
                Assert.Equal("cmd.exe", outParams["CommandLine"]);
                Assert.Throws<ManagementException>(() => vm.InvokeMethod("RequestStateChange", null, null));
            }
            finally
            {
                Environment.SetEnvironmentVariable("HYPERV_STANDIN_MODULE", old);
            }
        }
    }
}
