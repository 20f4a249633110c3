/*
 * Accepts TCP connections and handles each one on its own task. Each connection's header is read
 * and rewritten into the form the target server expects, and that rewritten start is sent once the
 * target is connected. After that, two PipeAsync tasks copy bytes in each direction, and every
 * direction of every connection draws from the one shared RateLimiter. Stop cancels the token and
 * stops the listener, which ends the accept loop and any waits on the limiter.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace AM.TransferCore
{
    /// <summary>
    /// Relay between a TMClient and a TMServer. Each connection starts with [string ip][int32 port]
    /// of the target server, then a normal request. The client's command 1 (fields without length
    /// prefix) is re-framed as the server's relay command 2 and answered with ready byte 6 (102 when
    /// the server can't be reached); 3, 7 and 17 go on as their relay twins 4, 8 and 18; anything
    /// else as it is. The rest is piped both ways, limited to maxRate Mbps for the whole relay.
    /// </summary>
    public class TMRelay
    {
        private readonly int _port;
        private readonly RateLimiter _rateLimiter;
        private TcpListener _listener;
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();

        public TMRelay(int port, int maxRateMbps)
        {
            _port = port;
            // The cast to long comes before the multiply, so large Mbps values don't overflow int.
            // For example, 100 Mbps becomes 13107200 B/s.
            _rateLimiter = new RateLimiter((long)maxRateMbps * 1024 * 1024 / 8);
        }

        /// <summary>
        /// Accepts connections until Stop is called.
        /// </summary>
        public async Task StartAsync()
        {
            _listener = new TcpListener(IPAddress.Any, _port);
            _listener.Start();
            Logger.Instance.WriteInfo("[Relay]StartAsync", "relay listen on " + _port);
            while (!_cancel.IsCancellationRequested)
            {
                try
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    // The connection is not awaited, so one slow connection doesn't hold up
                    // accepting the next.
                    _ = Task.Run(() => HandleClientAsync(client));
                }
                catch (Exception ex)
                {
                    // Stop makes the pending accept throw. The token check turns that into a
                    // normal exit instead of a logged retry.
                    if (_cancel.IsCancellationRequested)
                    {
                        break;
                    }
                    Logger.Instance.WriteInfo("[Relay]StartAsync", "accept error:" + ex.Message);
                    // The pause keeps a repeating accept error from spinning the loop.
                    await Task.Delay(1000);
                }
            }
        }

        public void Stop()
        {
            _cancel.Cancel();
            _listener?.Stop();
        }

        private async Task HandleClientAsync(TcpClient client)
        {
            // Created before the try so that the using blocks dispose both sockets on every exit
            // path.
            TcpClient server = new TcpClient();
            try
            {
                using (client)
                using (server)
                {
                    var clientStream = client.GetStream();
                    // Bounds the synchronous header reads below. A client that connects but never
                    // sends its header fails here, and the outer catch logs it.
                    clientStream.ReadTimeout = 30000;
                    var reader = new BinaryReader(clientStream);
                    var clientWriter = new BinaryWriter(clientStream);
                    string targetIp = reader.ReadString();
                    int targetPort = reader.ReadInt32();
                    byte command = reader.ReadByte();
                    byte[] head = null;
                    // Each field is read and written back in the same order into a buffer. The
                    // result is the byte 2, then the buffer's length as four bytes in
                    // BitConverter's order, then the buffer. With the strings "a", "b" and "c",
                    // each string takes 2 bytes and the two int64 fields take 16 bytes, so the
                    // packet is 22 bytes and the head is 27.
                    if (command == 1)
                    {
                        using (var ms = new MemoryStream())
                        using (var bw = new BinaryWriter(ms))
                        {
                            bw.Write(reader.ReadString()); // transferId
                            bw.Write(reader.ReadString()); // fileName
                            bw.Write(reader.ReadInt64());  // fileSize
                            bw.Write(reader.ReadString()); // destPath
                            bw.Write(reader.ReadInt64());  // startPosition
                            byte[] packet = ms.ToArray();
                            head = new byte[5 + packet.Length];
                            head[0] = 2;
                            BitConverter.GetBytes(packet.Length).CopyTo(head, 1);
                            packet.CopyTo(head, 5);
                        }
                    }
                    else
                    {
                        // Only the command byte is consumed here; the rest of the request reaches
                        // the server through the upward pipe. For example, 7 becomes 8, while 5
                        // stays 5.
                        head = new byte[] { command == 3 || command == 7 || command == 17 ? (byte)(command + 1) : command };
                    }
                    try
                    {
                        await server.ConnectAsync(targetIp, targetPort);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.WriteInfo("[Relay]HandleClient", string.Format("connect {0}:{1} failed:{2}", targetIp, targetPort, ex.Message));
                        // Only command 1 gets the failure byte. For other commands the client only
                        // sees the connection close.
                        if (command == 1)
                        {
                            clientWriter.Write((byte)102);
                            clientWriter.Flush();
                        }
                        return;
                    }
                    var serverStream = server.GetStream();
                    // The head bypasses the rate limiter and goes out before any piped byte, so
                    // the server sees the request start first.
                    await serverStream.WriteAsync(head, 0, head.Length);
                    if (command == 1)
                    {
                        clientWriter.Write((byte)6);
                        clientWriter.Flush();
                    }
                    // The 30-second limit covered only the header reads; it is reset before the
                    // pipes take over the stream.
                    clientStream.ReadTimeout = Timeout.Infinite;
                    var up = PipeAsync(clientStream, serverStream, server.Client);
                    var down = PipeAsync(serverStream, clientStream, client.Client);
                    // Each pipe half-closes the opposite socket when its source ends. Waiting for
                    // both keeps the sockets open until both directions are done.
                    await Task.WhenAll(up, down);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteInfo("[Relay]HandleClient", ex.Message);
            }
        }

        /// <summary>
        /// Copies until the source ends, then ends the sending side of the other connection.
        /// </summary>
        private async Task PipeAsync(NetworkStream from, NetworkStream to, Socket toSocket)
        {
            byte[] buffer = new byte[TransferConstants.MaxRelayLength];
            try
            {
                int read;
                while ((read = await from.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    // Cancellation from Stop throws here and is caught below, which ends this
                    // copy.
                    await _rateLimiter.WaitForTokensAsync(read, _cancel.Token);
                    await to.WriteAsync(buffer, 0, read);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    // Sending-side shutdown tells the peer that no more data follows. Errors on a
                    // socket that is already closed are ignored.
                    toSocket.Shutdown(SocketShutdown.Send);
                }
                catch
                {
                }
            }
        }
    }
}
