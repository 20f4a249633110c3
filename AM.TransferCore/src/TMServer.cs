/*
 * Runs a TCP server that receives files and command requests, handling one request per connection.
 * StartAsync accepts connections in a loop and passes each one to HandleClientAsync. That method
 * reads a single command byte and routes it to a handler: single-stream file receipt (1 direct, 2
 * relay), resume-position queries (5 for single-stream, 3 or 4 for parallel parts), operation
 * commands (7, 8) forwarded to TransferCommandEvent subscribers, or parallel part data (17, 18).
 * The progress dictionaries are shared by all connections, so a resumed transfer sees what earlier
 * connections stored. A parallel part upload succeeds only after a 3 or 4 query on the same
 * instance has registered its transfer id.
 */
using System;
using System.Configuration;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace AM.TransferCore
{
    /// <summary>
    /// Progress and transfer registrations live only in the dictionaries below, so ids are matched
    /// within one instance and are lost when it goes away.
    /// </summary>
    public class TMServer
    {
        private TcpListener _listener;
        /// <summary>
        /// Default listening port; the constructor always overwrites it with its port argument.
        /// </summary>
        private int _port = 9086;
        /// <summary>
        /// StartAsync sets this true and Stop sets it false. The accept loop checks it each round,
        /// and the ObjectDisposedException handler uses it to tell an expected shutdown from an
        /// unexpected one.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Bytes received so far per transfer id for single-stream transfers (commands 1, 2, 5). An
        /// entry is removed only after the whole file has arrived.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _transferProgress = new ConcurrentDictionary<string, long>();
        /// <summary>
        /// Bytes held per part of a parallel transfer, keyed "transferId_index". The value is an
        /// offset within that part, not within the file.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _multiThreadProgress = new ConcurrentDictionary<string, long>();
        /// <summary>
        /// File path, size and thread count per parallel transfer id. The first 3 or 4 query
        /// creates the entry and each part upload reads it.
        /// </summary>
        private readonly ConcurrentDictionary<string, FileBlockInfo> _fileBlocks = new ConcurrentDictionary<string, FileBlockInfo>();
        /// <summary>
        /// Command execution notification
        /// </summary>
        public event EventHandler<TransferCommandEventArgs> TransferCommandEvent;
        private string _nodeId;
        private string _relayServer;
        /// <summary>
        /// Receive buffer length in bytes for single-stream transfers and command 17 parts;
        /// StartAsync may replace it from configuration before listening.
        /// </summary>
        private long bufferSize = TransferConstants.MaxLength;
        public TMServer(string nodeId, int port = 9086, string relayServer = null)
        {
            _nodeId = nodeId;
            _port = port;
            _relayServer = relayServer;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // An absent or empty TransferBuffer setting keeps the 4 MiB default. A value that is
            // not a number, or is 0, also falls back to it: "abc" or "0" gives 4194304.
            string _tb = ConfigurationSettings.AppSettings.Get("TransferBuffer");
            if (!string.IsNullOrEmpty(_tb))
            {
                // TryParse writes 0 into bufferSize when it fails, which is why the fallback must
                // be assigned here.
                if (!long.TryParse(_tb, out bufferSize))
                {
                    bufferSize = TransferConstants.MaxLength;
                }
                if (bufferSize == 0)
                {
                    bufferSize = TransferConstants.MaxLength;
                }
            }

            // Listens on all local interfaces.
            _listener = new TcpListener(IPAddress.Any, _port);
            _listener.Start();
            _isRunning = true;
            while (_isRunning)
            {
                try
                {
                    // The accept call takes no token, so it is raced against a delay that ends
                    // only on cancellation. On cancel the pending accept is left behind and the
                    // loop exits through the OperationCanceledException handler.
                    var acceptTask = _listener.AcceptTcpClientAsync();
                    var cancelTask = Task.Delay(Timeout.Infinite, cancellationToken);
                    var completedTask = await Task.WhenAny(acceptTask, cancelTask);
                    if (completedTask == cancelTask)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    var client = await acceptTask;
                    // Not awaited, so several clients are served at once. HandleClientAsync
                    // catches its own exceptions, so the discarded task does not end faulted.
                    _ = HandleClientAsync(client, cancellationToken);
                }
                catch (OperationCanceledException ex)
                {
                    Logger.Instance.WriteInfo("[Server]StartSync", "service is cancel." + ex.Message);
                    break;
                }
                catch (ObjectDisposedException ex)
                {
                    // After Stop disposes the listener, the pending accept can throw here. Since
                    // _isRunning is false by then, only an unexpected disposal gets logged.
                    if (_isRunning)
                    {
                        Logger.Instance.WriteInfo("[Server]StartSync", "dospose ex:" + ex.Message);
                    }
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Instance.WriteInfo("[Server]StartSync", "Recieve error:" + ex.Message);
                    // Any other accept error is logged and retried after one second instead of
                    // ending the server.
                    await Task.Delay(1000);
                }
            }
        }
        /// <summary>
        /// Serves exactly one command per connection. When the handler returns, the using blocks
        /// close the writer, reader, stream and client in that order. Exceptions that handlers
        /// rethrow end up in the catch below and are only logged.
        /// </summary>
        private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
        {
            try
            {
                using (client)
                {
                    using (var stream = client.GetStream())
                    {
                        using (var reader = new BinaryReader(stream))
                        {
                            using (var writer = new BinaryWriter(stream))
                            {
                                //Client execution instructions start receiving immediately
                                stream.ReadTimeout = 30000;
                                // Set command timeout
                                stream.WriteTimeout = 30000;
                                // An accepted client normally reports Connected at once, so this
                                // usually exits on the first pass; otherwise it polls every 100
                                // ms.
                                while (true)
                                {
                                    if (client.Connected)
                                    {
                                        break;
                                    }
                                    await Task.Delay(100);
                                }
                                // Read command
                                byte command = reader.ReadByte();
                                // Handling queries
                                if (command == 5)
                                {
                                    await HandlePositionQuery(reader, writer);
                                    return;
                                }
                                //query multi thread
                                if (command == 3 || command == 4)
                                {
                                    await HandleMultiThreadPositionQuery(reader, writer);
                                    return;
                                }
                                // Handling background commands
                                if (command == 7 || command == 8)
                                {
                                    await HandleOperationCommand(reader, writer, command);
                                    return;
                                }
                                // Handle file transfers
                                if (command == 1 || command == 2)
                                {
                                    await HandleRelayFileTransfer(reader, writer, command);
                                    return;
                                }
                                //multi thread
                                if (command == 17 || command == 18)
                                {
                                    await HandleMultiThreadDataTransfer(reader, writer, command);
                                    return;
                                }
                                // Any other command byte closes the connection without a reply.
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteInfo("[Server]HandleClientAsync", ex.Message);
            }
        }

        /// <summary>
        /// Receives one whole file over a single stream. The client first sends an Int32 length,
        /// then a packet of that many bytes. The packet holds transferId, fileName, an Int64 size
        /// and destPath (strings in BinaryWriter's length-prefixed form), plus an Int64 start
        /// offset for relay (2). The file bytes from that offset follow on the connection itself,
        /// outside the packet. Errors are logged and rethrown to HandleClientAsync.
        /// </summary>
        private async Task HandleRelayFileTransfer(BinaryReader reader, BinaryWriter writer, byte command)
        {
            string _commdstr = command == 1 ? "Direct" : "Relay";
            try
            {
                // Read the size of the data packet
                int packetSize = reader.ReadInt32();
                // Packets must be 1 to 10485760 bytes; they carry only metadata, never file
                // content.
                if (packetSize <= 0 || packetSize > 10 * 1024 * 1024)
                {
                    Logger.Instance.WriteInfo("[Server]HandleRelayFileTransfer", $"data package size is invalid:{packetSize}");
                    throw new Exception($"data package size is invalid: {packetSize}");
                }
                // Read the complete data package
                byte[] packetData = reader.ReadBytes(packetSize);
                // ReadBytes returns fewer bytes than asked only when the stream ends first.
                if (packetData.Length != packetSize)
                {
                    Logger.Instance.WriteInfo("[Server]HandleRelayFileTransfer", $"The data packet is incomplete :{packetSize}");
                    throw new Exception($"The data packet is incomplete，Expected {packetSize}，actual {packetData.Length}");
                }
                // Parse data packets
                using (var packetStream = new MemoryStream(packetData))
                {
                    using (var packetReader = new BinaryReader(packetStream))
                    {
                        string transferId = packetReader.ReadString();
                        string fileName = packetReader.ReadString();
                        long fileSize = packetReader.ReadInt64();
                        string destPath = packetReader.ReadString();
                        long startPosition = 0;
                        // Direct mode replies with the stored offset before reading any file
                        // bytes, so the sender can skip what already arrived. An unknown id is
                        // stored as 0 and answered with 0. This reply goes out before the checks
                        // below, so even a rejected request receives it.
                        if (command == 1)
                        {
                            // Get transfer progress
                            startPosition = _transferProgress.GetOrAdd(transferId, 0);

                            // Return current progress
                            writer.Write(startPosition);
                            writer.Flush();
                        }
                        else
                        {
                            // Relay mode takes the offset from the packet and never consults
                            // stored progress.
                            startPosition = packetReader.ReadInt64();
                        }
                        if (string.IsNullOrEmpty(transferId) || string.IsNullOrEmpty(fileName))
                        {
                            throw new Exception("File info is invalid");
                        }
                        if (fileSize <= 0)
                        {
                            throw new Exception($"File size is invalid: {fileSize}");
                        }
                        // An offset equal to fileSize is accepted and nothing is read. In direct
                        // mode the stored entry then already equals fileSize and is removed below.
                        if (startPosition < 0 || startPosition > fileSize)
                        {
                            throw new Exception($"start position is invalid: {startPosition}");
                        }
                        // Start receiving files
                        await ReceiveFileAsync(transferId, fileName, fileSize, startPosition, reader, destPath);
                        // A dropped connection returns with the progress saved for the resume
                        // query; only a complete file clears it.
                        if (_transferProgress.TryGetValue(transferId, out long received) && received >= fileSize)
                        {
                            _transferProgress.TryRemove(transferId, out _);
                        }
                    }
                }
            }
            catch (EndOfStreamException)
            {
                Logger.Instance.WriteInfo("[Server]HandleRelayFileTransfer", "The data is incomplete.");
                throw;
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteInfo("[Server]HandleRelayFileTransfer", "Handling [" + _commdstr + "] transmission error:" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Command 5: reads a transfer id and answers with its stored single-stream offset as an
        /// Int64, adding a 0 entry for an unknown id. It then waits 100 ms before the caller closes
        /// the connection.
        /// </summary>
        private async Task HandlePositionQuery(BinaryReader reader, BinaryWriter writer)
        {
            string transferId = reader.ReadString();
            long position = _transferProgress.GetOrAdd(transferId, 0);
            writer.Write(position);
            writer.Flush();
            await Task.Delay(100);
        }
        /// <summary>
        /// Commands 7 and 8: reads a length-prefixed packet whose first string is a command code
        /// and lets TransferCommandEvent subscribers fill ResponseData. The reply is a status byte
        /// (9 for command 7, 16 for 8), an Int32 length, then the response encoded as a
        /// BinaryWriter string. With no subscriber the reply carries an empty string, which encodes
        /// to the single byte 0, so the length sent is 1.
        /// </summary>
        private async Task HandleOperationCommand(BinaryReader reader, BinaryWriter writer, byte command)
        {
            int packetSize = reader.ReadInt32();
            if (packetSize <= 0 || packetSize > 10 * 1024 * 1024)
            {
                Logger.Instance.WriteInfo("[Server]HandleOperationCommand", $"data package size is invalid:{packetSize}");
                throw new Exception($"data package size is invalid: {packetSize}");
            }
            byte[] packetData = reader.ReadBytes(packetSize);
            if (packetData.Length != packetSize)
            {
                Logger.Instance.WriteInfo("[Server]HandleRelayFileTransfer", $"Return data packet is incomplete :{packetSize}");
                throw new Exception($"Return data packet is incomplete，Expected {packetSize}，actual {packetData.Length}");
            }
            string revalue = "";
            string commandcode = "";
            using (var packetStream = new MemoryStream(packetData))
            {
                using (var packetReader = new BinaryReader(packetStream))
                {
                    commandcode = packetReader.ReadString();
                }
            }
            // Subscribers run synchronously on this connection's task, so the reply waits until
            // they all return.
            if (TransferCommandEvent != null)
            {
                var commandeventargs = new TransferCommandEventArgs(commandcode);
                TransferCommandEvent.Invoke(this, commandeventargs);
                revalue = commandeventargs.ResponseData;
            }
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter packetwriter = new BinaryWriter(ms))
                {
                    // The response goes into its own buffer as a length-prefixed string so its
                    // byte count can be sent first; a 3-character ASCII reply becomes 4 bytes.
                    packetwriter.Write(revalue);
                    byte[] _revalue = ms.ToArray();
                    if (command == 7)
                    {
                        // Return command execution result
                        writer.Write((byte)9);
                    }
                    else
                    {
                        writer.Write((byte)16);
                    }

                    writer.Flush();
                    writer.Write(_revalue.Length);
                    writer.Flush();
                    writer.Write(_revalue);
                    writer.Flush();
                }
            }
            await Task.Delay(100);
        }
        /// <summary>
        /// Writes the incoming file bytes from startPosition up to fileSize. A non-empty destPath
        /// is used as the full file path; otherwise the file goes into ReceivedFiles under the
        /// application folder. Progress is stored after every chunk, so an early end of stream
        /// leaves the offset that the next direct request or position query returns.
        /// </summary>
        private async Task ReceiveFileAsync(string transferId, string fileName, long fileSize, long startPosition, BinaryReader reader, string destPath)
        {
            string savePath = destPath;
            if (string.IsNullOrEmpty(destPath))
            {
                string savePathroot = System.IO.Path.Combine(
                  AppDomain.CurrentDomain.BaseDirectory,
                  "ReceivedFiles"
                  );

                if (!Directory.Exists(savePathroot))
                {
                    Directory.CreateDirectory(savePathroot);
                }
                // Only the name's last part, so a name with folders in it stays in this folder.
                savePath = System.IO.Path.Combine(savePathroot, System.IO.Path.GetFileName(fileName));
            }
            // OpenOrCreate keeps the bytes already in the file, which is what lets a resumed
            // transfer continue in place.
            using (var fileStream = new FileStream(savePath, FileMode.OpenOrCreate, FileAccess.Write))
            {
                // Drops the tail of an older, longer file of the same name.
                fileStream.SetLength(Math.Min(fileStream.Length, fileSize));
                // The caller has already checked that startPosition lies between 0 and fileSize.
                fileStream.Seek(startPosition, SeekOrigin.Begin);
                byte[] buffer = new byte[bufferSize];
                long totalReceived = startPosition;

                while (totalReceived < fileSize)
                {
                    // With the 4 MiB default and a 10 MiB file starting at 0, the reads ask for 4,
                    // 4 and then 2 MiB.
                    int bytesToRead = (int)Math.Min(buffer.Length, fileSize - totalReceived);
                    byte[] data = reader.ReadBytes(bytesToRead);
                    if (data.Length == 0)
                    {
                        // Connection disconnected or transmission anomaly
                        _transferProgress[transferId] = totalReceived; // save progress
                        return;
                    }
                    await fileStream.WriteAsync(data, 0, data.Length);
                    totalReceived += data.Length;
                    // Update transfer progress
                    _transferProgress[transferId] = totalReceived;
                }
                await fileStream.FlushAsync();
            }
        }

        /// <summary>
        /// Commands 3 and 4: reads transferId, thread count, file size, file name and destPath, and
        /// registers the transfer in _fileBlocks on its first query. The reply is one Int64 resume
        /// offset per part, with no count sent before them. A read error is only logged, so the
        /// client then gets fewer offsets than it expects.
        /// </summary>
        private async Task HandleMultiThreadPositionQuery(BinaryReader reader, BinaryWriter writer)
        {
            try
            {
                string transferId = reader.ReadString();
                int threadCount = reader.ReadInt32();
                long fileSize = reader.ReadInt64();
                string fileName = reader.ReadString();
                string destPath = reader.ReadString();

                // Only the first query for an id creates the entry. Later queries keep its stored
                // path, size and thread count even if they send different ones, while the loop
                // below uses the values just read.
                var blockInfo = _fileBlocks.GetOrAdd(transferId, key => new FileBlockInfo
                {
                    FilePath = GetFinalFilePath(destPath, fileName),
                    FileSize = fileSize,
                    ThreadCount = threadCount,
                    ThreadProgress = new long[threadCount],
                    DestPath = destPath
                });

                // Calculate the starting position of each thread based on historical progress
                for (int i = 0; i < threadCount; i++)
                {
                    string progressKey = $"{transferId}_{i}";
                    // Adds 0 for a part with no progress yet, so its key already exists when that
                    // part is uploaded.
                    long existingProgress = _multiThreadProgress.GetOrAdd(progressKey, 0);

                    // Calculation blockStart = i * chunkSize + alreadyProgress
                    long chunkSize = CalculateChunkSize(fileSize, threadCount);
                    // Example: a 10-byte file over 3 parts gives a chunk size of 3, so part 2 with
                    // 1 byte stored starts at 2 * 3 + 1 = 7.
                    long blockStart = i * chunkSize + existingProgress;

                    // Make sure it doesn't exceed the file size
                    blockStart = Math.Min(blockStart, fileSize);

                    writer.Write(blockStart);
                    Logger.Instance.WriteInfo("[Server]HandleMultiThreadPositionQuery", $"thread [{i}]  position:{blockStart},progress:[+{existingProgress}],blocksize:[{fileSize}],chunkSize:[{chunkSize}]");
                }

                writer.Flush();
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteInfo("[Server]HandleMultiThreadPositionQuery", ex.Message);
            }
        }

        /// <summary>
        /// Commands 17 and 18: reads transferId, part index, the part's start and end offsets, and
        /// the offset this stream begins at. An id not registered by an earlier 3 or 4 query gets
        /// the byte 0x66, and the connection closes. Otherwise the server creates the target
        /// folder, sends 0x06 and then reads the part's bytes. Errors are logged here rather than
        /// passed up.
        /// </summary>
        private async Task HandleMultiThreadDataTransfer(BinaryReader reader, BinaryWriter writer, byte command)
        {
            try
            {
                string transferId = reader.ReadString();
                int threadIndex = reader.ReadInt32();
                long blockStart = reader.ReadInt64();
                long blockEnd = reader.ReadInt64();
                long actualStart = reader.ReadInt64();

                if (!_fileBlocks.TryGetValue(transferId, out var blockInfo))
                {
                    Logger.Instance.WriteInfo("[Server]HandleMultiThreadDataTransfer", "Transfer id not found: " + transferId);
                    // Send an error response and tell the client that the file information could not be found.
                    writer.Write((byte)0x66); // Error response code
                    writer.Flush();
                    return;
                }

                // Make sure the target directory exists
                string directory = System.IO.Path.GetDirectoryName(blockInfo.FilePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // Calculate thread progress key
                string progressKey = $"{transferId}_{threadIndex}";
                long existingProgress = _multiThreadProgress.GetOrAdd(progressKey,0);
                writer.Write((byte)0x06);
                writer.Flush();
                // Add small delays to ensure synchronization with the client
                await Task.Delay(50);
                await ReceiveMultiThreadDataBlock(transferId, threadIndex, blockStart, blockEnd, actualStart, reader, blockInfo.FilePath, existingProgress, command);
                // Waits half a second after the part is received before the connection is closed.
                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteInfo("[Server]HandleMultiThreadDataTransfer", ex.Message);
            }
        }

        /// <summary>
        /// Writes bytes from actualStart up to blockEnd (exclusive) of one part into the shared
        /// target file, and records how far into the part the file now holds. FileShare.Write lets
        /// other parts' connections keep the same file open for writing at the same time. Command
        /// 17 (0x11) reads with the configured buffer, 18 with 64 KiB. A read timeout throws to the
        /// caller; an early end of stream returns with progress already saved for each chunk
        /// written.
        /// </summary>
        private async Task ReceiveMultiThreadDataBlock(string transferId, int threadIndex, long blockStart, long blockEnd, long actualStart, BinaryReader reader, string filePath, long existingProgress, byte command)
        {
            using (var fileStream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write))
            {
                // Drops the tail of an older, longer file of the same name; parts only write below
                // the size, so received bytes stay and a shorter file is never cut.
                if (fileStream.Length > _fileBlocks[transferId].FileSize)
                {
                    fileStream.SetLength(_fileBlocks[transferId].FileSize);
                }
                fileStream.Seek(actualStart, SeekOrigin.Begin);
                // Use a larger buffer and improve reading efficiency
                int minbuffer = 64 * 1024;
                long fbuffer = command == 0x11 ? bufferSize : minbuffer;
                byte[] buffer = new byte[fbuffer];

                long totalReceived = 0;
                // Example: a part spanning 0 to 1000 resumed at 400 expects 600 bytes. If
                // actualStart is at or past blockEnd, nothing is read.
                long expectedSize = blockEnd - actualStart;
                string progressKey = $"{transferId}_{threadIndex}";
                await Task.Delay(100);
                while (totalReceived < expectedSize)
                {
                    // Check whether the size of the data block to be read is correct
                    int remainingBytes = (int)Math.Min(buffer.Length, expectedSize - totalReceived);

                    // Read data directly from the BinaryReader
                    byte[] data = reader.ReadBytes(remainingBytes);
                    if (data.Length == 0)
                    {
                        return;
                    }

                    // Write to file and flush immediately
                    await fileStream.WriteAsync(data, 0, data.Length);
                    // Each chunk is flushed to the file before the progress below counts it.
                    await fileStream.FlushAsync();

                    // The saved value is the part-relative end of written data. With blockStart 0,
                    // actualStart 400 and 250 bytes in, it becomes 650, which the next position
                    // query adds back to the part's start.
                    totalReceived += data.Length;

                    // Update thread progress across transfers: what this part holds up to where this
                    // stream writes, which may start before the progress already recorded.
                    _multiThreadProgress[progressKey] = actualStart - blockStart + totalReceived;
                }
                await Task.Delay(100);
            }
        }

        private async Task ReceiveMultiThreadDataBlock0312(string transferId, int threadIndex, long blockStart, long blockEnd, long actualStart, BinaryReader reader, string filePath, long existingProgress, byte command)
        {
            using (var fileStream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write))
            {
                fileStream.Seek(actualStart, SeekOrigin.Begin);
                // Use a larger buffer and improve reading efficiency
                int minbuffer = 64 * 1024;
                long fbuffer = command == 0x11 ? bufferSize : minbuffer;
                byte[] buffer = new byte[fbuffer];

                long totalReceived = 0;
                long expectedSize = blockEnd - actualStart;
                string progressKey = $"{transferId}_{threadIndex}";
                await Task.Delay(100);
                try
                {
                    int rs = 0;
                    while (totalReceived < expectedSize)
                    {
                        if (reader.BaseStream != null && reader.BaseStream.CanRead)
                        {
                            rs = 0;
                            int bytesToRead = (int)Math.Min(buffer.Length, expectedSize - totalReceived);

                            // Use timeout control for read operations
                            var readTask = Task.Run(() => reader.ReadBytes(bytesToRead));
                            var completedTask = await Task.WhenAny(readTask, Task.Delay(30000)); // 30 seconds timeout

                            if (completedTask != readTask)
                            {
                                break;
                            }

                            byte[] data = await readTask;
                            if (data.Length == 0)
                            {
                                return; // Connection disconnected or transmission anomaly
                            }

                            await fileStream.WriteAsync(data, 0, data.Length);
                            totalReceived += data.Length;
                            _multiThreadProgress[progressKey] = existingProgress + totalReceived;
                        }
                        else
                        {
                            rs++;
                            if (rs > 2)
                            {
                                break;
                            }
                            await Task.Delay(500);
                        }
                    }
                }
                finally
                {
                    await Task.Delay(100);
                }
            }
        }

        private async Task ReceiveMultiThreadDataBlock1(string transferId, int threadIndex, long blockStart, long blockEnd, long actualStart, BinaryReader reader, string filePath, long existingProgress, byte command)
        {
            using (var fileStream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write))
            {
                fileStream.Seek(actualStart, SeekOrigin.Begin);
                int minbuffer = 64 * 1024;
                // Use the buffer size set by the configuration file
                long fbuffer = command == 0x11 ? bufferSize : minbuffer;
                byte[] buffer = new byte[fbuffer];

                long totalReceived = 0;
                long expectedSize = blockEnd - actualStart;
                string progressKey = $"{transferId}_{threadIndex}";
                await Task.Delay(100); // Wait a while for the stream to stabilize

                while (totalReceived < expectedSize)
                {
                    // Check whether the size of the data block to be read is correct
                    int bytesToRead = (int)Math.Min(buffer.Length, expectedSize - totalReceived);
                    byte[] data = reader.ReadBytes(bytesToRead);

                    if (data.Length == 0)
                    {
                        // Connection disconnected or transmission anomaly
                        _multiThreadProgress[progressKey] = existingProgress + totalReceived;
                        return;
                    }

                    await fileStream.WriteAsync(data, 0, data.Length);
                    totalReceived += data.Length;

                    // Update thread progress across transfers
                    _multiThreadProgress[progressKey] = existingProgress + totalReceived;
                }

                await fileStream.FlushAsync();
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Integer division, so the remainder is left out of the chunk size: 10 bytes over 3 parts
        /// gives 3. threadCount must not be 0, since it is the divisor.
        /// </summary>
        private long CalculateChunkSize(long fileSize, int threadCount)
        {
            long baseChunkSize = fileSize / threadCount;
            // Parts start at i * floor(size / n), the last one taking the remainder, as on the
            // client (TMClient.SendThreadSimpleAsync); a rounded-up size left holes in the file.
            return baseChunkSize;
        }



        /// <summary>
        /// Resolves the target path the same way ReceiveFileAsync does. A non-empty destPath is the
        /// full file path; otherwise the file goes in ReceivedFiles under the application folder,
        /// which is created if needed.
        /// </summary>
        private string GetFinalFilePath(string destPath, string fileName)
        {
            if (!string.IsNullOrEmpty(destPath))
            {
                return destPath;
            }

            string savePathroot = System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "ReceivedFiles"
            );

            if (!Directory.Exists(savePathroot))
            {
                Directory.CreateDirectory(savePathroot);
            }

            // Only the name's last part, so a name with folders in it stays in this folder.
            return System.IO.Path.Combine(savePathroot, System.IO.Path.GetFileName(fileName));
        }

        private void CleanupTransfer(string transferId)
        {
            _fileBlocks.TryRemove(transferId, out _);
            var keysToRemove = _multiThreadProgress.Keys.Where(k => k.StartsWith(transferId + "_")).ToList();
            foreach (var key in keysToRemove)
            {
                _multiThreadProgress.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Ends the accept loop. Clearing _isRunning first means the exception from the interrupted
        /// accept is not logged. Cancelling the token passed to StartAsync also ends the loop, but
        /// leaves the listener open. Connections already being served carry on either way.
        /// </summary>
        public void Stop()
        {
            _isRunning = false;
            _listener?.Stop();
        }
    }
    /// <summary>
    /// command
    /// </summary>
    public enum TransCmd
    {
        /// <summary>
        /// The ten base values run from 1 to 10, and the aliases below reuse them. Parsing any
        /// alias name therefore yields the same number, while turning a number back into a name may
        /// give any of the names that share it.
        /// </summary>
        CreateDirectory = 1,

        StatDiskSpace = 2,

        InitMigrateDirectory = 3,

        /// <summary>
        /// set vhd
        /// </summary>
        SetVHD = 4,
        MergeVHD = 5,
        ImportVM = 6,
        RegisgerVM = 7,
        PowerOnVM = 8,
        RemoveFiles = 9,
        RemoveDirectory = 10,

        // The names the sending (WELBELOR.HyperV.API) and receiving (AM.TransferServer) sides use for the same values.
        Create_ConfigPath = CreateDirectory,
        Share_NeteWork = StatDiskSpace,
        Init_MigrateStatus = InitMigrateDirectory, InitDirectory = InitMigrateDirectory, MigInitFolderCmd = InitMigrateDirectory, InitNewVmPath = InitMigrateDirectory,
        ChangeVHDParentPath = SetVHD, SetVhdParentCmd = SetVHD, MergeSSFile = SetVHD, MigrateMerge = SetVHD,
        ChangeVHDParentPath_MergeFile = MergeVHD, MergeDiskFile = MergeVHD,
        CreateReceiveVM_With_Child_Files = ImportVM,
        Import_VM_WithPlans = RegisgerVM, RegVm = RegisgerVM, RegVmCmd = RegisgerVM, RegVmFile = RegisgerVM,
        PowerOn_VM = PowerOnVM, StartVm = PowerOnVM, SetPowerOnCmd = PowerOnVM, PowerOn = PowerOnVM,
        Remove_Files = RemoveFiles, ClearTempFiles = RemoveFiles, MigClearDataCmd = RemoveFiles, ClearUp = RemoveFiles,
        Remove_Directory = RemoveDirectory
    }

    /// <summary>
    /// Sizes are in bytes. MaxLength (4 MiB) is the receive buffer used when the TransferBuffer
    /// setting is absent, zero or not a number.
    /// </summary>
    public static class TransferConstants
    {
        public const int MaxLength = 4 * 1024 * 1024;
        public const int MaxRelayLength = 64 * 1024;
        public const int DefaultThreadCount = 4;
        public const int DefaultChunkSize = 1024 * 1024;
        public const int MaxThreadCount = 16;
        public const int MinChunkSize = 64 * 1024;
    }
}
