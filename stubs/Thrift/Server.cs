// Stand-in for the old synchronous Apache Thrift C# runtime: the server (TThreadPoolServer), written from the
// runtime's documented shape; each client connection is served until it closes.
using System;
using System.Threading;
using Thrift.Protocol;
using Thrift.Transport;

namespace Thrift.Server
{
    public abstract class TServer
    {
        public delegate void LogDelegate(string str);

        protected TProcessor processor;
        protected TServerTransport serverTransport;
        protected TTransportFactory inputTransportFactory;
        protected TTransportFactory outputTransportFactory;
        protected TProtocolFactory inputProtocolFactory;
        protected TProtocolFactory outputProtocolFactory;
        protected LogDelegate logDelegate;
        protected volatile bool stop;

        protected static void DefaultLogDelegate(string s) { Console.Error.WriteLine(s); }

        protected TServer(TProcessor processor, TServerTransport serverTransport, TTransportFactory transportFactory,
            TProtocolFactory protocolFactory, LogDelegate logDelegate)
        {
            this.processor = processor;
            this.serverTransport = serverTransport;
            inputTransportFactory = outputTransportFactory = transportFactory ?? new TTransportFactory();
            inputProtocolFactory = outputProtocolFactory = protocolFactory ?? new TBinaryProtocol.Factory();
            this.logDelegate = logDelegate ?? DefaultLogDelegate;
        }

        public abstract void Serve();

        public virtual void Stop()
        {
            stop = true;
            serverTransport.Close();
        }

        /// <summary>
        /// Serves one accepted client: calls the processor for each message until the client closes.
        /// </summary>
        protected void ServeClient(TTransport client)
        {
            TTransport inputTransport = null, outputTransport = null;
            try
            {
                inputTransport = inputTransportFactory.GetTransport(client);
                outputTransport = outputTransportFactory.GetTransport(client);
                TProtocol inputProtocol = inputProtocolFactory.GetProtocol(inputTransport);
                TProtocol outputProtocol = outputProtocolFactory.GetProtocol(outputTransport);
                while (!stop && processor.Process(inputProtocol, outputProtocol)) { }
            }
            catch (TTransportException)
            {
                // The client closed the connection.
            }
            catch (Exception x)
            {
                logDelegate("Error: " + x);
            }
            if (inputTransport != null) inputTransport.Close();
            if (outputTransport != null) outputTransport.Close();
        }

        protected TTransport AcceptOrNull()
        {
            try { return serverTransport.Accept(); }
            catch (TTransportException ttx)
            {
                if (!stop) logDelegate(ttx.ToString());
                return null;
            }
        }
    }

    /// <summary>Each client on a thread-pool thread.</summary>
    public class TThreadPoolServer : TServer
    {
        public TThreadPoolServer(TProcessor processor, TServerTransport serverTransport, TTransportFactory transportFactory = null,
            TProtocolFactory protocolFactory = null, LogDelegate logDel = null)
            : base(processor, serverTransport, transportFactory, protocolFactory, logDel) { }

        public override void Serve()
        {
            // A failing Listen throws out of Serve in this stub, whereas the real
            // TThreadPoolServer catches that TTransportException, logs it through the log delegate
            // and returns without serving.
            serverTransport.Listen();
            while (!stop)
            {
                TTransport client = AcceptOrNull();
                if (client != null) ThreadPool.QueueUserWorkItem(_ => ServeClient(client));
            }
        }
    }
}
