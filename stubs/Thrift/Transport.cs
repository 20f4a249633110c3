// Stand-in for the old synchronous Apache Thrift C# runtime: transports (TSocket, TFramedTransport, TServerSocket),
// written from the repo's call sites and the Thrift framed transport spec (i32 big-endian frame length + frame).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Thrift.Transport
{
    public class TTransportException : TException
    {
        public enum ExceptionType { Unknown, NotOpen, AlreadyOpen, TimedOut, EndOfFile, Interrupted }

        protected ExceptionType type;

        public TTransportException() { }
        public TTransportException(ExceptionType type) { this.type = type; }
        public TTransportException(ExceptionType type, string message) : base(message) { this.type = type; }
        public TTransportException(string message) : base(message) { }

        public ExceptionType Type { get { return type; } }
    }

    public abstract class TTransport : IDisposable
    {
        public abstract bool IsOpen { get; }
        public abstract void Open();
        public abstract void Close();
        public abstract int Read(byte[] buf, int off, int len);
        public abstract void Write(byte[] buf, int off, int len);
        public virtual void Flush() { }

        public int ReadAll(byte[] buf, int off, int len)
        {
            int got = 0;
            while (got < len)
            {
                int ret = Read(buf, off + got, len - got);
                if (ret <= 0)
                    throw new TTransportException(TTransportException.ExceptionType.EndOfFile,
                        "Cannot read, Remote side has closed");
                got += ret;
            }
            return got;
        }

        public void Dispose() { Dispose(true); }
        protected abstract void Dispose(bool disposing);
    }

    public class TTransportFactory
    {
        public virtual TTransport GetTransport(TTransport trans) { return trans; }
    }

    /// <summary>
    /// A transport over a stream pair; TSocket fills the streams once connected.
    /// </summary>
    public class TStreamTransport : TTransport
    {
        protected Stream inputStream;
        protected Stream outputStream;

        public override bool IsOpen { get { return true; } }
        public override void Open() { }

        public override void Close()
        {
            if (inputStream != null) { inputStream.Close(); inputStream = null; }
            if (outputStream != null) { outputStream.Close(); outputStream = null; }
        }

        public override int Read(byte[] buf, int off, int len)
        {
            if (inputStream == null)
                throw new TTransportException(TTransportException.ExceptionType.NotOpen, "Cannot read from null inputstream");
            try { return inputStream.Read(buf, off, len); }
            catch (IOException x) { throw new TTransportException(TTransportException.ExceptionType.Unknown, x.Message); }
        }

        public override void Write(byte[] buf, int off, int len)
        {
            if (outputStream == null)
                throw new TTransportException(TTransportException.ExceptionType.NotOpen, "Cannot write to null outputstream");
            try { outputStream.Write(buf, off, len); }
            catch (IOException x) { throw new TTransportException(TTransportException.ExceptionType.Unknown, x.Message); }
        }

        public override void Flush()
        {
            if (outputStream == null)
                throw new TTransportException(TTransportException.ExceptionType.NotOpen, "Cannot flush null outputstream");
            try { outputStream.Flush(); }
            catch (IOException x) { throw new TTransportException(TTransportException.ExceptionType.Unknown, x.Message); }
        }

        protected override void Dispose(bool disposing) { if (disposing) Close(); }
    }

    public class TSocket : TStreamTransport
    {
        private TcpClient client;
        private string host;
        private int port;
        private int timeout;

        public TSocket(TcpClient client)
        {
            this.client = client;
            if (IsOpen)
            {
                inputStream = client.GetStream();
                outputStream = client.GetStream();
            }
        }

        public TSocket(string host, int port) : this(host, port, 0) { }

        public TSocket(string host, int port, int timeout)
        {
            this.host = host;
            this.port = port;
            this.timeout = timeout;
        }

        public int Timeout
        {
            set { timeout = value; if (client != null) client.ReceiveTimeout = client.SendTimeout = value; }
        }

        public TcpClient TcpClient { get { return client; } }
        public string Host { get { return host; } }
        public int Port { get { return port; } }

        public override bool IsOpen { get { return client != null && client.Client != null && client.Connected; } }

        public override void Open()
        {
            if (IsOpen) throw new TTransportException(TTransportException.ExceptionType.AlreadyOpen, "Socket already connected");
            if (string.IsNullOrEmpty(host)) throw new TTransportException(TTransportException.ExceptionType.NotOpen, "Cannot open null host");
            if (port <= 0) throw new TTransportException(TTransportException.ExceptionType.NotOpen, "Cannot open without port");
            client = new TcpClient();
            client.ReceiveTimeout = client.SendTimeout = timeout;
            try
            {
                if (timeout > 0)
                {
                    IAsyncResult ar = client.BeginConnect(host, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(timeout))
                    {
                        client.Close();
                        throw new TTransportException(TTransportException.ExceptionType.TimedOut, "Connect timed out");
                    }
                    client.EndConnect(ar);
                }
                else
                {
                    client.Connect(host, port);
                }
            }
            catch (SocketException x)
            {
                client.Close();
                client = null;
                throw new TTransportException(TTransportException.ExceptionType.NotOpen, x.Message);
            }
            inputStream = client.GetStream();
            outputStream = client.GetStream();
        }

        public override void Close()
        {
            base.Close();
            if (client != null) { client.Close(); client = null; }
        }
    }

    /// <summary>
    /// Each Flush sends the buffered bytes as one frame: i32 big-endian length, then the bytes. Reads take one
    /// whole frame at a time.
    /// </summary>
    public class TFramedTransport : TTransport
    {
        private readonly TTransport transport;
        private readonly MemoryStream writeBuffer = new MemoryStream(1024);
        private MemoryStream readBuffer = new MemoryStream(0);
        private readonly byte[] headerBuf = new byte[4];

        public class Factory : TTransportFactory
        {
            public override TTransport GetTransport(TTransport trans) { return new TFramedTransport(trans); }
        }

        public TFramedTransport(TTransport transport)
        {
            if (transport == null) throw new ArgumentNullException("transport");
            this.transport = transport;
        }

        public override bool IsOpen { get { return transport.IsOpen; } }
        public override void Open() { transport.Open(); }
        public override void Close() { transport.Close(); }

        public override int Read(byte[] buf, int off, int len)
        {
            int got = readBuffer.Read(buf, off, len);
            if (got > 0) return got;
            ReadFrame();
            return readBuffer.Read(buf, off, len);
        }

        private void ReadFrame()
        {
            transport.ReadAll(headerBuf, 0, 4);
            int size = (headerBuf[0] << 24) | (headerBuf[1] << 16) | (headerBuf[2] << 8) | headerBuf[3];
            if (size < 0) throw new TTransportException(TTransportException.ExceptionType.Unknown, "Read a negative frame size (" + size + ")");
            byte[] frame = new byte[size];
            transport.ReadAll(frame, 0, size);
            readBuffer = new MemoryStream(frame, false);
        }

        public override void Write(byte[] buf, int off, int len) { writeBuffer.Write(buf, off, len); }

        public override void Flush()
        {
            byte[] buf = writeBuffer.GetBuffer();
            int len = (int)writeBuffer.Length;
            writeBuffer.SetLength(0);
            headerBuf[0] = (byte)(len >> 24);
            headerBuf[1] = (byte)(len >> 16);
            headerBuf[2] = (byte)(len >> 8);
            headerBuf[3] = (byte)len;
            transport.Write(headerBuf, 0, 4);
            transport.Write(buf, 0, len);
            transport.Flush();
        }

        protected override void Dispose(bool disposing) { if (disposing) transport.Dispose(); }
    }

    public abstract class TServerTransport
    {
        public abstract void Listen();
        public abstract void Close();
        protected abstract TTransport AcceptImpl();

        public TTransport Accept()
        {
            TTransport transport = AcceptImpl();
            if (transport == null) throw new TTransportException("accept() may not return NULL");
            return transport;
        }
    }

    /// <summary>
    /// Listens on a TCP port (all addresses, or the given one) and hands out one TSocket per accepted client.
    /// </summary>
    public class TServerSocket : TServerTransport
    {
        private TcpListener server;
        private readonly int clientTimeout;

        public TServerSocket(int port) : this(port, 0) { }

        public TServerSocket(int port, int clientTimeout) : this(new TcpListener(IPAddress.Any, port), clientTimeout) { }

        public TServerSocket(TcpListener listener, int clientTimeout = 0)
        {
            server = listener;
            this.clientTimeout = clientTimeout;
        }

        /// <summary>The port actually bound (useful when 0 was asked for).</summary>
        public int Port { get { return ((IPEndPoint)server.LocalEndpoint).Port; } }

        public override void Listen()
        {
            try { server.Start(); }
            catch (SocketException sx) { throw new TTransportException("Could not accept on listening socket: " + sx.Message); }
        }

        protected override TTransport AcceptImpl()
        {
            if (server == null) throw new TTransportException(TTransportException.ExceptionType.NotOpen, "No underlying server socket.");
            try
            {
                TcpClient client = server.AcceptTcpClient();
                client.ReceiveTimeout = client.SendTimeout = clientTimeout;
                return new TSocket(client);
            }
            catch (Exception ex) when (!(ex is System.Threading.ThreadAbortException))
            {
                throw new TTransportException(ex.ToString());
            }
        }

        public override void Close()
        {
            if (server != null)
            {
                try { server.Stop(); }
                catch (Exception ex) { throw new TTransportException("WARNING: Could not close server socket: " + ex); }
                server = null;
            }
        }
    }
}

namespace Thrift.Transport.Client
{
    /// <summary>
    /// The newer runtime's name for TSocket; VMM65 imports this namespace.
    /// </summary>
    public class TSocketTransport : TSocket
    {
        /// <summary>
        /// Unlike the newer runtime's TSocketTransport, whose members are async (OpenAsync,
        /// ReadAsync, FlushAsync), this one keeps TSocket's synchronous Open, Read, Write and
        /// Flush, and takes no timeout or configuration argument.
        /// </summary>
        public TSocketTransport(string host, int port) : base(host, port) { }
    }
}
