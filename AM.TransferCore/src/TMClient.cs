/*
 * Sends commands and files to a peer over TCP, either straight to the target's port or through a
 * relay server. Every message goes through a BinaryWriter: strings carry a length prefix, and
 * numbers are fixed-width little-endian values. On the relay path each connection first writes the
 * target IP and port, then the same command bytes as a direct call. SendCommand and SendFileAsync
 * try the direct path first and fall back to the relay when it fails. Large files are split into
 * parts, each with its own connection and FileStream. The part tasks share a ConcurrentDictionary
 * of TaskChuck records (Status, Progress, Position, RetryTimes, Message) with monitor tasks, which
 * report progress through ProcessNotify and restart failed parts. An empty string means success
 * everywhere here; failures are strings starting with "Error:" or "Code:".
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AM.TransferCore
{
    /// <summary>
    /// Holds one target port, one relay endpoint and the rate limiter fields; SendFileAsync builds
    /// a new limiter for each send and disposes it once that send returns.
    /// </summary>
    public class TMClient
    {
        /// <summary>
        /// Port the target listens on: used for direct connects and also written to the relay so it
        /// knows which port to forward to; 12345 unless the constructor gets a positive value.
        /// </summary>
        int Port = 12345;
        /// <summary>
        /// Port of the relay server itself, kept separate from Port because both are needed on
        /// every relayed connection.
        /// </summary>
        int _relayPort = 12346;
        string _relayServer;
        string _nodeId;
        RateLimiter _singleRateLimiter; //直连
        /// <summary>
        /// Created for multi-part direct sends at half of MaxRateMbps.
        /// </summary>
        RateLimiter _rateLimiter;    // 直接传输速率限制器
        /// <summary>
        /// Created for multi-part relay sends; SendThreadViaRelaySimpleAsync waits on it before
        /// each chunk and adjusts its rate, so it must exist before any relay part task runs.
        /// </summary>
        RateLimiter _relayRateLimiter; // 中继传输速率限制器
        /// <summary>
        /// Converted to bytes per second as Mbps * 1024 * 1024 / 8, so 200 gives 26,214,400
        /// bytes/s.
        /// </summary>
        long MaxRateMbps = 200;    // 最大传输速率（Mbps）
        /// <summary>
        /// Converted the same way: 100 gives 13,107,200 bytes/s, of which a quarter is used for
        /// relay parts.
        /// </summary>
        long MaxRelayRateMbps = 100; // 中继传输速率（Mbps）
        /// <summary>
        /// Size of the read buffer for direct sends and direct part sends, in bytes; set once in
        /// the constructor and used for every later allocation.
        /// </summary>
        long bufferSize;
        /// <summary>
        /// Raised with a null sender and a percentage; it runs synchronously on the thread doing
        /// the send or monitoring, so a slow handler slows that loop.
        /// </summary>
        public event EventHandler<SendFileProgrssEventArgs> ProcessNotify;

        /// <summary>
        /// Zero or negative port arguments keep the defaults; nodeId is only stored, and a null
        /// relayServer turns off every relay fallback.
        /// </summary>
        public TMClient(string nodeId = null, string relayServer = null, int _port = 0, int relayPort = 0)
        {
            _nodeId = nodeId;
            _relayServer = relayServer;
            if (_port > 0)
            {
                Port = _port;
            }
            if (relayPort > 0)
            {
                _relayPort = relayPort;
            }
            // Reads the TransferBuffer key from the application's appSettings; the key may be
            // absent, which leaves strBufSize null.
            string strBufSize = System.Configuration.ConfigurationSettings.AppSettings.Get("TransferBuffer");
            if (!string.IsNullOrEmpty(strBufSize))
            {
                // A value that is not a whole number falls back to 4 MiB (4,194,304 bytes).
                if (!long.TryParse(strBufSize, out bufferSize))
                {
                    bufferSize = 1024 * 1024 * 4;
                }
            }
            // Covers both a missing key (the field is still 0) and a configured "0", so the buffer
            // length is never 0 here.
            if (bufferSize == 0)
            {
                bufferSize = 1024 * 1024 * 4;
            }
        }

        /// <summary>
        /// 发送命令到服务端（自动选择直连或中继）
        /// </summary>
        public async Task<string> SendCommand(string targetServerIp, byte command, string content)
        {
            // The direct reply is accepted only when it is non-empty and starts with neither
            // "Error:" nor "Code:"; an empty reply counts as a failure too.
            string ret = await SendCommandAsync(targetServerIp, command, content);
            if (!string.IsNullOrEmpty(ret))
            {
                if (!ret.StartsWith("Error:") && !ret.StartsWith("Code:"))
                {
                    return ret;
                }
            }
            // Without a relay the direct failure text goes back unchanged, e.g.
            // "Code:4128:<connect error>".
            if (string.IsNullOrEmpty(_relayServer))
            {
                return ret;
            }
            // The relay answer is returned as it is, success or failure; the direct error is
            // dropped.
            return await SendCommandAsync(targetServerIp, command, content, true);
        }
        /// <summary>
        /// 发送命令到服务端（自动选择直连或中继）
        /// </summary>
        async Task<string> SendCommandAsync(string targetServerIp, byte command, string content, bool isRaly = false)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    // Up to five connect attempts one second apart. The fifth failure returns
                    // "Code:" with 4129 on the relay path or 4128 on the direct one, plus the last
                    // exception message. The return happens when retrytimes reaches 5, so the
                    // while test never ends the loop by itself.
                    int retrytimes = 0;
                    do
                    {
                        string ex = "";
                        try
                        {
                            // The same isRaly flag picks both host and port, so a relay call
                            // connects to _relayServer:_relayPort and a direct call to
                            // targetServerIp:Port.
                            await client.ConnectAsync(isRaly ? _relayServer : targetServerIp, isRaly ? _relayPort : Port);
                            break;
                        }
                        catch (Exception tre)
                        {
                            ex = tre.Message;
                        }
                        retrytimes++;
                        if (retrytimes >= 5)
                        {
                            return $"Code:{(isRaly ? 4129 : 4128)}:{ex}";
                        }
                        System.Threading.Thread.Sleep(1000);
                    }
                    while (retrytimes <= 5);
                    using (var stream = client.GetStream())
                    using (var writer = new BinaryWriter(stream))
                    using (var reader = new BinaryReader(stream))
                    {
                        byte[] senddata = null;
                        // The payload is built in its own buffer first so its byte count can be
                        // sent ahead of it. BinaryWriter.Write(string) puts a 7-bit-encoded length
                        // before the UTF-8 bytes, so "abc" becomes 4 bytes.
                        using (MemoryStream contentMs = new MemoryStream())
                        {
                            using (BinaryWriter bwContent = new BinaryWriter(contentMs))
                            {
                                bwContent.Write(content);
                                senddata = contentMs.ToArray();
                            }
                        }
                        // The relay reads this prefix to learn where to forward; the rest of the
                        // stream is the same as a direct call.
                        if (isRaly)
                        {
                            writer.Write(targetServerIp);
                            writer.Write(Port);
                            writer.Flush();
                        }
                        // 发送命令
                        writer.Write((byte)7);
                        writer.Flush();
                        // The length goes as a 4-byte little-endian int32 so the receiver knows
                        // how many payload bytes follow.
                        writer.Write(senddata.Length);
                        writer.Flush();
                        writer.Write(senddata);
                        writer.Flush();
                        // No receive timeout is set on this connection, so this waits until the
                        // peer answers or closes; a close raises EndOfStreamException, which the
                        // outer catch turns into an "Error:" string.
                        var result = reader.ReadByte();
                        if (result == 9 || result == 16)
                        {
                            int contentSize = reader.ReadInt32();
                            // Accepted sizes are 1 byte to 10 MiB (10,485,760); 0, negative or
                            // larger values throw, which ends up as "Error:Data packet size is
                            // invalid: n".
                            if (contentSize <= 0 || contentSize > 10 * 1024 * 1024)
                            {
                                throw new Exception(string.Format("Data packet size is invalid: {0}", contentSize));
                            }
                            // ReadBytes returns fewer bytes only when the stream ends first; the
                            // length check turns that short read into an error instead of a
                            // cut-off string.
                            byte[] contentData = reader.ReadBytes(contentSize);
                            if (contentData.Length != contentSize)
                            {
                                throw new Exception(string.Format("Return data packet is inCompleted，expect: {0}，Actrual: {1}", contentSize, contentData.Length));
                            }
                            using (MemoryStream resultms = new MemoryStream(contentData))
                            {
                                using (BinaryReader resultBr = new BinaryReader(resultms))
                                {
                                    // The reply payload holds one length-prefixed string, decoded
                                    // the same way the request content was encoded.
                                    string ret = resultBr.ReadString();
                                    return ret;
                                }
                            }
                        }
                    }
                    // Reached when the reply byte is neither 9 nor 16; the "Error:" prefix makes
                    // SendCommand try the relay.
                    return "Error:Nothing is return.";
                }
            }
            catch (Exception ex)
            {
                // No exception leaves this method; callers tell failure from success only by the
                // "Error:" or "Code:" prefix.
                return "Error:" + ex.Message;
            }
        }
        /// <summary>
        /// 高性能文件传输（自动选择直连或中继）
        /// </summary>
        public async Task<string> SendFileAsync(SendFileRequest request, bool forceRelay = false)
        {
            // The path is checked before anything else, so a missing file returns at once and
            // touches neither the network nor request.
            if (!System.IO.File.Exists(request.FilePath))
            {
                return "Error:File not exist.";
            }
            System.IO.FileInfo fi = new System.IO.FileInfo(request.FilePath);
            // request.Length is overwritten from disk, so any value the caller set is replaced; it
            // is sent to the server and sets the part boundaries.
            request.Length = fi.Length;
            if (request.Length == 0)
            {
                // When FileInfo reports 0 bytes, the size is asked of
                // TransferDiskHelper.GetFileSize instead.
                request.Length = TransferDiskHelper.GetFileSize(request.FilePath);
            }
            if (string.IsNullOrEmpty(request.TransferID))
            {
                // The generated ID is written back into request, so the caller can read it
                // afterwards; every command of this transfer sends it.
                request.TransferID = Guid.NewGuid().ToString();
            }
            string directRet = "";
            if (!forceRelay)
            {
                // 小文件直接传输
                if (request.Length <= 1024 * 1024 * 1024 || request.ThreadCount == 1)//1gb
                {
                    // 小文件使用全部带宽
                    long maxBytesPerSecond = MaxRateMbps * 1024 * 1024 / 8;
                    // Files of at most 1 GiB (1,073,741,824 bytes), or any file when ThreadCount
                    // is 1, go over one connection. The limiter is disposed after the await;
                    // SendFileAsyncDirect catches its own exceptions, so Dispose is always
                    // reached.
                    _singleRateLimiter = new RateLimiter(maxBytesPerSecond);
                    directRet = await SendFileAsyncDirect(request);
                    _singleRateLimiter.Dispose();
                }
                else
                {
                    // 大文件使用较低速率的多线程
                    long maxBytesPerSecond = MaxRateMbps * 1024 * 1024 / 8;
                    // Larger files with more than one thread use the multi-part path with half the
                    // rate, 13,107,200 bytes/s.
                    _rateLimiter = new RateLimiter(maxBytesPerSecond / 2);
                    directRet = await SendFileDirectMultiAsync(request);
                    _rateLimiter.Dispose();
                }
                // A direct success returns "" and the relay is never tried.
                if (string.IsNullOrEmpty(directRet))
                {
                    return "";
                }
                // With no relay, or a relay on the loopback address, the direct error is returned
                // as the final result.
                if (string.IsNullOrEmpty(_relayServer) || _relayServer == "localhost" || _relayServer == "127.0.0.1")
                {
                    return directRet;
                }
            }
            // A cancelled request does not fall back; with forceRelay this returns "" because
            // directRet was never set.
            if (request.IsCancel == 1)
            {
                return directRet;
            }
            string relayres = "";

            // The relay path uses its own size split: up to 1 GiB goes over one relay connection,
            // larger files in parts.
            if (request.Length <= 1024 * 1024 * 1024)
            {
                //小文件走中继-点对点
                relayres = await SendViaRelayAsync(request);
            }
            else//大文件走中继
            {
                // Overwrites the caller's ThreadCount, so after return request shows 2 for large
                // relayed files.
                request.ThreadCount = 2;
                // 中继模式使用更低的速率限制
                long maxRelayBytesPerSecond = MaxRelayRateMbps * 1024 * 1024 / 8;
                // Starts the relay limiter at a quarter of 13,107,200, i.e. 3,276,800 bytes/s;
                // part sends may later raise or lower this rate.
                _relayRateLimiter = new RateLimiter(maxRelayBytesPerSecond / 4);
                relayres = await SendViaRelayMultiAsync(request);
                _relayRateLimiter.Dispose();
            }
            if (string.IsNullOrEmpty(relayres))
            {
                return "";
            }
            // Both failures are joined with a space; with forceRelay directRet is "", so the
            // result starts with a space, e.g. " Error:Send file Ex via relay:...".
            return directRet + " " + relayres;
        }

        /// <summary>
        /// 直接传输文件 - 小文件单线程优化
        /// </summary>
        async Task<string> SendFileAsyncDirect(SendFileRequest request)
        {
            // One connection: byte 1, an int32 length, then a payload of TransferID, FileName,
            // Length (int64) and DestPath. The server answers with an int64 offset to resume from,
            // and the file is streamed from there. No reply is read after the data, so success
            // means every write completed.
            try
            {
                using (var client = new TcpClient())
                {
                    // No send or receive timeouts are set here, unlike the multi-part path.
                    await client.ConnectAsync(request.TargetServerIP, this.Port);

                    using (var stream = client.GetStream())
                    using (var writer = new BinaryWriter(stream))
                    using (var reader = new BinaryReader(stream))
                    using (var fileStream = new FileStream(request.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        byte[] senddata = null;

                        using (MemoryStream contentMs = new MemoryStream())
                        {
                            using (BinaryWriter bwContent = new BinaryWriter(contentMs))
                            {
                                bwContent.Write(request.TransferID);
                                bwContent.Write(request.FileName);
                                bwContent.Write(request.Length);
                                bwContent.Write(request.DestPath);
                                senddata = contentMs.ToArray();
                            }
                        }
                        // 发送命令
                        writer.Write((byte)1);
                        writer.Flush();
                        writer.Write(senddata.Length);
                        writer.Flush();
                        writer.Write(senddata);
                        writer.Flush();
                        // 接收续传位置
                        long startPosition = reader.ReadInt64();

                        // 定位文件流
                        if (startPosition > 0)
                        {
                            // An offset of 0 leaves the stream at the start; an offset at or past
                            // the end makes the first read return 0, so no data is sent and "" is
                            // returned.
                            fileStream.Seek(startPosition, SeekOrigin.Begin);
                        }
                        // 发送文件数据
                        await SendFileDataAsync(fileStream, writer, request.Length, startPosition, request);
                        // Returning disposes the reader, writer, stream and client in reverse
                        // order, which closes the socket right after the last flush.
                        return "";
                    }
                }
            }
            catch (Exception ex)
            {
                return "Error:SendFile ex:" + ex.Message;
            }
        }
        /// <summary>
        /// 发送文件数据（优化大文件传输）
        /// </summary>
        async Task SendFileDataAsync(FileStream fileStream, BinaryWriter writer, long fileSize, long startPosition, SendFileRequest request)
        {
            // Reads to the file's current end, not to fileSize, so bytes added after the size was
            // taken are sent as well. Every chunk goes raw with no framing; the receiver knows the
            // size from the header.
            byte[] buffer = new byte[bufferSize];
            long totalSent = startPosition;
            // Progress is (totalSent + CurrentLength) / progressSize * 100. With ProgressLength 10
            // MiB, CurrentLength 4 MiB and 1 MiB sent, it reports 50. When ProgressLength is 0 or
            // less, the file size is used instead.
            long progressSize = request.ProgressLength > 0 ? request.ProgressLength : fileSize;
            double lastReportPer = 0;
            int bytesRead;

            while ((bytesRead = await fileStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                writer.Write(buffer, 0, bytesRead);
                totalSent += bytesRead;
                // The cancel flag is read only after a chunk has been written, so that chunk is
                // always sent; stopping early still ends in "" from the caller.
                if (request.IsCancel == 1)
                {
                    break;
                }
                //每1MB报告一次进度
                if (totalSent % (1024 * 1024) == 0 || totalSent == fileSize)
                {
                    // Reports come only when totalSent is a whole number of MiB or equals
                    // fileSize. From offset 0 with a 4 MiB buffer every full chunk qualifies; from
                    // offset 524,288, totalSent becomes 4,718,592 (4.5 MiB) and only the final
                    // count matches.
                    double progress = ((double)(totalSent + request.CurrentLength) / progressSize) * 100;
                    // Skips a report when the percentage has not changed since the last one.
                    if (progress != lastReportPer)
                    {
                        lastReportPer = progress;
                        if (ProcessNotify != null)
                        {
                            SendFileProgrssEventArgs progargs = new SendFileProgrssEventArgs(request.TransferID, lastReportPer);
                            ProcessNotify(null, progargs);
                        }
                    }
                }
            }
            // Flushes anything buffered before the caller disposes the writer and closes the
            // connection.
            writer.Flush();
        }
        /// <summary>
        /// 通过中继传输文件
        /// </summary>
        async Task<string> SendViaRelayAsync(SendFileRequest request)
        {
            // Uses two relay connections. The first sends byte 5 and TransferID and reads an int64
            // resume offset. The second sends byte 1 with the file fields and that offset as
            // separate values (not a length-prefixed payload), then waits for one reply byte
            // before streaming.
            try
            {
                long startPosition = 0;
                using (var client = new TcpClient())
                {
                    await client.ConnectAsync(_relayServer, _relayPort);
                    using (var stream = client.GetStream())
                    using (var writer = new BinaryWriter(stream))
                    using (var reader = new BinaryReader(stream))
                    {
                        // Every relay connection begins with the target IP and Port, so the relay
                        // can reach the server on the caller's behalf.
                        writer.Write(request.TargetServerIP);
                        writer.Write(Port);
                        writer.Flush();
                        writer.Write((byte)5);
                        writer.Write(request.TransferID);
                        writer.Flush();
                        // The offset is kept for the second connection; the first one closes when
                        // its using block ends.
                        startPosition = reader.ReadInt64();
                    }
                }
                using (var client = new TcpClient())
                {
                    await client.ConnectAsync(_relayServer, _relayPort);

                    using (var stream = client.GetStream())
                    using (var writer = new BinaryWriter(stream))
                    using (var reader = new BinaryReader(stream))
                    using (var fileStream = new FileStream(request.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        writer.Write(request.TargetServerIP);
                        writer.Write(Port);
                        writer.Flush();
                        writer.Write((byte)1);
                        writer.Write(request.TransferID);
                        writer.Write(request.FileName);
                        writer.Write(request.Length);
                        writer.Write(request.DestPath);
                        writer.Write(startPosition);
                        writer.Flush();
                        // 等待准备就绪
                        byte prepareResult = reader.ReadByte();
                        if (prepareResult == 6)
                        {
                            // Seeks even for offset 0, so the stream is positioned before any data
                            // goes out.
                            fileStream.Seek(startPosition, SeekOrigin.Begin);
                            await SendFileDataThroughRelay(fileStream, writer, request.Length, startPosition, request);
                        }
                        else if (prepareResult == 102)
                        {
                            return $"Error:Transfer id not found";
                        }
                        else
                        {
                            return String.Format("Error:Relay response error: 0x{0:X2}", prepareResult);
                        }

                        // Waits one second after the last flush before the using blocks dispose
                        // the connection.
                        await Task.Delay(1000);
                        return "";
                    }
                }

            }
            catch (Exception ex)
            {
                // Exceptions on either connection end up here, so this method never throws.
                return "Error:Send file Ex via relay:" + ex.Message;
            }
        }

        /// <summary>
        /// Same loop as SendFileDataAsync but with a fixed 4 MiB buffer, no cancel check and no
        /// rate limiting. Progress uses the same formula: with ProgressLength 0 and a 6 MiB file
        /// sent from 0, reports fall at 4 MiB (66.67) and at the end (100).
        /// </summary>
        async Task SendFileDataThroughRelay(FileStream fileStream, BinaryWriter writer, long fileSize, long startPosition, SendFileRequest request)
        {
            byte[] buffer = new byte[1024 * 1024 * 4];
            long totalSent = startPosition;
            long progressSize = request.ProgressLength > 0 ? request.ProgressLength : fileSize;
            double lastReportPer = 0;
            int bytesRead;
            while ((bytesRead = await fileStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                writer.Write(buffer, 0, bytesRead);
                totalSent += bytesRead;
                if (totalSent % (1024 * 1024) == 0 || totalSent == fileSize)
                {
                    double progress = ((double)(totalSent + request.CurrentLength) / progressSize) * 100;
                    if (progress != lastReportPer)
                    {
                        lastReportPer = progress;
                        if (ProcessNotify != null)
                        {
                            SendFileProgrssEventArgs progargs = new SendFileProgrssEventArgs(request.TransferID, lastReportPer);
                            ProcessNotify(null, progargs);
                        }
                    }
                }
            }
            writer.Flush();
        }

        /// <summary>
        /// 多线程直接传输大文件
        /// </summary>
        async Task<string> SendFileDirectMultiAsync(SendFileRequest request)
        {
            // Asks the server for each part's start offset, opens one FileStream and one task per
            // part, then starts the monitors. It waits for all part tasks and decides the result
            // from each part's Status, where 2 means done. A missing source file leads to up to
            // ten reload passes before failure is reported.
            try
            {
                string retStr = "";
                // 获取各线程起始位置
                long[] threadStartPositions = new long[request.ThreadCount];
                // Up to five queries one second apart; the fifth failure returns the last error
                // text and no part is started.
                int retrytimes = 0;
                while (retrytimes <= 4)
                {
                    Tuple<string, long[]> ret = await GetThreadStartPositions(request);
                    if (!string.IsNullOrEmpty(ret.Item1))
                    {
                        retrytimes++;
                        if (retrytimes >= 5)
                        {
                            return "Error:Failed to get thread start positions:" + ret.Item1;
                        }
                        System.Threading.Thread.Sleep(1000);
                    }
                    else
                    {
                        threadStartPositions = ret.Item2;
                        break;
                    }
                }

                // The monitor writes new tasks into this same array when it restarts a part, so
                // the waits below look at the live array rather than a copy.
                var tasks = new Task[request.ThreadCount];
                // Key is the part index from 0 to ThreadCount - 1; part tasks, both monitors and
                // the result check all read and write these records.
                var progressDict = new ConcurrentDictionary<int, TaskChuck>();
                var cancellationTokenSource = new CancellationTokenSource();
                var fileStreams = new FileStream[request.ThreadCount];
                Task monitorTask = null;
                // Counts reload passes caused by the file being gone; after 10 the failure is
                // reported.
                int sentfailcountoffiles = 0;
                try
                {
                    // 预先打开文件流
                    for (int i = 0; i < request.ThreadCount; i++)
                    {
                        // Each part gets its own stream so their seeks and reads do not move one
                        // another's position.
                        fileStreams[i] = new FileStream(request.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    }

                    // 启动独立传输线程
                    for (int threadIndex = 0; threadIndex < request.ThreadCount; threadIndex++)
                    {
                        // The for variable is shared across iterations, so without this copy the
                        // lambdas could see a later index.
                        var thisThreadIndex = threadIndex;
                        // Position starts at the server's offset for this part; the direct monitor
                        // replaces it with a fresh query before any restart.
                        var chuck = new TaskChuck() { Position = threadStartPositions[thisThreadIndex] };
                        if (!progressDict.TryAdd(thisThreadIndex, chuck))
                        {
                            System.Threading.Thread.Sleep(1000);
                            progressDict.TryAdd(thisThreadIndex, chuck);
                        }
                        // Passing the token means a task still queued when the source is cancelled
                        // never runs and ends as cancelled.
                        tasks[thisThreadIndex] = Task.Run(async () =>
                        {
                            await SendThreadSimpleAsync(request, thisThreadIndex, chuck.Position, fileStreams[thisThreadIndex], progressDict, cancellationTokenSource.Token);
                        }, cancellationTokenSource.Token);

                        // Parts start 5 seconds apart and the wait also follows the last one, so
                        // with 4 parts the monitors start about 20 seconds after the first part.
                        await Task.Delay(5000); // 线程间隔启动
                    }
                    bool reload;
                    do
                    {
                        reload = false;
                        // The monitors of an earlier pass go on through a reload; a second pair
                        // would restart the same parts again.
                        if (monitorTask == null || monitorTask.IsCompleted)
                        {
                            // 启动进度监控
                            var progressTask = MonitorProgressAsync(request, progressDict, cancellationTokenSource.Token, cancellationTokenSource);
                            // progressTask is never awaited; only monitorTask is kept and awaited
                            // at the end.
                            monitorTask = MonitorThreadsAsync(request, progressDict, cancellationTokenSource, tasks, fileStreams);
                        }
                        // 等待线程完成
                        // The monitor puts a restarted part's task in the array while this waits, so
                        // the wait goes on until every task there has ended.
                        do
                        {
                            // Task.WhenAll throws if any task in the snapshot ended cancelled,
                            // e.g. a restart queued after cancellation; that lands in the catch
                            // below as an error result.
                            await Task.WhenAll(tasks);
                        }
                        while (tasks.Any(t => !t.IsCompleted));
                        // 检查是否成功
                        if (request.IsCancel != 1)
                        {
                            // After the wait above every task has completed, so failures are found
                            // through failCountArray, the parts whose Status is not 2.
                            int failCount = tasks.Count(t => !t.IsCompleted);
                            var failCountArray = progressDict.Where(t => t.Value.Status != 2).Count();
                            if (failCount > 0 || failCountArray > 0)
                            {
                                // A missing source file is treated as temporary. Each of the first
                                // 10 times, the pass waits 5 seconds and clears RetryTimes and
                                // Message, so the monitor keeps restarting parts and the 50-retry
                                // limit counts again from 0.
                                if (!System.IO.File.Exists(request.FilePath))
                                {
                                    sentfailcountoffiles++;
                                    if (sentfailcountoffiles <= 10)
                                    {
                                        request.Logs.Add(String.Format("File Offline-{0}:{1}", sentfailcountoffiles, request.FilePath));
                                        await Task.Delay(5000);
                                        for (int i = 0; i < request.ThreadCount; i++)
                                        {
                                            progressDict[i].RetryTimes = 0;
                                            progressDict[i].Message = "";
                                        }
                                        reload = true;
                                        // continue in a do-while jumps to the while test, and
                                        // reload is true there, so another wait pass starts.
                                        continue;
                                    }
                                }
                                // The count shows only the failed parts, but every part gets a
                                // line with its retry count and last message; failed parts are
                                // also logged.
                                StringBuilder sb = new StringBuilder(String.Format("Error:Transfer data failed:found {0} thread failed.", failCountArray));
                                for (int i = 0; i < tasks.Length; i++)
                                {
                                    sb.AppendLine(String.Format(" thread:{0};rs:{1};msg:{2}", i, progressDict[i].RetryTimes, progressDict[i].Message ?? ""));
                                    if (progressDict[i].Status != 2)
                                    {
                                        Logger.Instance.WriteInfo("[Client]SendDirect", String.Format(" thread:{0};rs:{1};msg:{2}", i, progressDict[i].RetryTimes, progressDict[i].Message ?? ""));
                                    }
                                }
                                retStr = sb.ToString();
                            }
                            // Cancelled on success and on failure alike, which stops the monitors
                            // and any part still looping. The error text above is built before
                            // this, so messages the monitor writes on cancellation do not reach
                            // it.
                            cancellationTokenSource.Cancel();
                        }
                        else
                        {
                            // The token is not cancelled here because the monitors cancel it
                            // themselves once they see IsCancel.
                            retStr = "Error:task has been cancelled.";
                        }
                    }
                    while (reload);
                    if (monitorTask != null)
                    {
                        try
                        {
                            // Lets the monitor finish before the file streams are disposed in
                            // finally, so a restart cannot reopen a stream after disposal.
                            await monitorTask;
                        }
                        catch (TaskCanceledException) { }
                    }
                    return retStr;
                }
                catch (Exception ex)
                {
                    // With a user cancel the monitors already cancel the token, so only other
                    // failures cancel it here.
                    if (request.IsCancel != 1)
                    {
                        cancellationTokenSource.Cancel();
                    }
                    if (monitorTask != null)
                    {
                        try
                        {
                            await monitorTask;
                        }
                        catch (TaskCanceledException) { }
                    }
                    return "Error:Multi-thread send error: " + ex.Message;
                }
                finally
                {
                    // Disposes whatever stream each slot holds at the end, including streams the
                    // monitor reopened.
                    foreach (var fs in fileStreams)
                    {
                        fs?.Dispose();
                    }
                }

            }
            catch (Exception ex)
            {
                // Catches failures outside the inner block, e.g. while querying start positions.
                return "Error:SendFile ex:" + ex.Message;
            }
        }

        /// <summary>
        /// 监控线程
        /// </summary>
        async Task MonitorThreadsAsync(SendFileRequest request, ConcurrentDictionary<int, TaskChuck> progressDict, CancellationTokenSource cancellation, Task[] tasks, FileStream[] fileStreams, bool isDirect = true)
        {
            // Every 4 seconds until cancelled: it passes user cancellation on to the token and
            // restarts finished parts that failed or show no progress. Each restart asks the
            // server for positions again, reopens the stream and counts a retry. A part reaching
            // 50 retries cancels the whole transfer.
            try
            {
                while (!cancellation.Token.IsCancellationRequested)
                {
                    // Cancellation during this wait throws TaskCanceledException, which the catch
                    // below handles by writing the exception message into every part's Message.
                    await Task.Delay(4000, cancellation.Token);
                    if (request.IsCancel == 1)
                    {
                        // Cancelling the shared source stops the part loops and the progress
                        // monitor at their next check.
                        cancellation.Cancel();
                        await Task.Delay(1000);
                        break;
                    }
                    for (int i = 0; i < request.ThreadCount; i++)
                    {
                        int idx = i;
                        if (cancellation.Token.IsCancellationRequested)
                        {
                            break;
                        }
                        // A thread with a failed status or no progress yet is started again once
                        // its task has ended; one still connecting or sending its first chunk also
                        // has Progress 0 and is left running.
                        if ((progressDict[idx].Status == 1 ||
                            progressDict[idx].Progress == 0) && tasks[idx].IsCompleted)
                        {
                            // Reaching 50 restarts for one part ends the whole transfer, not just
                            // that part; parts left without Status 2 make the caller report
                            // failure.
                            if (progressDict[i].RetryTimes >= 50)
                            {
                                cancellation.Cancel();
                                await Task.Delay(500);
                                break;
                            }
                            // 重启失败的线程
                            tasks[idx] = Task.Run(async () =>
                            {
                                try
                                {
                                    if (fileStreams[idx] != null)
                                    {
                                        // Closes the old stream of this slot; a new one is stored
                                        // in the same slot so the caller's finally disposes the
                                        // latest.
                                        fileStreams[idx].Close();
                                    }
                                }
                                catch
                                { }
                                try
                                {
                                    // Asks the server again for every part's start, up to five
                                    // times one second apart, but only this part's entry is used.
                                    long[] threadStartPositions = new long[request.ThreadCount];
                                    int retrytimes = 0;
                                    bool issuss = true;
                                    Tuple<string, long[]> ret = null;
                                    do
                                    {
                                        //每次都要获取
                                        ret = await GetThreadStartPositions(request);
                                        if (!string.IsNullOrEmpty(ret.Item1))
                                        {
                                            retrytimes++;
                                            if (retrytimes >= 5)
                                            {
                                                issuss = false;
                                                break;
                                            }
                                            Thread.Sleep(1000);
                                        }
                                        else
                                        {
                                            threadStartPositions = ret.Item2;
                                            break;
                                        }
                                    }
                                    while (retrytimes <= 4);

                                    // The stream is reopened even when the query failed, so the
                                    // slot never holds a closed stream after a restart.
                                    fileStreams[idx] = new FileStream(request.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                    progressDict[idx].Status = 0;
                                    // Counts every restart attempt, including ones whose position
                                    // query failed, toward the 50 limit.
                                    progressDict[idx].RetryTimes++;
                                    progressDict[idx].Message = "";
                                    if (issuss)
                                    {
                                        // The server's offset replaces the local Position, so the
                                        // part resumes where the server says, not where this
                                        // client counted.
                                        progressDict[idx].Position = threadStartPositions[idx];
                                        if (isDirect)
                                        {
                                            await SendThreadSimpleAsync(request, idx, progressDict[idx].Position, fileStreams[idx], progressDict, cancellation.Token);
                                        }
                                        else
                                        {
                                            await SendThreadViaRelaySimpleAsync(request, idx, progressDict[idx].Position, fileStreams[idx], progressDict, cancellation.Token);
                                        }
                                    }
                                    else
                                    {
                                        // The part is not sent in this case; Message records why,
                                        // and RetryTimes has already grown.
                                        progressDict[idx].Message = "get trans pos failed.";
                                    }

                                    await Task.Delay(500);
                                }
                                catch (Exception ex)
                                {
                                    // A failure while reopening or sending is kept only as the
                                    // part's message; the task still completes normally.
                                    progressDict[idx].Message = ex.Message;
                                }
                            }, cancellation.Token);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Writes the exception text into each part's Message and returns, so awaiting this
                // task does not throw for this case.
                try
                {
                    for (int i = 0; i < request.ThreadCount; i++)
                    {
                        int idx = i;
                        progressDict[idx].Message = ("trans ex: unknown reason:" + ex.Message);
                    }
                    return;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 获取线程起始位置（用于多线程）
        /// </summary>
        private async Task<Tuple<string, long[]>> GetThreadStartPositions(SendFileRequest request)
        {
            // Sends byte 3 with TransferID, ThreadCount, Length, FileName and DestPath, then reads
            // ThreadCount int64 offsets in part order. Returns ("", offsets) on success or
            // ("Error:...", null) on any exception.
            try
            {
                long[] positions = new long[request.ThreadCount];
                using (var client = new TcpClient())
                {
                    // Both the socket options and the stream get 30-second timeouts, so a server
                    // that never answers fails this query instead of blocking.
                    client.SendTimeout = 30000;
                    client.ReceiveTimeout = 30000;
                    await client.ConnectAsync(request.TargetServerIP, this.Port);
                    using (var stream = client.GetStream())
                    using (var writer = new BinaryWriter(stream))
                    using (var reader = new BinaryReader(stream))
                    {
                        // 设置读写超时
                        stream.ReadTimeout = 30000;   // 30秒读取超时
                        stream.WriteTimeout = 30000;  // 30秒写入超时
                        // 发送查询命令
                        writer.Write((byte)3);
                        writer.Write(request.TransferID);
                        writer.Write(request.ThreadCount);
                        writer.Write(request.Length); // 发送文件大小
                        writer.Write(request.FileName);
                        writer.Write(request.DestPath);
                        writer.Flush();
                        // 接收各线程起始位置
                        for (int i = 0; i < request.ThreadCount; i++)
                        {
                            // Each offset is 8 little-endian bytes; if the server closes early,
                            // ReadInt64 throws and the error tuple is returned.
                            positions[i] = reader.ReadInt64();
                        }
                        return new Tuple<string, long[]>("", positions);
                    }
                }
            }
            catch (Exception ex)
            {
                return new Tuple<string, long[]>("Error:" + ex.Message, null);
            }
        }

        /// <summary>
        /// 直接传输单个线程（使用独立文件流）
        /// </summary>
        async Task SendThreadSimpleAsync(SendFileRequest request, int threadIndex, long startPosition, FileStream fileStream, ConcurrentDictionary<int, TaskChuck> progressDict, CancellationToken cancellationToken)
        {
            // Part bounds come from Length and ThreadCount. With 3,000,000,001 bytes and 2 parts,
            // partSize is 1,500,000,000 and the remainder 1 goes to the last part, giving [0,
            // 1,500,000,000) and [1,500,000,000, 3,000,000,001). The part's Status, Progress,
            // Position and Message are written to progressDict.
            TcpClient client = null;
            NetworkStream stream = null;
            BinaryWriter writer = null;
            BinaryReader reader = null;
            // Keeps the size of the last chunk written, so the catch can move Position back by it.
            int PriousReadByte = 0;
            try
            {
                long fileSize = request.Length;
                long partSize = fileSize / request.ThreadCount;
                long remainder = fileSize % request.ThreadCount;

                // partSize is a long, so the product is computed as long and does not overflow for
                // files above 2 GiB.
                long threadStart = threadIndex * partSize;
                long threadEnd = threadStart + partSize;
                if (threadIndex == request.ThreadCount - 1)
                {
                    threadEnd += remainder;
                }

                // 确保起始位置在范围内
                if (startPosition >= threadEnd)
                {
                    // A part the server already holds in full is marked done with its whole length
                    // as Progress, and no connection is made.
                    progressDict[threadIndex].Progress = threadEnd - threadStart;
                    progressDict[threadIndex].Status = 2;
                    return;
                }
                // An offset below the part start is raised to it. An offset of 1,600,000,000 for
                // part 1 above gives 1,400,000,001 bytes to send.
                long actualStart = Math.Max(threadStart, startPosition);
                long bytesToSend = threadEnd - actualStart;
                if (actualStart >= threadEnd)
                {
                    progressDict[threadIndex].Progress = threadEnd - threadStart;
                    progressDict[threadIndex].Status = 2;
                    return;
                }
                // Part connections use 5-minute timeouts on both the socket and the stream, so a
                // stalled peer throws instead of blocking the part forever.
                client = new TcpClient();
                client.SendTimeout = 300000;
                client.ReceiveTimeout = 300000;
                await client.ConnectAsync(request.TargetServerIP, this.Port);
                stream = client.GetStream();
                // 设置读写超时
                stream.ReadTimeout = 300000;   // 300秒读取超时
                stream.WriteTimeout = 300000;  // 300秒写入超时
                writer = new BinaryWriter(stream);
                reader = new BinaryReader(stream);
                // 发送传输命令和参数
                writer.Write((byte)17); // 线程传输命令
                // Header: byte 17, TransferID, int32 part index, then int64 part start, part end
                // and actual start, so the server can place the bytes.
                writer.Write(request.TransferID);
                writer.Write(threadIndex);
                writer.Write(threadStart);
                writer.Write(threadEnd);
                writer.Write(actualStart); // 实际起始位置
                writer.Flush();

                // 等待服务端准备就绪
                byte ready = reader.ReadByte();
                // Both 6 and 102 lead to sending; any other reply marks the part failed with the
                // byte in hex.
                if (ready == 6 || ready == 102)//0x06:准备接收数据
                {
                    fileStream.Seek(actualStart, SeekOrigin.Begin);
                    byte[] buffer = new byte[(bufferSize)];
                    long totalSent = 0;
                    // Bytes sent in earlier runs of this part count toward Progress. Resuming
                    // 100,000,000 bytes into the part makes Progress start at 100,000,000 plus
                    // what this run sends.
                    long bytesSentInThread = actualStart - threadStart;

                    while (totalSent < bytesToSend && !cancellationToken.IsCancellationRequested)
                    {
                        // 计算剩余需要发送的字节数
                        int bytesToRead = (int)Math.Min(buffer.Length, bytesToSend - totalSent);
                        // Reads are capped at what is left of the part, so a part never sends past
                        // threadEnd into the next part's range.
                        int bytesRead = await fileStream.ReadAsync(buffer, 0, bytesToRead, cancellationToken);
                        // A file that became shorter ends the loop early; the Status test below
                        // then marks the part failed.
                        if (bytesRead == 0) break;
                        writer.Write(buffer, 0, bytesRead);
                        // Flushed after every chunk, so the peer gets data as it is read and a
                        // write failure shows up on the chunk that caused it.
                        writer.Flush();
                        totalSent += bytesRead;
                        PriousReadByte = bytesRead;
                        // 更新传输进度
                        progressDict[threadIndex].Progress = bytesSentInThread + totalSent;
                        // Position moves by each chunk from the value it had when the part
                        // started.
                        progressDict[threadIndex].Position += bytesRead;
                    }

                    writer.Flush();
                    // 标记完成
                    // A part cut short (cancelled, or the file got shorter) is left failed.
                    progressDict[threadIndex].Status = totalSent == bytesToSend ? 2 : 1;
                    return;
                }
                else
                {
                    // No data was sent, so Position is unchanged and a restart begins from the
                    // same place.
                    progressDict[threadIndex].Status = 1;
                    progressDict[threadIndex].Message = String.Format("Thread:{0} server response error: 0x{1:X2}", threadIndex, ready);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Moves Position back by PriousReadByte, the size of the last chunk recorded after
                // a completed write, and marks the part failed for the monitor.
                progressDict[threadIndex].Status = 1;
                progressDict[threadIndex].Position = progressDict[threadIndex].Position - PriousReadByte;
                progressDict[threadIndex].Message = "Transfer Ex:" + ex.Message;
                return;
            }
            finally
            {
                // Runs on every exit, including the early returns before connecting, where all
                // four are still null.
                reader?.Dispose();
                writer?.Dispose();
                stream?.Dispose();
                client?.Dispose();
            }

        }
        /// <summary>
        /// 通过中继多线程传输文件
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        async Task<string> SendViaRelayMultiAsync(SendFileRequest request)
        {
            // Gets every part's start from the relay once, starts one task per part and a monitor,
            // then waits in passes. A pass ends the loop when all parts are done, a part reached
            // 50 retries or the transfer was cancelled. The result is read from each part's Status
            // as on the direct path.
            try
            {
                // 获取各线程起始位置
                long[] threadStartPositions = await GetThreadStartPositionsViaRelay(request);
                // A null from the query means the relay could not be reached or answered too few
                // bytes; no part is started.
                if (threadStartPositions == null)
                {
                    return "Error:Failed to get thread start positions via relay.";
                }

                var tasks = new Task[request.ThreadCount];
                var progressDict = new ConcurrentDictionary<int, TaskChuck>();
                var cancellationTokenSource = new CancellationTokenSource();
                var fileStreams = new FileStream[request.ThreadCount];
                Task readWriteTask = null;
                try
                {
                    // 预先打开文件流
                    for (int i = 0; i < request.ThreadCount; i++)
                    {
                        fileStreams[i] = new FileStream(request.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    }

                    // 启动独立传输线程
                    for (int threadIndex = 0; threadIndex < request.ThreadCount; threadIndex++)
                    {
                        var thisThreadIndex = threadIndex;
                        // Position starts at the relay's offset; the relay monitor restarts a part
                        // from whatever Position holds at that time.
                        var chuck = new TaskChuck() { Position = threadStartPositions[thisThreadIndex] };
                        if (!progressDict.TryAdd(thisThreadIndex, chuck))
                        {
                            System.Threading.Thread.Sleep(1000);
                            progressDict.TryAdd(thisThreadIndex, chuck);
                        }
                        // The part is sent from threadStartPositions directly, the same value as
                        // chuck.Position at this point.
                        tasks[thisThreadIndex] = Task.Run(async () =>
                        {
                            await SendThreadViaRelaySimpleAsync(request, thisThreadIndex,
                                threadStartPositions[thisThreadIndex],
                                fileStreams[thisThreadIndex], progressDict, cancellationTokenSource.Token);
                        }, cancellationTokenSource.Token);

                        // Parts start 20 seconds apart, and the wait also follows the last one;
                        // with the 2 parts SendFileAsync sets, the monitor starts about 42 seconds
                        // after the first part.
                        await Task.Delay(20000); // 线程间隔启动
                    }
                    await Task.Delay(2000);
                    // 启动进度监控
                    bool reload = false;
                    do
                    {
                        // The monitor of an earlier pass goes on; a second one would restart the
                        // same parts again.
                        if (readWriteTask == null || readWriteTask.IsCompleted)
                        {
                            // The lambda reads reload when it runs, which is right away here:
                            // false on the first pass and true on later ones.
                            readWriteTask = Task.Run(async () =>
                            {
                                await MonitorRelayThreadsAsync(request, progressDict, cancellationTokenSource, tasks, fileStreams, reload, false);
                            }, cancellationTokenSource.Token);
                        }
                        // 等待线程完成
                        await Task.WhenAll(tasks);
                        // The relay loop ends when all parts are done, any thread hit 50 retries,
                        // or the transfer was cancelled; otherwise it waits 30 seconds and goes
                        // round again, with a new monitor (reload set) only if the last one ended.
                        if (progressDict.Count(t => t.Value.Status != 2) == 0 ||//all completed
                            progressDict.Count(t => t.Value.RetryTimes >= 50) > 0 ||//over retry times
                            cancellationTokenSource.Token.IsCancellationRequested || request.IsCancel == 1)//user cancel
                        {
                            break;
                        }
                        reload = true;
                        // The monitor keeps running during this pause and can restart failed
                        // parts, which the next pass then waits for.
                        await Task.Delay(30000);
                    }
                    while (true);

                    // Stays "" when every part finished, which SendFileAsync treats as success.
                    string retStr = "";
                    // 检查是否成功
                    if (request.IsCancel == 1)
                    {
                        retStr = "Error:task has been cancelled.";
                    }
                    else
                    {
                        // Unlike the direct path, the wait ran once per pass without re-checking
                        // the array, so a part the monitor restarted may still be running and
                        // counts as failed here.
                        int failCount = tasks.Count(t => !t.IsCompleted);
                        var failCountArray = progressDict.Where(t => t.Value.Status != 2).Count();
                        if (failCount > 0 || failCountArray > 0)
                        {
                            StringBuilder sb = new StringBuilder(String.Format("Error:Transfer data failed via relay:found {0} thread failed.", failCountArray));
                            for (int i = 0; i < tasks.Length; i++)
                            {
                                sb.AppendLine(String.Format(" thread:{0};rs:{1};msg:{2}", i, progressDict[i].RetryTimes, progressDict[i].Message ?? ""));
                                if (progressDict[i].Status != 2)
                                {
                                    Logger.Instance.WriteInfo("[Client]SendViaRelay", String.Format(" thread:{0};rs:{1};msg:{2}", i, progressDict[i].RetryTimes, progressDict[i].Message ?? ""));
                                }
                            }
                            retStr = sb.ToString();
                        }
                        // Stops the monitor and any restarted part still sending.
                        cancellationTokenSource.Cancel();
                    }
                    if (readWriteTask != null)
                    {
                        try
                        {
                            // MonitorRelayThreadsAsync catches its own exceptions, so this await
                            // throws only if Task.Run was cancelled before the monitor started.
                            await readWriteTask;
                        }
                        catch (TaskCanceledException) { }
                    }
                    return retStr;
                }
                catch (Exception ex)
                {
                    // As on the direct path, a user cancel has already cancelled the token through
                    // the monitor.
                    if (request.IsCancel != 1)
                    {
                        cancellationTokenSource.Cancel();
                    }
                    if (readWriteTask != null)
                    {
                        try
                        {
                            await readWriteTask;
                        }
                        catch (TaskCanceledException) { }
                    }
                    return "Error:Relay send error: " + ex.Message;
                }
                finally
                {
                    // 关闭所有文件流
                    foreach (var fs in fileStreams)
                    {
                        // Disposes the stream each slot holds at the end, including ones the
                        // monitor reopened.
                        fs?.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached by failures outside the inner try, e.g. when ThreadCount gives an array
                // size that cannot be created.
                return "Error:Send file Ex via relay:" + ex.Message;
            }
        }
        /// <summary>
        ///监控整体进度
        /// </summary>
        /// <param name="request"></param>
        /// <param name="progressDict"></param>
        /// <param name="cancellation"></param>
        /// <param name="tasks"></param>
        /// <param name="fileStreams"></param>
        /// <param name="reload"></param>
        /// <param name="isDirect"></param>
        /// <returns></returns>
        async Task MonitorRelayThreadsAsync(SendFileRequest request, ConcurrentDictionary<int, TaskChuck> progressDict, CancellationTokenSource cancellation, Task[] tasks, FileStream[] fileStreams, bool reload, bool isDirect = false)
        {
            // Every 4 seconds: it passes user cancellation on to the token and reports progress,
            // except on a reload pass. It stops once every part has Status 2 and the summed
            // Progress reaches Length. Parts are restarted as on the direct path, but without
            // asking for new positions, and a part at 50 retries is skipped rather than ending the
            // transfer.
            try
            {
                while (!cancellation.Token.IsCancellationRequested)
                {
                    // This wait takes no token, so cancellation is seen only after up to 4
                    // seconds.
                    await Task.Delay(4000);
                    if (request.IsCancel == 1)
                    {
                        cancellation.Cancel();
                        await Task.Delay(1000);
                        break;
                    }
                    if (!reload)
                    {
                        // When the argument is false, part 0's Reload flag can still turn on a
                        // reload pass.
                        reload = progressDict[0].Reload;
                    }
                    // A reload pass skips progress reporting once and clears both flags, so later
                    // passes report again.
                    if (reload == false)
                    {
                        if (progressDict.Values == null)
                        {
                            continue;
                        }
                        var total = progressDict.Values.Sum((t) => { return t.Progress; });
                        // A total of 0 means no part has sent anything yet in this run, so nothing
                        // is reported.
                        double progress = ((double)total / request.ProgressLength) * 100;
                        if (progress == 0)
                        {
                            continue;
                        }
                        // CurrentLength is added for the reported value. With CurrentLength 0,
                        // ProgressLength 4 GiB and parts at 1 GiB and 1 GiB, it reports 50.
                        progress = ((double)(total + request.CurrentLength) / request.ProgressLength) * 100;
                        if (ProcessNotify != null)
                        {
                            SendFileProgrssEventArgs progargs = new SendFileProgrssEventArgs(request.TransferID, progress);
                            ProcessNotify(null, progargs);
                        }
                        // Both tests must hold: every part marked done and the summed Progress at
                        // least Length; then the monitor ends and no more restarts happen.
                        if (progressDict.Values.All((s) =>
                        {
                            return s.Status == 2;
                        }) && total >= request.Length)
                        {
                            break;
                        }
                    }
                    else
                    {
                        reload = false;
                        progressDict[0].Reload = false;
                    }
                    for (int i = 0; i < request.ThreadCount; i++)
                    {
                        int idx = i;
                        if (cancellation.Token.IsCancellationRequested)
                        {
                            break;
                        }
                        if ((progressDict[idx].Status == 1 ||
                            progressDict[idx].Progress == 0) && tasks[idx].IsCompleted)
                        {
                            // The part is left failed. SendViaRelayMultiAsync sees RetryTimes at
                            // 50 after its next wait and ends the loop.
                            if (progressDict[i].RetryTimes >= 50)
                            {
                                continue;//重试次数超过限制
                            }
                            // 重启失败的线程
                            tasks[idx] = Task.Run(async () =>
                            {
                                try
                                {
                                    if (fileStreams[idx] != null)
                                    {
                                        fileStreams[idx].Close();
                                    }
                                }
                                catch
                                { }
                                try
                                {
                                    // Unlike the direct monitor, no positions are asked for; the
                                    // part resumes from its stored Position, which relay sends
                                    // change only in their catch.
                                    fileStreams[idx] = new FileStream(request.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                    progressDict[idx].Status = 0;
                                    // Counts each restart toward the limit of 50 that both the
                                    // monitor and the outer loop check.
                                    progressDict[idx].RetryTimes++;
                                    if (isDirect)
                                    {
                                        await SendThreadSimpleAsync(request, idx, progressDict[idx].Position, fileStreams[idx], progressDict, cancellation.Token);
                                    }
                                    else
                                    {
                                        await SendThreadViaRelaySimpleAsync(request, idx, progressDict[idx].Position, fileStreams[idx], progressDict, cancellation.Token);
                                    }
                                    // A pause after the part ends, before the restarted task
                                    // completes and can be seen by the next check.
                                    await Task.Delay(2000);
                                }
                                catch
                                {
                                }
                            }, cancellation.Token);
                        }
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// 从中继服务器获取线程起始位置
        /// </summary>
        private async Task<long[]> GetThreadStartPositionsViaRelay(SendFileRequest request)
        {
            // Same query as the direct version (byte 3 with the transfer fields), preceded by the
            // target IP and Port for the relay. No timeouts are set, and any failure gives null
            // instead of an error text.
            try
            {
                using (var client = new TcpClient())
                {
                    await client.ConnectAsync(_relayServer, _relayPort);
                    using (var stream = client.GetStream())
                    using (var writer = new BinaryWriter(stream))
                    using (var reader = new BinaryReader(stream))
                    {
                        writer.Write(request.TargetServerIP);
                        writer.Write(Port);
                        writer.Flush();
                        writer.Write((byte)3);
                        writer.Write(request.TransferID);
                        writer.Write(request.ThreadCount);
                        writer.Write(request.Length); // 发送文件大小
                        writer.Write(request.FileName);
                        writer.Write(request.DestPath);
                        writer.Flush();
                        long[] positions = new long[request.ThreadCount];
                        for (int i = 0; i < request.ThreadCount; i++)
                        {
                            // Offsets come back in part order as 8-byte little-endian values; a
                            // short reply throws and yields null.
                            positions[i] = reader.ReadInt64();
                        }
                        return positions;
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 简单的中继传输实现
        /// </summary>
        async Task SendThreadViaRelaySimpleAsync(SendFileRequest request, int threadIndex, long startPosition,
            FileStream fileStream, ConcurrentDictionary<int, TaskChuck> progressDict, CancellationToken cancellationToken)
        {
            // Splits the file into parts as the direct part send does, but sends through the relay
            // in 64 KiB chunks. Each chunk waits on the shared relay limiter first, and every 2
            // seconds the limiter's rate is moved by the measured speed. Only reply byte 6 is
            // accepted.
            TcpClient client = null;
            NetworkStream stream = null;
            BinaryWriter writer = null;
            BinaryReader reader = null;
            // The value stored in Position when this part fails; it starts at the part's starting
            // offset.
            long totalSent1 = startPosition;
            try
            {
                long fileSize = request.Length;
                long partSize = fileSize / request.ThreadCount;
                long remainder = fileSize % request.ThreadCount;

                long threadStart = threadIndex * partSize;
                long threadEnd = threadStart + partSize;
                if (threadIndex == request.ThreadCount - 1)
                    threadEnd += remainder;

                // A part that is already complete is done, as on the direct path.
                if (startPosition >= threadEnd)
                {
                    progressDict[threadIndex].Progress = threadEnd - threadStart;
                    progressDict[threadIndex].Status = 2;
                    return;
                }

                // Raised to the part start when the stored position lies before it, as on the
                // direct path.
                long actualStart = Math.Max(threadStart, startPosition);
                long bytesToSend = threadEnd - actualStart;

                // 建立带读写超时的TCP连接
                client = new TcpClient();
                client.SendTimeout = 300000;
                client.ReceiveTimeout = 300000;
                // Connects to the relay, not the target, with the same 5-minute timeouts as direct
                // parts.
                await client.ConnectAsync(_relayServer, _relayPort);
                stream = client.GetStream();

                // 设置读写超时
                stream.ReadTimeout = 300000;   // 300秒读取超时
                stream.WriteTimeout = 300000;  // 300秒写入超时

                writer = new BinaryWriter(stream);
                reader = new BinaryReader(stream);
                // The relay prefix comes first, then the same part header as a direct part send,
                // byte 17 and the bounds.
                writer.Write(request.TargetServerIP);
                writer.Write(Port);
                writer.Flush();

                // 发送传输请求
                writer.Write((byte)17);
                writer.Write(request.TransferID);
                writer.Write(threadIndex);
                writer.Write(threadStart);
                writer.Write(threadEnd);
                writer.Write(actualStart);
                writer.Flush();

                // 等待服务端准备就绪
                if (reader.ReadByte() != 6)
                {
                    // No Message is set here, so a refused part shows an empty or older message in
                    // the error report.
                    progressDict[threadIndex].Status = 1;
                    return;
                }
                // 流式传输
                fileStream.Seek(actualStart, SeekOrigin.Begin);
                // Smaller than bufferSize, so the limiter is asked for tokens in steps of at most
                // 65,536 bytes.
                byte[] buffer = new byte[65536];
                long totalSent = 0;
                long bytesSentInThread = actualStart - threadStart;
                DateTime lastReportTime = DateTime.Now;
                long lastReportBytes = 0;

                while (totalSent < bytesToSend && !cancellationToken.IsCancellationRequested)
                {
                    int bytesToRead = (int)Math.Min(buffer.Length, bytesToSend - totalSent);
                    int bytesRead = await fileStream.ReadAsync(buffer, 0, bytesToRead, cancellationToken);
                    if (bytesRead == 0)
                        break;

                    // 中继模式速率控制
                    await _relayRateLimiter.WaitForTokensAsync(bytesRead, cancellationToken);

                    // 发送数据
                    writer.Write(buffer, 0, bytesRead);
                    totalSent += bytesRead;
                    // Progress counts bytes written since the part start, including earlier runs;
                    // Position is not advanced during sending.
                    progressDict[threadIndex].Progress = bytesSentInThread + totalSent;

                    // 监控速率并自动调整
                    if ((DateTime.Now - lastReportTime).TotalSeconds >= 2)
                    {
                        // Speed over the interval in Mbps: 10 MiB in 2 s gives 40, inside the 15
                        // to 50 band, so nothing changes. Above 50 the rate from
                        // GetCurrentRateMbps is scaled by 0.8 (25 becomes 20); below 15 by 1.2 (10
                        // becomes 12), truncated to a whole number.
                        double intervalSeconds = (DateTime.Now - lastReportTime).TotalSeconds;
                        double currentMbps = ((totalSent - lastReportBytes) * 8.0 / intervalSeconds / 1024 / 1024);
                        lastReportTime = DateTime.Now;
                        lastReportBytes = totalSent;

                        // 自动速率调整
                        if (currentMbps > 50) // 当前速率过高
                        {
                            long newRate = (long)(_relayRateLimiter.GetCurrentRateMbps() * 0.8);
                            await _relayRateLimiter.AdjustRateAsync(newRate);
                        }
                        else if (currentMbps < 15) // 速率过低，尝试增加
                        {
                            long newRate = (long)(_relayRateLimiter.GetCurrentRateMbps() * 1.2);
                            await _relayRateLimiter.AdjustRateAsync(newRate);
                        }
                    }

                    // totalSent counts from 0 in this run, so with full 64 KiB chunks every 16th
                    // chunk (16 × 65,536 = 1,048,576) lands on a whole MiB and is flushed.
                    if (totalSent % (1024 * 1024) == 0)
                    {
                        writer.Flush();
                        totalSent1 += bytesRead;
                    }
                }
                // Pushes out the data since the last whole-MiB flush.
                writer.Flush();
                // A part cut short (cancelled, or the file got shorter) is left failed.
                progressDict[threadIndex].Status = totalSent == bytesToSend ? 2 : 1;
            }
            catch (Exception ex)
            {
                // The relay monitor restarts this part from this value, since no position query is
                // made there.
                progressDict[threadIndex].Position = totalSent1;
                progressDict[threadIndex].Status = 1;
                progressDict[threadIndex].Message = "Transfer Ex: " + ex.Message;
            }
            finally
            {
                reader?.Dispose();
                writer?.Dispose();
                stream?.Dispose();
                client?.Dispose();
            }
        }
        /// <summary>
        /// 监控整体进度
        /// </summary>
        /// <param name="request"></param>
        /// <param name="progressDict"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="tokenSource"></param>
        /// <returns></returns>
        async Task MonitorProgressAsync(SendFileRequest request, ConcurrentDictionary<int, TaskChuck> progressDict,
                                          CancellationToken cancellationToken, CancellationTokenSource tokenSource)
        {
            // Every 500 ms it reports the summed part progress when it has moved by at least 0.1
            // points, and it ends once every part has Status 2. Starting from -1 makes the first
            // pass always report. The caller never awaits this task, so the TaskCanceledException
            // from the wait stays inside it.
            double lastReportedProgress = -1;
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(500, cancellationToken);

                if (request.IsCancel == 1)
                {
                    // The whole transfer is cancelled, and with it this loop, the part tasks and
                    // the direct monitor.
                    tokenSource.Cancel();
                }
                // Parts at 500 MiB and 300 MiB with CurrentLength 0 and ProgressLength 2000 MiB
                // give 40.
                var total = progressDict.Values.Sum(t => t.Progress);
                double progress = ((double)(total + request.CurrentLength) / request.ProgressLength) * 100;
                // Changes below 0.1 points are not reported, which limits events to at most 1,001
                // over a full run plus the final 100.
                if (Math.Abs(progress - lastReportedProgress) >= 0.1) // 进度有明显变化
                {
                    lastReportedProgress = progress;
                    if (ProcessNotify != null)
                    {
                        SendFileProgrssEventArgs progargs = new SendFileProgrssEventArgs(request.TransferID, progress);
                        ProcessNotify(null, progargs);
                    }
                }
                // 检查是否所有线程都完成
                if (progressDict.Values.All(t => t.Status == 2))
                {
                    // If 100 or more was already reported the loop just ends; otherwise one final
                    // report of exactly 100 is sent.
                    if (lastReportedProgress >= 100)
                    {
                        break;
                    }
                    SendFileProgrssEventArgs progargs = new SendFileProgrssEventArgs(request.TransferID, 100);
                    ProcessNotify(null, progargs);
                    break;
                }
            }
        }
    }
}
