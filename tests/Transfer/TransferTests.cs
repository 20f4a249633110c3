using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AM.RelayServer;
using AM.TransferCore;
using AM.TransferServer;
using Newtonsoft.Json;
using WELBELOR.HyperV.Common;
using Xunit;

namespace Tests.Transfer
{
    /// <summary>The transfer server (9086) and the relay (9087) started as their services start them.</summary>
    public sealed class TransferServices : IDisposable
    {
        readonly AMTcpService server = new AMTcpService();
        readonly RelayService relay = new RelayService();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "transfer-tests-" + Guid.NewGuid().ToString("N"));
        readonly string cwd = Environment.CurrentDirectory, state = Environment.GetEnvironmentVariable("HYPERV_STANDIN_STATE");

        public TransferServices()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("HYPERV_STANDIN_STATE", Path.Combine(Dir, "hyperv"));
            Environment.CurrentDirectory = Dir; // the service's C:\ProgramData\... files land here
            // Two instant-recovery VMs for the monitor's first round: one running off a share's disk, one deleted.
            Directory.CreateDirectory(Path.Combine(Dir, "live", "mnt"));
            Directory.CreateDirectory(Path.Combine(Dir, "gone", "mnt"));
            string id = TransferPSHelper.ExecuteCommand(null, $"New-VHD -Path '{Dir}/os.vhdx' -SizeBytes 10MB | Out-Null; New-VHD -Path '{Dir}/mount.vhdx' -SizeBytes 10MB | Out-Null; (New-VM -Name live -VHDPath '{Dir}/os.vhdx').VMId.ToString()");
            InstantCache.AddCache(new InstantCache { VmID = id, MountPoint = Path.Combine(Dir, "live", "mnt"), MountFile = Dir + "/mount.vhdx", SharePath = Dir, ShareKey = "msuxLxvlzQAqlZ1L6fvIyw==" }); // "user;pwd"
            InstantCache.AddCache(new InstantCache { VmID = Guid.NewGuid().ToString(), MountPoint = Path.Combine(Dir, "gone", "mnt"), MountFile = Dir + "/gone.vhdx" });
            server.Start(null);
            relay.Start(null);
            TransferClient.SetTransferAddress("127.0.0.1", 9086, 9087);
        }

        public void Dispose()
        {
            foreach (ServiceBase s in new ServiceBase[] { server, relay })
                typeof(ServiceBase).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(s, null);
            InstantCache.RemoveCaches(InstantCache.ListInstantVMs().FindAll(c => c.MountPoint.StartsWith(Dir)));
            Environment.CurrentDirectory = cwd;
            Environment.SetEnvironmentVariable("HYPERV_STANDIN_STATE", state);
            Directory.Delete(Dir, true);
        }
    }

    public class TransferTests : IClassFixture<TransferServices>
    {
        readonly string dir;
        public TransferTests(TransferServices services) { dir = services.Dir; }

        string RandomFile(string name, int size)
        {
            var data = new byte[size];
            new Random(size).NextBytes(data);
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        static string Send(string src, string dest, bool relay = false, string id = null, SendFileRequest req = null)
        {
            TransferClient.SendFile(req ?? new SendFileRequest { TargetServerIP = "127.0.0.1", FilePath = src, DestPath = dest, TransferID = id }, relay);
            return TransferClient.GetLastError();
        }

        // The client is done once its bytes are sent; the in-process server may still hold the file.
        static FileStream Received(string path)
        {
            for (int i = 0; ; i++)
            {
                try { return File.OpenRead(path); }
                catch (IOException) when (i < 100) { Thread.Sleep(100); }
            }
        }

        static void AssertSame(string a, string b)
        {
            using (var fa = File.OpenRead(a))
            using (var fb = Received(b))
            {
                Assert.Equal(fa.Length, fb.Length);
                byte[] ba = new byte[1 << 20], bb = new byte[1 << 20];
                for (int n; (n = fa.Read(ba, 0, ba.Length)) > 0;)
                {
                    fb.Read(bb, 0, n);
                    for (int i = 0; i < n; i++) if (ba[i] != bb[i]) Assert.True(false, "differs at " + (fa.Position - n + i));
                }
            }
        }

        [Fact]
        public void DirectSendArrivesWhole()
        {
            string src = RandomFile("direct.bin", 3 * 1024 * 1024 + 7), dest = Path.Combine(dir, "direct.out");
            Assert.Equal("", Send(src, dest));
            AssertSame(src, dest);
        }

        [Fact]
        public void RelayedSendArrivesWhole()
        {
            string src = RandomFile("relay.bin", 2 * 1024 * 1024 + 5), dest = Path.Combine(dir, "relay.out");
            Assert.Equal("", Send(src, dest, relay: true));
            AssertSame(src, dest);
        }

        // Over 1 GiB goes over several streams; with a size not a multiple of their count the server's
        // part offsets must match the client's split, or the bytes at each part start are never sent.
        // Sent again through the relay (2 streams), every part is already there and the send must end.
        [Fact]
        public void MultiStreamPartsLineUpAndRelayResumeEnds()
        {
            long size = (1L << 30) + 3;
            string src = Path.Combine(dir, "multi.bin"), dest = Path.Combine(dir, "multi.out");
            using (var f = new FileStream(src, FileMode.Create))
            {
                f.SetLength(size);
                var rnd = new Random(1);
                for (int i = 0; i <= 4; i++)
                {
                    var mark = new byte[64];
                    rnd.NextBytes(mark);
                    f.Seek(Math.Min(size - 64, Math.Max(0, i * (size / 4) - 32)), SeekOrigin.Begin);
                    f.Write(mark, 0, mark.Length);
                }
            }
            try
            {
                var req = new SendFileRequest { TargetServerIP = "127.0.0.1", FilePath = src, DestPath = dest, TransferID = Guid.NewGuid().ToString(), ThreadCount = 2 };
                Assert.Equal("", Send(null, null, req: req));
                AssertSame(src, dest);
                var again = System.Threading.Tasks.Task.Run(() => Send(null, null, relay: true, req: req));
                bool ended = again.Wait(TimeSpan.FromSeconds(90));
                req.IsCancel = 1;
                Assert.True(ended, "the relayed resume never ended");
                Assert.Equal("", again.Result);
            }
            finally { File.Delete(dest); File.Delete(src); }
        }

        // A connection that drops half-way leaves the server's progress; the next send with the same id, direct
        // or through the relay, goes on from there (the first half is not sent again: its source bytes changed since).
        [Theory, InlineData(false), InlineData(true)]
        public void InterruptedTransferResumes(bool relay)
        {
            string src = RandomFile("resume.bin", 1024 * 1024), dest = Path.Combine(dir, "resume.out"), id = Guid.NewGuid().ToString();
            byte[] original = File.ReadAllBytes(src);
            using (var c = new TcpClient("127.0.0.1", 9086))
            using (var w = new BinaryWriter(c.GetStream()))
            {
                var ms = new MemoryStream();
                var p = new BinaryWriter(ms);
                p.Write(id); p.Write("resume.bin"); p.Write((long)original.Length); p.Write(dest);
                w.Write((byte)1); w.Write((int)ms.Length); w.Write(ms.ToArray());
                Assert.Equal(0L, new BinaryReader(c.GetStream()).ReadInt64());
                w.Write(original, 0, original.Length / 2);
            }
            for (int i = 0; i < 50 && Offset(id) < original.Length / 2; i++) Thread.Sleep(100);
            Received(dest).Dispose(); // the server has let go of the dropped connection's file
            byte[] changed = (byte[])original.Clone();
            Array.Clear(changed, 0, changed.Length / 2);
            File.WriteAllBytes(src, changed);
            Assert.Equal("", Send(src, dest, relay, id));
            Received(dest).Dispose();
            Assert.Equal(original, File.ReadAllBytes(dest));
        }

        // With no destination path a file is kept by its name in the server's ReceivedFiles folder; the name
        // the client sends is its source path here (FileName splits on backslashes only).
        [Fact]
        public void FileWithoutDestPathLandsInReceivedFiles()
        {
            string src = RandomFile("named.bin", 1024 * 1024 + 3), got = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReceivedFiles", "named.bin");
            try
            {
                Assert.Equal("", Send(src, ""));
                AssertSame(src, got);
            }
            finally { File.Delete(got); }
        }

        // The multi-stream position query names the file the same way; the part goes to that file.
        [Fact]
        public void PartsWithoutDestPathLandInReceivedFiles()
        {
            string src = RandomFile("parts.bin", 1000), id = Guid.NewGuid().ToString(), got = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReceivedFiles", "parts.bin");
            byte[] data = File.ReadAllBytes(src);
            try
            {
                SendAsOnePart(id, data, src, "");
                AssertSame(src, got);
            }
            finally { File.Delete(got); }
        }

        // A file sent onto an older, longer one of the same name replaces it whole, over one stream or as a part.
        [Theory, InlineData(false), InlineData(true)]
        public void OlderLongerFileIsReplaced(bool parts)
        {
            string src = RandomFile("short.bin", 1000), dest = Path.Combine(dir, parts ? "short-parts.out" : "short.out"), id = Guid.NewGuid().ToString();
            byte[] data = File.ReadAllBytes(src);
            File.WriteAllBytes(dest, new byte[3000]);
            if (!parts)
                Assert.Equal("", Send(src, dest));
            else
                SendAsOnePart(id, data, "short.bin", dest);
            // The old file is there from the start: wait for the server to have written the new one.
            for (int i = 0; i < 50; i++, Thread.Sleep(100))
            {
                try { if (File.ReadAllBytes(dest).SequenceEqual(data)) break; }
                catch (IOException) { }
            }
            Received(dest).Dispose();
            Assert.Equal(data, File.ReadAllBytes(dest));
        }

        // A part's stream that drops is sent again from an earlier offset (the relay client resumes from a
        // position behind what arrived) and drops again; the next resume must not skip bytes the file lacks.
        [Fact]
        public void PartResentFromEarlierOffsetResumesWhole()
        {
            string src = RandomFile("lag.bin", 1024 * 1024), dest = Path.Combine(dir, "lag.out"), id = Guid.NewGuid().ToString();
            byte[] data = File.ReadAllBytes(src);
            Func<long> query = () =>
            {
                using (var c = new TcpClient("127.0.0.1", 9086))
                {
                    var w = new BinaryWriter(c.GetStream());
                    w.Write((byte)3); w.Write(id); w.Write(1); w.Write((long)data.Length); w.Write("lag.bin"); w.Write(dest);
                    return new BinaryReader(c.GetStream()).ReadInt64();
                }
            };
            Action<long, long> send = (from, to) =>
            {
                long before = query();
                using (var c = new TcpClient("127.0.0.1", 9086))
                {
                    var w = new BinaryWriter(c.GetStream());
                    w.Write((byte)17); w.Write(id); w.Write(0); w.Write(0L); w.Write((long)data.Length); w.Write(from);
                    Assert.Equal(6, new BinaryReader(c.GetStream()).ReadByte());
                    w.Write(data, (int)from, (int)(to - from));
                }
                for (int i = 0; i < 50 && query() == before; i++) Thread.Sleep(100);
            };
            Assert.Equal(0L, query());
            send(0, data.Length / 2);
            send(0, data.Length / 4);
            send(query(), data.Length);
            Received(dest).Dispose();
            Assert.Equal(data, File.ReadAllBytes(dest));
        }

        // The relay answers the prepare step with a byte that is neither ready (6) nor not-found (102): nothing
        // is sent, and the send must not come back as done.
        [Fact]
        public void RelayOtherAnswerIsAnError()
        {
            var relay = new TcpListener(IPAddress.Loopback, 0);
            relay.Start();
            Action<byte[]> answer = reply =>
            {
                using (var c = relay.AcceptTcpClient())
                {
                    c.GetStream().Write(reply, 0, reply.Length);
                    while (c.GetStream().Read(new byte[4096], 0, 4096) > 0) { }
                }
            };
            var fake = Task.Run(() => { answer(new byte[8]); answer(new byte[] { 0x15 }); });
            try
            {
                var req = new SendFileRequest { TargetServerIP = "127.0.0.1", FilePath = RandomFile("refused.bin", 1000), DestPath = Path.Combine(dir, "refused.out") };
                Assert.Contains("Error:", Task.Run(() => new TMClient(null, "127.0.0.1", 9086, ((IPEndPoint)relay.LocalEndpoint).Port).SendFileAsync(req, true)).Result);
                Assert.True(fake.Wait(5000));
            }
            finally { relay.Stop(); }
        }

        // Stands in for the transfer server on the client's side of a multi-stream send: position queries (3)
        // get Positions, a part's stream (17) gets the ready byte after Delay(part, nth stream of it) ms, or is
        // closed for -1; what is sent is read and dropped.
        sealed class PartServer : IDisposable
        {
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            readonly long[] positions;
            public Func<int, int, int> Delay = (part, n) => 0;
            public int Queries;
            public readonly int[] Streams = new int[2];
            public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

            public PartServer(params long[] positions)
            {
                this.positions = positions;
                listener.Start();
                Task.Run(async () =>
                {
                    while (true)
                    {
                        TcpClient c;
                        try { c = await listener.AcceptTcpClientAsync(); }
                        catch (Exception) { return; }
                        var _ = Task.Run(() => Serve(c));
                    }
                });
            }

            void Serve(TcpClient c)
            {
                try
                {
                    using (c)
                    {
                        var r = new BinaryReader(c.GetStream());
                        var w = new BinaryWriter(c.GetStream());
                        if (r.ReadByte() == 3)
                        {
                            r.ReadString(); r.ReadInt32(); r.ReadInt64(); r.ReadString(); r.ReadString();
                            foreach (long p in positions) w.Write(p);
                            Interlocked.Increment(ref Queries);
                        }
                        else
                        {
                            r.ReadString(); int part = r.ReadInt32(); r.ReadInt64(); r.ReadInt64(); r.ReadInt64();
                            int delay = Delay(part, Interlocked.Increment(ref Streams[part]));
                            if (delay < 0) return;
                            Thread.Sleep(delay);
                            w.Write((byte)6);
                        }
                        w.Flush();
                        while (c.GetStream().Read(new byte[65536], 0, 65536) > 0) { }
                    }
                }
                catch (Exception) { }
            }

            public void Dispose() { listener.Stop(); }
        }

        // Over 1 GiB in two parts; the first is already there, the second has 1000 bytes left to send.
        const long Big = (1L << 30) + 3;

        string BigFile(string name)
        {
            string path = Path.Combine(dir, name);
            using (var f = new FileStream(path, FileMode.Create)) f.SetLength(Big);
            return path;
        }

        static SendFileRequest BigRequest(string src) { return new SendFileRequest { TargetServerIP = "127.0.0.1", FilePath = src, DestPath = "/x/big.out", TransferID = Guid.NewGuid().ToString(), ThreadCount = 2 }; }

        // The source gets shorter after the send began: the second part ends early and must not count as sent.
        [Fact]
        public void PartCutShortIsNotSent()
        {
            string src = BigFile("cut.bin");
            using (var server = new PartServer(Big / 2, Big - 1000))
            {
                try
                {
                    var send = Task.Run(() => new TMClient(null, null, server.Port).SendFileAsync(BigRequest(src)));
                    for (int i = 0; i < 100 && server.Queries == 0; i++) Thread.Sleep(100);
                    using (var f = new FileStream(src, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) f.SetLength(Big - 500);
                    Assert.StartsWith("Error:", send.Result);
                }
                finally { File.Delete(src); }
            }
        }

        // The second part's stream waits 12 s for the server's ready byte, past the monitor's first look: the
        // part is still being sent and must not be started a second time.
        [Fact]
        public void WaitingPartIsNotStartedAgain()
        {
            string src = BigFile("slow.bin");
            using (var server = new PartServer(Big / 2, Big - 1000) { Delay = (part, n) => n == 1 ? 12000 : 0 })
            {
                try
                {
                    Assert.Equal("", Task.Run(() => new TMClient(null, null, server.Port).SendFileAsync(BigRequest(src))).Result);
                    Assert.Equal(1, server.Streams[1]);
                }
                finally { File.Delete(src); }
            }
        }

        // The second part's first stream is refused while the first waits 16 s for its ready byte: the monitor
        // starts the part again, and the send must wait for that restart instead of failing when the first part ends.
        [Fact]
        public void RestartedPartIsWaitedFor()
        {
            string src = BigFile("retry.bin");
            using (var server = new PartServer(Big / 2 - 1000, Big - 1000) { Delay = (part, n) => part == 0 ? 16000 : n == 1 ? -1 : 8000 })
            {
                try
                {
                    Assert.Equal("", Task.Run(() => new TMClient(null, null, server.Port).SendFileAsync(BigRequest(src))).Result);
                    Assert.Equal(2, server.Streams[1]);
                }
                finally { File.Delete(src); }
            }
        }

        // The second part's stream fails and the source goes away: the send waits for it to come back, and its
        // monitors go on through each wait instead of a new pair being added (each reports the unchanged progress once).
        [Fact]
        public void OfflineSourceKeepsOneMonitor()
        {
            string src = BigFile("away.bin");
            using (var server = new PartServer(Big / 2, Big - 1000) { Delay = (part, n) => -1 })
            {
                try
                {
                    var client = new TMClient(null, null, server.Port);
                    int reports = 0;
                    client.ProcessNotify += (s, e) => Interlocked.Increment(ref reports);
                    var req = BigRequest(src);
                    req.ProgressLength = Big;
                    var send = Task.Run(() => client.SendFileAsync(req));
                    for (int i = 0; i < 100 && server.Streams[1] == 0; i++) Thread.Sleep(100);
                    File.Move(src, src + ".away");
                    // The monitor's second restart of the part, some 3 s after the first wait ended.
                    for (int i = 0; i < 300 && server.Queries < 3; i++) Thread.Sleep(100);
                    Thread.Sleep(1000);
                    Assert.Equal(1, reports);
                    req.IsCancel = 1;
                    Assert.True(send.Wait(30000));
                }
                finally { File.Delete(src + ".away"); }
            }
        }

        // Sends data as the one part of a multi-stream transfer: the position query (3), then the part's stream (17).
        static void SendAsOnePart(string id, byte[] data, string name, string dest)
        {
            using (var c = new TcpClient("127.0.0.1", 9086))
            {
                var w = new BinaryWriter(c.GetStream());
                w.Write((byte)3); w.Write(id); w.Write(1); w.Write((long)data.Length); w.Write(name); w.Write(dest);
                Assert.Equal(0L, new BinaryReader(c.GetStream()).ReadInt64());
            }
            using (var c = new TcpClient("127.0.0.1", 9086))
            {
                var w = new BinaryWriter(c.GetStream());
                w.Write((byte)17); w.Write(id); w.Write(0); w.Write(0L); w.Write((long)data.Length); w.Write(0L);
                Assert.Equal(6, new BinaryReader(c.GetStream()).ReadByte());
                w.Write(data);
            }
        }

        static long Offset(string id)
        {
            using (var c = new TcpClient("127.0.0.1", 9086))
            {
                var w = new BinaryWriter(c.GetStream());
                w.Write((byte)5); w.Write(id);
                return new BinaryReader(c.GetStream()).ReadInt64();
            }
        }

        // UtilMonitor's first round: the live VM's disk is mounted (credentials decrypted, share connected),
        // the deleted VM's folders and cache entry are removed.
        [Fact]
        public void MonitorMountsInstantDisksAndCleansDeletedVms()
        {
            string attached = "";
            for (var t = System.Diagnostics.Stopwatch.StartNew(); t.Elapsed.TotalSeconds < 30 && (attached != "True" || Directory.Exists(Path.Combine(dir, "gone")));)
            {
                Thread.Sleep(200);
                attached = TransferPSHelper.ExecuteCommand(null, $"(Get-VHD -Path '{dir}/mount.vhdx').Attached");
            }
            Assert.Equal("True", attached);
            Assert.False(Directory.Exists(Path.Combine(dir, "gone")));
            Assert.Equal(new[] { "live" }, InstantCache.ListInstantVMs().FindAll(c => c.MountPoint.StartsWith(dir)).ConvertAll(c => Path.GetFileName(Path.GetDirectoryName(c.MountPoint))));
        }

        // A monitor pass keeps an iSCSI target and its portal that a backup listed within the last 4 hours, though no
        // instant VM uses them (a portal to remove is logged, then handed to iscsicli).
        [Fact]
        public void MonitorKeepsIscsiPortalAndTargetOfRecentBackup()
        {
            const string iqn = "iqn.2020-01.test:recent";
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", "transfer.log");
            int logged = File.Exists(log) ? File.ReadAllText(log).Length : 0;
            IscsiCache.AddCache("127.0.0.9", 3261, iqn, 1);
            TransferPSHelper.ExecuteCommand(null, "Use-StandInState -Write { param($s) $s.Iscsi.Portals += , [ordered]@{ TargetPortalAddress = '127.0.0.9'; TargetPortalPortNumber = 3261 }; $s.Iscsi.Targets += , [ordered]@{ NodeAddress = '" + iqn + "'; Portal = '127.0.0.9:3261' }; $s.Iscsi.Sessions += , [ordered]@{ SessionIdentifier = '1-2'; TargetNodeAddress = '" + iqn + "'; Portal = '127.0.0.9:3261' } } | Out-Null");
            try
            {
                var check = typeof(AMTcpService).Assembly.GetType("AM.TransferServer.UtilMonitor").GetMethod("CheckISCSI", BindingFlags.NonPublic | BindingFlags.Static);
                check.Invoke(null, new object[] { new List<object> { InstantCache.ListInstantVMs(), DateTime.Now } });
                Assert.Equal("True", TransferPSHelper.ExecuteCommand(null, "(Get-IscsiTarget -NodeAddress '" + iqn + "').IsConnected"));
                Assert.DoesNotContain("Remove portal:127.0.0.9", File.ReadAllText(log).Substring(logged));
            }
            finally { IscsiCache.RemoveCache("127.0.0.9", 3261, iqn); }
        }

        static TransferResponse Command(TransCmd cmd, object body)
        {
            string json = JsonConvert.SerializeObject(new TransferCommand { Command = cmd, CommandBodyJsonString = body as string ?? JsonConvert.SerializeObject(body) });
            return JsonConvert.DeserializeObject<TransferResponse>(TransferClient.SendOprateCommand("127.0.0.1", json));
        }

        [Fact]
        public void UnknownCommandIsRefused()
        {
            string cmd = JsonConvert.SerializeObject(new TransferCommand { Command = (TransCmd)99, CommandBodyJsonString = "" });
            Assert.Equal("Error:unknown command.", TransferClient.SendOprateCommand("127.0.0.1", cmd));
        }

        // The migration target: a VM folder under the target, then the VM registered on its sent disk.
        [Fact]
        public void RegisterVmCreatesTheVm()
        {
            var init = Command(TransCmd.InitDirectory, new RemoteInitDirectory { TotalSize = 1 << 20, TargetFolderPath = dir, NewVMName = "mig" });
            string export = JsonConvert.DeserializeObject<RemoteInitDirectory>(init.ResponseAttach).ExportPath;
            Assert.Equal(Path.Combine(dir, "mig"), export);
            string vhd = Path.Combine(export, "Virtual Hard Disks", "d.vhdx");
            Assert.Equal("", TransferPSHelper.ExecuteCommandWithProcess("New-VHD -Path '" + vhd + "' -SizeBytes 10MB"));
            var rsp = Command(TransCmd.RegVm, new RemoteRegVmEntity
            {
                hardDisks = new List<PSHardDiskDrive> { new PSHardDiskDrive { ControllerType = "SCSI", Path = "/src/mig/d.vhdx" } },
                realDisks = new List<string> { vhd }, VmName = "mig", Generation = 2, MemorySize = 1 << 30, CpuCores = 2, SnapshotPath = export
            });
            Assert.Equal(0, rsp.ErrCode);
            Assert.Equal("mig|2|" + export, TransferPSHelper.ExecuteCommand(null, "$v = Get-VM -Id '" + rsp.ResponseAttach + "'; $v.Name; $v.ProcessorCount; $v.Path"));
        }
    }
}
