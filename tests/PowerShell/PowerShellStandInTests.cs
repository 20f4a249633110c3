using System;
using System.IO;
using System.Linq;
using System.Management;
using AM.TransferCore;
using WELBELOR.HyperV.Common;
using Xunit;

namespace Tests.PsStandIn
{
    public class PowerShellStandInTests
    {
        [Fact]
        public void ScriptOutputMapsOntoTheCallersTypesByProperty()
        {
            PsResults<PSVmInfo> vms = TransferPSHelper.ExecuteCommands<PSVmInfo>(null,
                "[pscustomobject]@{Name='vm1';VMId=[guid]'6f1d5c1e-0000-4000-8000-000000000001';ProcessorCount=2;MemoryStartup=4GB;IsClustered=$true;CreationTime=[datetime]'2024-01-02'}");
            PSVmInfo vm = vms.Datas.Single();
            Assert.Equal("vm1", vm.Name);
            Assert.Equal(new Guid("6f1d5c1e-0000-4000-8000-000000000001"), vm.VMId);
            Assert.Equal(2, vm.ProcessorCount);
            Assert.Equal(4L << 30, vm.MemoryStartup);
            Assert.True(vm.IsClustered);
            Assert.Equal(new DateTime(2024, 1, 2), vm.CreationTime);
            var target = TransferPSHelper.ExecuteCommands<IscsiServerTarget>(null, "[pscustomobject]@{TargetName='t1';InitiatorIds=@('IQN:a','IQN:b')}").Datas.Single();
            Assert.Equal(new[] { "IQN:a", "IQN:b" }, target.InitiatorIds);
        }

        [Fact]
        public void ErrorsComeBackAsTheRunnerReportsThem()
        {
            Assert.Equal("disk busy", TransferPSHelper.ExecuteCommandWithProcess("Write-Error 'disk busy'; 'after'"));
            Assert.Equal("Error:no such VM", TransferPSHelper.ExecuteCommandWithProcess("throw 'no such VM'"));
            Assert.Equal("abc", TransferPSHelper.ExecuteCommandWithProcess(null, "[pscustomobject]@{vmid='abc'}", true));
            Assert.False(TransferPSHelper.ExecuteCommands<PSVmInfo>(null, "Get-Item /no/such/file -ErrorAction Stop").Succeeded);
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

                var owner = new ManagementObjectSearcher(scope, new ObjectQuery("ASSOCIATORS OF {Msvm_VirtualSystemSettingData.InstanceID='Microsoft:A1'} WHERE ResultClass = Msvm_ComputerSystem")).Get();
                ManagementObject a1 = owner.Cast<ManagementObject>().Single();
                var settings = a1.GetRelated("Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState", null, null, "SettingData", "ManagedElement", false, null);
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
