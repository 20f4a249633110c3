/*
 * Checks the JSON that ExportedFunctions returns about a Hyper-V host. StandInHost is an xUnit
 * class fixture shared by the tests. It runs a PowerShell script through HyperVStandIn.Run that
 * creates a switch, two disks and two VMs under a random name prefix, and keeps their ids. The
 * tests call the exports, release each returned string, and compare the fields against those ids.
 * Dispose removes the VMs and the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using CInvokeHY;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.HyperV
{
    /// <summary>A stand-in Hyper-V host with one switch and two VMs (one running, with its guest OS reported).</summary>
    public class StandInHost : HyperVStandIn, IDisposable
    {
        /// <summary>
        /// Switch gets a random 8-character suffix and also prefixes the VM and folder names, so
        /// runs don't clash; Web and Db are filled in by the constructor.
        /// </summary>
        public readonly string Web, Db, Switch = "sw-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        private readonly string dir;

        public StandInHost()
        {
            dir = Path.Combine(Path.GetTempPath(), "hyperv-standin-tests", Switch);
            // The script's last line outputs both VM ids separated by a space, Run joins output
            // with spaces, and the result is upper-cased to the casing the exports report.
            Web = Run($@"New-Item -ItemType Directory '{dir}' -Force | Out-Null
New-VMSwitch -Name '{Switch}' -SwitchType Internal | Out-Null
New-VHD -Path '{dir}/web.vhdx' -SizeBytes 40GB | Out-Null; New-VHD -Path '{dir}/db.vhdx' -SizeBytes 80GB | Out-Null
$w = New-VM -Name '{Switch}-web' -Generation 2 -MemoryStartupBytes 4GB -VHDPath '{dir}/web.vhdx' -SwitchName '{Switch}'
$d = New-VM -Name '{Switch}-db' -MemoryStartupBytes 8GB -VHDPath '{dir}/db.vhdx' -SwitchName '{Switch}'
Set-VMProcessor -VMName '{Switch}-web' -Count 2; Start-VM -Name '{Switch}-web'
Set-StandInVMGuest -VMName '{Switch}-web' -OperatingSystem 'Windows Server 2016 Datacenter' -IPAddresses 10.0.0.5
$w.VMId.ToString() + ' ' + $d.VMId.ToString()").ToUpper();
            // Db is read before Web is overwritten, since both come from the joined string held in
            // Web.
            Db = Web.Split(' ')[1];
            Web = Web.Split(' ')[0];
        }

        public void Dispose()
        {
            Run($"Remove-VM -Name '{Switch}-web','{Switch}-db' -Force; Remove-Item -LiteralPath '{dir}' -Recurse -Force");
        }
    }

    public class CInvokeHYTests : IClassFixture<StandInHost>
    {
        private readonly StandInHost host;
        public CInvokeHYTests(StandInHost host) { this.host = host; }

        private static JObject Call(IntPtr ptr)
        {
            // Each export returns a UTF-16 string that must be handed back through FreeMemory; it
            // is copied to a managed string first, so parsing happens after the native memory is
            // released.
            string json = Marshal.PtrToStringUni(ptr);
            ExportedFunctions.FreeMemory(ptr);
            return JObject.Parse(json);
        }

        [Fact]
        public void GetVCenterListsHostStoragesVmsAndSwitches()
        {
            JObject center = Call(ExportedFunctions.GetVCenter());
            Assert.Equal(0, (int)center["Header"]["IError"]);
            JToken h = center["VecHosts"].Single();
            Assert.EndsWith("_HyperV", (string)h["StrUuid"]);
            Assert.False(string.IsNullOrEmpty((string)h["StrVersionDisplay"]));
            Assert.Contains(h["VecStorages"], s => (string)s["StrPath"] == "C:" && (long)s["LlSizeTotal"] > 0);
            var vms = h["VecMachines"].Select(m => (string)m["StrUuid"]).ToList();
            Assert.Contains(host.Web, vms);
            Assert.Contains(host.Db, vms);
            // The machine running the tests must not appear among the VMs.
            Assert.DoesNotContain(h["VecMachines"], m => (string)m["StrName"] == Environment.MachineName);
            Assert.Contains(h["VecSwitchs"], s => (string)s["Name"] == host.Switch && (string)s["SwitchType"] == "Internal");
        }

        [Fact]
        public void GetVMDetailGivesCpuMemoryAndGuestOs()
        {
            // The id is passed lower-case while the fixture holds it upper-case, so the lookup
            // must ignore case.
            JObject r = Call(ExportedFunctions.GetVMDetail(host.Web.ToLower()));
            Assert.True(r["VmDetail"].HasValues, r.ToString());
            JToken vm = r["VmDetail"];
            Assert.Equal(host.Web, (string)vm["StrUuid"]);
            Assert.Equal(2, (int)vm["ICpuCore"]);
            // 4L << 30 is 4 GiB, the startup memory the fixture gave the web VM.
            Assert.Equal(4L << 30, (long)vm["IMemorySize"]);
            Assert.Equal("Windows Server 2016 Datacenter", (string)vm["StrNameOS"]);
        }

        [Theory]
        [InlineData("00000000-0000-0000-0000-000000000001", 4005)]
        [InlineData("", 4075)]
        public void GetVMDetailReportsUnknownAndEmptyIds(string id, int error)
        {
            // An unknown id and an empty one give different error codes in the header, and
            // VmDetail is null in both.
            JObject r = Call(ExportedFunctions.GetVMDetail(id));
            Assert.Equal(error, (int)r["Header"]["IError"]);
            Assert.Equal(JTokenType.Null, r["VmDetail"].Type);
        }
    }
}
