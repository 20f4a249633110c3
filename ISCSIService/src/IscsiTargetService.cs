/*
 * Runs the iSCSI service. OnStart first starts the iSCSI server on IscsiPort and fails the start
 * if that reports an error. It then serves the Thrift multiplexed processor and the HTTP admin
 * listener, each on a background thread. OnStop stops the RPC server and the listener, then calls
 * ISCSIMoniter.Stop in every case.
 */
using System;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using RPC.VM;
using Thrift;
using Thrift.Server;
using Thrift.Transport;

namespace ISCSIService
{
    /// <summary>
    /// The service: the iSCSI target server with its saved targets, RpcIscsiService on ISCSIRpcPort and the HTTP
    /// listener of the RemoveSession admin path.
    /// </summary>
    public class IscsiTargetService : ServiceBase
    {
        private TServer rpcServer = null;
        private HttpListener httpListener = null;

        public IscsiTargetService()
        {
            this.ServiceName = "ACBISCSIService";
        }

        protected override void OnStart(string[] args)
        {
            // Only logs the exception; the process still ends as the runtime decides.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            string err = ISCSIMoniter.StartISCSIServer(ACBISCSI.IscsiPort);
            if (!string.IsNullOrEmpty(err))
            {
                Program.OnLogEntry("start", err);
                // Throwing aborts OnStart, so neither the RPC server nor the HTTP listener is
                // started.
                throw new Exception(err);
            }
            Program.OnLogEntry("start", "service startup, iSCSI port:" + ACBISCSI.IscsiPort + ", rpc port:" + ACBISCSI.IscsiRpcPort);

            TMultiplexedProcessor processor = new TMultiplexedProcessor();
            processor.RegisterProcessor("RpcIscsiService", new RpcIscsiService.Processor(new RpcIscsiServiceHandler()));
            // Clients must open a framed transport and use the multiplex name "RpcIscsiService",
            // as RemoveIscsi does.
            rpcServer = new TThreadPoolServer(processor, new TServerSocket(ACBISCSI.IscsiRpcPort), new TFramedTransport.Factory());
            // Serve blocks, so it runs on its own thread. IsBackground keeps that thread from
            // holding the process open.
            new Thread(() =>
            {
                try
                {
                    rpcServer.Serve();
                }
                catch (Exception ex)
                {
                    // An exception from Serve is logged, and the thread ends.
                    Program.OnLogEntry("rpc", "serve ex:" + ex.Message);
                }
            }) { IsBackground = true }.Start();

            httpListener = new HttpListener();
            httpListener.Prefixes.Add(ACBISCSI.AdminPrefix);
            httpListener.Start();
            new Thread(ServeHttp) { IsBackground = true }.Start();
        }

        protected override void OnStop()
        {
            try
            {
                if (rpcServer != null)
                {
                    rpcServer.Stop();
                }
                if (httpListener != null)
                {
                    httpListener.Stop();
                }
            }
            catch (Exception e)
            {
                Program.OnLogEntry("stopService", "stop service ex:" + e.Message);
            }
            // Placed outside the try, so it runs even when stopping the RPC server or the listener
            // threw.
            ISCSIMoniter.Stop();
        }

        /// <summary>
        /// Answers &lt;AdminPrefix&gt;RemoveSession?sessionid=..&amp;targetiqn=.. with the page RemoveSession returns.
        /// </summary>
        private void ServeHttp()
        {
            while (httpListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext blocks until a request arrives. Once the listener is stopped it
                    // throws, and the return ends this thread.
                    context = httpListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    string html = null;
                    if (context.Request.Url.AbsolutePath.TrimEnd('/').EndsWith("/RemoveSession", StringComparison.OrdinalIgnoreCase))
                    {
                        html = ISCSIMoniter.RemoveSession(context.Request, context.Request.QueryString);
                    }
                    // An unmatched path, or null from RemoveSession, gets status 404 and the
                    // fallback page.
                    context.Response.StatusCode = html == null ? 404 : 200;
                    byte[] body = Encoding.UTF8.GetBytes(html ?? "<html><body><h1>Not found.</h1></body></html>");
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (Exception ex)
                {
                    // An error in one request is logged, and the loop goes on to the next request.
                    Program.OnLogEntry("http", "request ex:" + ex.Message);
                }
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Program.OnLogEntry("unhandleEx", e.ExceptionObject.ToString());
        }
    }
}
