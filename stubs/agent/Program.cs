// Stand-in for the native agent (the service that runs the backup tasks): it serves the task callbacks
// (RpcTaskCallBackVM, multiplexed, framed, binary, as CSharpRPC.TaskCallBack connects) and prints every call, and
// it calls the RpcVMWareOperator (UtilService) and RpcIscsiService (ISCSIService) operations with a JSON file as input.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RPC.CMN;
using RPC.VM;
using Thrift;
using Thrift.Protocol;
using Thrift.Server;
using Thrift.Transport;

namespace Agent
{
    public static class Program
    {
        const string Usage =
            "usage: Agent.exe serve [port...]              serve RpcTaskCallBackVM on 127.0.0.1:port (9077 and 9078) and print\n" +
            "                                              each call\n" +
            "       Agent.exe call <service> <host> <port> <operation> <input.json>\n" +
            "             service: RpcVMWareOperator | RpcIscsiService. The JSON file is an object whose properties are the\n" +
            "             operation's parameters by name (a single string parameter takes the whole file as it is).\n" +
            "       Agent.exe hyexec <HYExec.exe> <taskId> <command> <params.json>\n" +
            "             serve the callbacks (9077, 9078), write the task into /dev/shm/HYExec_<taskId>, run HYExec on it\n" +
            "             and print its exit code and result area\n" +
            "       Agent.exe cancel <taskId>                  set the task's status to 5 (cancel) in its shared memory";

