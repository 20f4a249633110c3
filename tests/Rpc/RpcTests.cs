/*
 * Covers two parts of CSharpRPC. One test starts a callback server through Agent.Program and
 * drives a TaskActionCallBack through one task's states. It then checks the lines the server
 * logged, in order. The other creates a CVMDiskCoreProgram and opens the block file it makes in
 * /dev/shm the way the tool would. It checks the layout, and that progress, status and total size
 * pass both ways.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CSharpRPC;
using RPC.CMN;
using RPC.VM;
using Thrift.Server;
using Thrift.Transport;
using Xunit;

namespace Tests.Rpc
{
    public class RpcTests
    {
        [Fact]
        public void TaskCallBackReportsStatesProgressAndResultToTheAgent()
        {
            var lines = new ConcurrentQueue<string>();
            // TaskCallBack takes the port as a short, so the agent listens below 32768.
            TServer agent = null;
            TServerSocket socket = null;
            // Ports are tried upward from 29078 until one binds; a port in use throws
            // TTransportException and the next is tried, and socket receives the one that bound.
            for (int port = 29078; agent == null; port++)
                try { agent = Agent.Program.StartCallbackServer(port, lines.Enqueue, out socket); } catch (TTransportException) { }
            try
            {
                // 7 is the task id that every call below passes.
                var cb = new TaskActionCallBack("127.0.0.1", (short)socket.Port, 7, emVMTaskAction.CreateVm);
                cb.SetTaskStat(7, emTaskStat.emTaskStatRunning);
                cb.SetTaskItemTotalSize(7, "vm-1", 1000);
                // Progress is reported as a SetTaskItemAction line with action 22, status 3 and
                // error 0, as the expected lines show.
                cb.SetTaskActionProgress(40);
                cb.SetTaskItemCompletedSize(7, "vm-1", 400);
                cb.SetTaskItemBackupDetail(7, new VMBackupMachineDetail { StrUuid = "vm-1", StrName = "web", IDataFormat = 2,
                    ListDisks = new List<VMDisk> { new VMDisk { StrUuid = "d-1", LlSizeReal = 400 } } });
                cb.SetTaskItemResult(7, "vm-1", (int)emTaskResult.emTaskResultFail, 4017, "disk read failed");
                // Finishing with error 4017 shows up as the same action with status 4, progress
                // 100 and that error.
                cb.SetTaskActionFinished(4017);
                cb.SetTaskStat(7, emTaskStat.TS_Canceled);
                cb.End();
            }
            finally
            {
                // Stopping in finally frees the port even when a call throws; the lines are
                // compared only after the server has stopped.
                agent.Stop();
            }
            Assert.Equal(new[] {
                "SetTaskStat task=7 stat=3",
                "SetTaskItemTotalSize task=7 item=vm-1 size=1000",
                "SetTaskItemAction task=7 dev=0 action=22 status=3 progress=40 error=0",
                "SetTaskItemCompletedSize task=7 item=vm-1 size=400",
                "SetTaskItemBackupDetail task=7 detail=VMBackupMachineDetail(StrUuid: vm-1, StrName: web, IDataFormat: 2, ListDisks: {VMDisk(StrUuid: d-1, LlSizeReal: 400)})",
                "SetTaskItemResult task=7 item=vm-1 result=1 error=4017 msg=disk read failed",
                "SetTaskItemAction task=7 dev=0 action=22 status=4 progress=100 error=4017",
                "SetTaskStat task=7 stat=5",
            }, lines);
        }

        [Fact]
        public void VMDiskCoreBlockIsSharedThroughDevShm()
        {
            var before = Directory.GetFiles("/dev/shm", "Global\\Share_*");
            // Constructing the program creates exactly one new Share_ file, found by comparing
            // against the listing taken before.
            var program = new CVMDiskCoreProgram("vm 1", "{\"disks\":2}");
            string path = Assert.Single(Directory.GetFiles("/dev/shm", "Global\\Share_*").Except(before));
            try
            {
                using (var tool = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    var block = new byte[tool.Length];
                    tool.Read(block, 0, block.Length);
                    // The block is 4096 bytes plus the 11-byte JSON, which starts at offset 4096.
                    Assert.Equal(4096 + 11, BitConverter.ToInt32(block, 0));
                    Assert.Equal(3, BitConverter.ToInt32(block, 8));
                    Assert.Equal("{\"disks\":2}", System.Text.Encoding.UTF8.GetString(block, 4096, 11));
                    // The tool reports progress 60, then success (4) with a total size.
                    tool.Position = 4; tool.Write(BitConverter.GetBytes(60), 0, 4);
                    tool.Position = 8; tool.Write(BitConverter.GetBytes(4), 0, 4);
                    tool.Position = 12; tool.Write(BitConverter.GetBytes(5000000000L), 0, 8);
                    // Flush pushes the writes to the file before the program reads them.
                    tool.Flush();
                    Assert.Equal(60, program.GetProgress());
                    Assert.False(program.IsFail());
                    Assert.Equal(5000000000UL, program.GetTotalSize());
                    // Stopped writes status 5 into the block, read back at offset 8.
                    program.Stopped();
                    tool.Position = 8;
                    var status = new byte[4];
                    tool.Read(status, 0, 4);
                    Assert.Equal(5, BitConverter.ToInt32(status, 0));
                }
            }
            finally
            {
                // Deleted in finally so a failed assert doesn't leave the block file in /dev/shm.
                File.Delete(path);
            }
        }
    }
}
