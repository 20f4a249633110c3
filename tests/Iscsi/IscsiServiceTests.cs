using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RPC.VM;
using Thrift.Protocol;
using Thrift.Transport;
using Xunit;

namespace Tests.Iscsi
{
    /// <summary>A copy of ISCSIService's build run by mono-service on free ports, over its own Hyper-V stand-in state.</summary>
    public class IscsiService : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "iscsi-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public readonly string Bak;
        /// <summary>
        /// Each port is free at the moment it is picked, and is released before the service binds
        /// it.
        /// </summary>
        public readonly int RpcPort = FreePort(), IscsiPort = FreePort();
        private readonly string root, svc;

        public IscsiService()
        {
            root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "VMBackup.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            svc = Path.Combine(Dir, "svc");
            Bak = Path.Combine(Dir, "bak");
            Directory.CreateDirectory(svc);
            Directory.CreateDirectory(Bak);
            foreach (string f in Directory.GetFiles(Path.Combine(root, "ISCSIService/bin/Release")))
                File.Copy(f, Path.Combine(svc, Path.GetFileName(f)));
            string cfg = Path.Combine(svc, "ISCSIService.exe.config");
            // The quoted values "3261" and "9085" are replaced with the iSCSI and RPC ports. The
            // ":9084/" port gets a fresh free port that nothing here uses later.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("\"3261\"", $"\"{IscsiPort}\"").Replace("\"9085\"", $"\"{RpcPort}\"")
                .Replace(":9084/", $":{FreePort()}/"));
            Start();
        }

        private static int FreePort()
        {
            // Port 0 makes the system choose a free loopback port, which is read back and then
            // released.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Runs a program with the stand-in's environment; its output.</summary>
        public string Run(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["HYPERV_STANDIN_STATE"] = Path.Combine(Dir, "state");
            psi.EnvironmentVariables["HYPERV_STANDIN_MODULE"] = Path.Combine(root, "stubs/HyperV/HyperV.psm1");
            psi.EnvironmentVariables["PWSH"] = Path.Combine(root, ".tools/pwsh");
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>The Hyper-V stand-in's initiator: discovery at the portal, then a login to the target.</summary>
        public string Connect(string iqn)
        {
            return Run(Path.Combine(root, ".tools/pwsh"), $"-NoProfile -Command \"Import-Module $env:HYPERV_STANDIN_MODULE; " +
                $"New-IscsiTargetPortal -TargetPortalAddress 127.0.0.1 -TargetPortalPortNumber {IscsiPort} | Out-Null; " +
                $"(Connect-IscsiTarget -NodeAddress '{iqn}').TargetNodeAddress\"").Trim();
        }

        public void Start()
        {
            // "-l" names the lock file that Stop reads the process id from, and "-d" sets the
            // working folder. The loop then tries the RPC port every 200 ms for up to 60 s.
            Run("mono-service", $"-l:{Dir}/lock -d:{svc} {svc}/ISCSIService.exe");
            for (var end = DateTime.Now.AddSeconds(60); ; Thread.Sleep(200))
                try { new TcpClient("127.0.0.1", RpcPort).Close(); return; }
                catch (SocketException) { Assert.True(DateTime.Now < end, "the service does not listen"); }
        }

        public void Stop()
        {
            string pid = File.ReadAllText(Path.Combine(Dir, "lock")).Trim();
            Run("kill", pid);
            // Waits up to 30 s, in 200 ms steps, for the process's /proc entry to disappear.
            for (var end = DateTime.Now.AddSeconds(30); Directory.Exists("/proc/" + pid) && DateTime.Now < end; ) Thread.Sleep(200);
        }

        public JObject Call(string operation, object request)
        {
            // A string is sent as it is, so tests can send invalid JSON. Any other object is
            // serialised with Json.NET.
            string json = request as string ?? JsonConvert.SerializeObject(request);
            using (var trans = new TFramedTransport(new TSocket("127.0.0.1", RpcPort)))
            using (var protocol = new TBinaryProtocol(trans))
            {
                var client = new RpcIscsiService.Client(new TMultiplexedProtocol(protocol, "RpcIscsiService"));
                trans.Open();
                // Only "CreateTarget" calls CreateTarget. Any other operation name calls
                // RemoveTarget.
                return JObject.Parse(operation == "CreateTarget" ? client.CreateTarget(json) : client.RemoveTarget(json));
            }
        }

        public void Dispose()
        {
            Stop();
            Directory.Delete(Dir, true);
        }
    }

    public class IscsiServiceTests : IClassFixture<IscsiService>
    {
        private readonly IscsiService svc;
        public IscsiServiceTests(IscsiService svc) { this.svc = svc; }

        private JObject Create(string path, int task) => svc.Call("CreateTarget", new { Path = path, ITaskID = task, BaseSharePath = svc.Bak });

        [Fact]
        public void BackupImageIsServedThenKeptOrDeleted()
        {
            string full = Path.Combine(svc.Bak, "T1 FULL"), incr = Path.Combine(svc.Bak, "T2 INCR");
            // A "CB:" path ending in ";" creates the full image. The returned TargetIQN is
            // "iscsi:\\host:port\<iqn>", and its last backslash part is the iqn.
            JObject r = Create("CB:" + full + ";", 11);
            Assert.Equal(0, (int)r["IError"]);
            string iqn = ((string)r["TargetIQN"]).Split('\\').Last();
            Assert.Equal($@"iscsi:\\127.0.0.1:{svc.IscsiPort}\{iqn}", (string)r["TargetIQN"]);
            Assert.Equal(iqn, svc.Connect(iqn));

            r = svc.Call("RemoveTarget", new { TargetIQN = iqn, DeleteFlag = "0", InitiatorIPAddress = "" });
            // DeleteFlag "0" keeps the image file, and the reply reports its size.
            Assert.True((int)r["IError"] == 0 && (long)r["ImageSize"] > 0 && File.Exists(full));

            // An incremental whose listed parent path has an extra "x" is refused with 1111. The
            // same request with the real parent path succeeds.
            Assert.Equal(1111, (int)Create("CB:" + incr + ";" + full + "x", 12)["IError"]);
            Assert.Equal(0, (int)Create("CB:" + incr + ";" + full, 12)["IError"]);
            // Removing by task id with OperType "1" deletes the incremental image.
            Assert.Equal(0, (int)svc.Call("RemoveTarget", new { ITaskID = 12, OperType = "1" })["IError"]);
            Assert.False(File.Exists(incr));
        }

        [Fact]
        public void InstantTargetComesBackAfterRestart()
        {
            string full = Path.Combine(svc.Bak, "T9 FULL");
            Assert.Equal(0, (int)Create("CB:" + full + ";", 21)["IError"]);
            // OperType "0" ends the target but keeps the full image, which the "CI:" request below
            // then uses.
            Assert.Equal(0, (int)svc.Call("RemoveTarget", new { ITaskID = 21, OperType = "0" })["IError"]);
            JObject r = Create("CI:" + full, 22);
            string image = (string)r["Path"], iqn = ((string)r["TargetIQN"]).Split('\\').Last();
            // "CI:" returns an image path of its own, separate from the full image.
            Assert.True(File.Exists(image) && image != full);

            svc.Stop();
            svc.Start();
            // The instant target is served again after the service restarts.
            Assert.Equal(iqn, svc.Connect(iqn));
            Assert.Equal(0, (int)svc.Call("RemoveTarget", new { ITaskID = 22, OperType = "2" })["IError"]);
            // OperType "2" deletes the instant image but leaves the full image.
            Assert.True(!File.Exists(image) && File.Exists(full));
        }

        [Fact]
        public void ImageThatFailsToMountIsKept()
        {
            string full = Path.Combine(svc.Bak, "T5 FULL");
            Assert.Equal(0, (int)Create("CB:" + full + ";", 31)["IError"]);
            // A path without a prefix fails, and the existing image file stays on disk.
            Assert.NotEqual(0, (int)Create(full, 32)["IError"]);
            Assert.True(File.Exists(full));
            Assert.Equal(0, (int)svc.Call("RemoveTarget", new { ITaskID = 31, OperType = "0" })["IError"]);
        }

        [Fact]
        public void ShareOpenedByInstanceIsDisconnectedByAnotherManager()
        {
            string share = Directory.CreateDirectory(Path.Combine(svc.Dir, "share")).FullName;
            Assert.Equal("0", ISCSIService.ShareManager.Instance.ConnectTo(share, "u", "p"));
            // A connection opened through the shared instance is disconnected by a newly
            // constructed ShareManager, and both calls return "0".
            Assert.Equal("0", new ISCSIService.ShareManager().Disconnect(share));
        }

        [Fact]
        public void InvalidRequestGetsInputDataInvalid()
        {
            // Unparseable JSON and an empty object both get 4002, for CreateTarget and
            // RemoveTarget alike.
            Assert.Equal(4002, (int)svc.Call("CreateTarget", "not json")["IError"]);
            Assert.Equal(4002, (int)svc.Call("CreateTarget", "{}")["IError"]);
            Assert.Equal(4002, (int)svc.Call("RemoveTarget", "{}")["IError"]);
        }
    }
}