        public static int Main(string[] args)
        {
            if (args.Length == 0) { Console.Error.WriteLine(Usage); return 2; }
            switch (args[0])
            {
                case "serve":
                    // HYExec reports to ServerRpcPort (9077), the ESXi operations to the process callback port (9078).
                    int[] ports = args.Length > 1 ? args.Skip(1).Select(int.Parse).ToArray() : new[] { 9077, 9078 };
                    foreach (int port in ports)
                    {
                        StartCallbackServer(port, line => Console.WriteLine(line));
                        Console.WriteLine("agent: serving RpcTaskCallBackVM on 127.0.0.1:" + port);
                    }
                    Thread.Sleep(Timeout.Infinite);
                    return 0;
                case "call":
                    if (args.Length < 6) { Console.Error.WriteLine(Usage); return 2; }
                    try
                    {
                        Console.WriteLine(Call(args[1], args[2], int.Parse(args[3]), args[4], File.ReadAllText(args[5])));
                        return 0;
                    }
                    catch (Exception x)
                    {
                        Exception e = x is TargetInvocationException && x.InnerException != null ? x.InnerException : x;
                        Console.Error.WriteLine("agent: " + args[1] + "." + args[4] + " failed: " + e.GetType().Name + ": " + e.Message);
                        return 1;
                    }
                case "hyexec":
                    if (args.Length < 5) { Console.Error.WriteLine(Usage); return 2; }
                    foreach (int p in new[] { 9077, 9078 })
                        StartCallbackServer(p, line => Console.WriteLine(line));
                    return RunHYExec(args[1], int.Parse(args[2]), args[3], File.ReadAllText(args[4]));
                case "cancel":
                    if (args.Length < 2) { Console.Error.WriteLine(Usage); return 2; }
                    using (FileStream block = new FileStream(SharedMemoryPath(int.Parse(args[1])), FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                    {
                        block.Position = 4;
                        block.Write(BitConverter.GetBytes(5), 0, 4);
                    }
                    return 0;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }

        /// <summary>
        /// A named shared memory is private to one process under Mono, so the task block is a file under /dev/shm.
        /// </summary>
        public static string SharedMemoryPath(int taskId)
        {
            return "/dev/shm/HYExec_" + taskId;
        }

        /// <summary>
        /// Writes the task block as HYExec reads it (int size, int status, int task id, int length + UTF-8 command,
        /// int length + UTF-8 JSON, a 4 KB result area, and as the last int the result area's offset), runs
        /// HYExec with the block's name as its third argument, then prints the exit code and the result area.
        /// </summary>
        public static int RunHYExec(string hyexec, int taskId, string command, string json)
        {
            const int resultSize = 4096;
            byte[] cmd = System.Text.Encoding.UTF8.GetBytes(command), param = System.Text.Encoding.UTF8.GetBytes(json);
            int resultOffset = 12 + 4 + cmd.Length + 4 + param.Length;
            int size = resultOffset + resultSize + 4;
            string path = SharedMemoryPath(taskId);
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write(size); w.Write(0); w.Write(taskId);
                w.Write(cmd.Length); w.Write(cmd);
                w.Write(param.Length); w.Write(param);
                w.Write(new byte[resultSize]);
                w.Write(resultOffset);
            }
            try
            {
                var start = new System.Diagnostics.ProcessStartInfo("mono",
                    "\"" + hyexec + "\" task " + taskId + " " + Path.GetFileName(path) + " - agent-" + taskId) { UseShellExecute = false };
                using (var process = System.Diagnostics.Process.Start(start))
                {
                    process.WaitForExit();
                    byte[] block = File.ReadAllBytes(path);
                    int end = Array.IndexOf(block, (byte)0, resultOffset);
                    string result = System.Text.Encoding.UTF8.GetString(block, resultOffset, (end < 0 ? resultOffset + resultSize : end) - resultOffset);
                    Console.WriteLine("agent: HYExec exit code " + process.ExitCode + (result.Length > 0 ? ", result: " + result : ""));
                    return process.ExitCode;
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Serves RpcTaskCallBackVM on 127.0.0.1:port (0 picks a free port; see the returned socket's Port) on a
        /// background thread; every call received is handed to print as one line.
        /// </summary>
        public static TServer StartCallbackServer(int port, Action<string> print)
        {
            return StartCallbackServer(port, print, out TServerSocket socket);
        }

        public static TServer StartCallbackServer(int port, Action<string> print, out TServerSocket socket)
        {
            TMultiplexedProcessor processor = new TMultiplexedProcessor();
            processor.RegisterProcessor("RpcTaskCallBackVM", new RpcTaskCallBackVM.Processor(new CallbackPrinter(print)));
            socket = new TServerSocket(new TcpListener(IPAddress.Loopback, port));
            socket.Listen();
            TServer server = new TThreadPoolServer(processor, socket, new TFramedTransport.Factory());
            new Thread(server.Serve) { IsBackground = true }.Start();
            return server;
        }

        /// <summary>
        /// Calls one operation of RpcVMWareOperator or RpcIscsiService at host:port and returns its reply as text
        /// (a string reply as it is, anything else as JSON).
        /// </summary>
        public static string Call(string service, string host, int port, string operation, string json)
        {
            Type clientType = service == "RpcVMWareOperator" ? typeof(RpcVMWareOperator.Client)
                : service == "RpcIscsiService" ? typeof(RpcIscsiService.Client)
                : throw new ArgumentException("unknown service " + service);
            MethodInfo method = clientType.GetInterfaces().Where(i => i.Name == "ISync").SelectMany(i => i.GetMethods())
                .FirstOrDefault(m => m.Name == operation) ?? throw new ArgumentException("unknown operation " + operation);
            ParameterInfo[] parameters = method.GetParameters();
            object[] values;
            if (parameters.Length == 1 && parameters[0].ParameterType == typeof(string))
            {
                values = new object[] { json };
            }
            else
            {
                JObject input = JObject.Parse(json);
                values = parameters.Select(p =>
                {
                    JToken token = input.GetValue(p.Name, StringComparison.OrdinalIgnoreCase)
                        ?? throw new ArgumentException("the input has no parameter " + p.Name);
                    return token.ToObject(p.ParameterType);
                }).ToArray();
            }
            using (TFramedTransport trans = new TFramedTransport(new TSocket(host, port)))
            {
                object client = Activator.CreateInstance(clientType, new TMultiplexedProtocol(new TBinaryProtocol(trans), service));
                trans.Open();
                object ret = method.Invoke(client, values);
                return ret as string ?? JsonConvert.SerializeObject(ret, Formatting.Indented);
            }
        }
    }

    /// <summary>
    /// The agent's side of the task callbacks: prints each call with its arguments (enums as numbers).
    /// </summary>
    public class CallbackPrinter : RpcTaskCallBackVM.Iface
    {
        private readonly Action<string> print;

        public CallbackPrinter(Action<string> print) { this.print = print; }

        public void SetTaskStat(int iTaskID, emTaskStat iStat) { print($"SetTaskStat task={iTaskID} stat={(int)iStat}"); }
        public void SetTaskItemStat(int iTaskID, string strUuid, emTaskStat iStat) { print($"SetTaskItemStat task={iTaskID} item={strUuid} stat={(int)iStat}"); }
        public void SetTaskTotalSize(int iTaskID, long llTotalSize) { print($"SetTaskTotalSize task={iTaskID} size={llTotalSize}"); }
        public void SetTaskItemTotalSize(int iTaskID, string strUuid, long llTotalSize) { print($"SetTaskItemTotalSize task={iTaskID} item={strUuid} size={llTotalSize}"); }
        public void SetTaskCompletedSize(int iTaskID, long llCompletedSize) { print($"SetTaskCompletedSize task={iTaskID} size={llCompletedSize}"); }
        public void SetTaskItemCompletedSize(int iTaskID, string strUuid, long llCompletedSize) { print($"SetTaskItemCompletedSize task={iTaskID} item={strUuid} size={llCompletedSize}"); }
        public void SetTaskResult(int iTaskID, emTaskResult iResult, int iError, string strErrorMsg) { print($"SetTaskResult task={iTaskID} result={(int)iResult} error={iError} msg={strErrorMsg}"); }
        public void SetTaskItemResult(int iTaskID, string strUuid, emTaskResult iResult, int iError, string strErrorMsg) { print($"SetTaskItemResult task={iTaskID} item={strUuid} result={(int)iResult} error={iError} msg={strErrorMsg}"); }
        public void SetTaskAction(int iTaskID, int iActionId) { print($"SetTaskAction task={iTaskID} action={iActionId}"); }
        public void SetTaskItemAction(int iTaskID, int iTaskDevID, int iActionID, emStatus iStatus, int iProgress, int iError) { print($"SetTaskItemAction task={iTaskID} dev={iTaskDevID} action={iActionID} status={(int)iStatus} progress={iProgress} error={iError}"); }
        public void SetTaskItemBackupDetail(int iTaskID, VMBackupMachineDetail vmBackupDetail) { print($"SetTaskItemBackupDetail task={iTaskID} detail={vmBackupDetail}"); }
        public void SetTaskItemBackupMode(int iTaskID, string strUuid, int iNewBackupMode) { print($"SetTaskItemBackupMode task={iTaskID} item={strUuid} mode={iNewBackupMode}"); }
    }
}
