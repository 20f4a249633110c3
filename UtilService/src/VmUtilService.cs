using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using RPC.VM;
using Thrift;
using Thrift.Server;
using Thrift.Transport;

namespace UtilService
{
    /// <summary>
    /// The service that serves RpcVMWareOperator with VmESXiHandler: a thread-pool Thrift server with framed
    /// transport and binary protocol, the service multiplexed by its name, on the port of the setting Listener.
    /// </summary>
    public partial class VmUtilService : ServiceBase
    {
        TServer server;
        int port = 9088;

        public VmUtilService()
        {
            this.ServiceName = "UtilService";
        }

        public void Start(string[] args)
        {
            this.OnStart(args);
        }

        protected override void OnStart(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // vCenter and ESXi answer HTTPS with their own self-signed certificates (the datastore file
            // downloads and uploads of the operators), so the service takes them as they are.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;

            string getport = System.Configuration.ConfigurationManager.AppSettings.Get("Listener");
            if (!string.IsNullOrEmpty(getport))
            {
                // An unparsable or zero port falls back to the default.
                if (!int.TryParse(getport, out port) || port == 0)
                {
                    port = 9088;
                }
            }

            TMultiplexedProcessor processor = new TMultiplexedProcessor();
            processor.RegisterProcessor("RpcVMWareOperator", new RpcVMWareOperator.Processor(new VmESXiHandler()));
            TServerSocket socket = new TServerSocket(new TcpListener(IPAddress.Loopback, port));
            // Listening starts here, so the service is reachable when OnStart returns.
            socket.Listen();
            server = new TThreadPoolServer(processor, socket, new TFramedTransport.Factory());
            new Thread(server.Serve) { IsBackground = true }.Start();
            VMM65.CLog.WriteLine("UtilService listening on 127.0.0.1:" + port);
        }

        protected override void OnStop()
        {
            try
            {
                server?.Stop();
            }
            catch (Exception ex)
            {
                VMM65.CLog.WriteLine("stop service ex:" + ex.Message);
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            VMM65.CLog.WriteLine("unhandled exception:" + e.ExceptionObject);
        }
    }
}
