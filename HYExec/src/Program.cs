/*
 * Runs one backup, restore, fast-restore, fast-delete, migrate or status task described in a
 * shared-memory block, then exits with a stored result code. Main takes the block name from the
 * command line and maps /dev/shm/<name>. Its header holds ints for the total size at 0, a cancel
 * status at 4 and the task id at 8, followed by a length-prefixed UTF-8 function name and
 * parameter from 12; the block's last int gives the offset of a reply area. The task runs on a
 * worker thread while the main thread polls the cancel field. InitializeSharedMemory must set the
 * static accessor, BUFFER_SIZE and USRBUF_OFST before any helper reads or writes.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using RPC.VM;
using System.Net.Sockets;
using Newtonsoft.Json;
using WELBELOR.HyperVClient;
using WELBELOR.HyperV.Common;

namespace HYExec
{
    class Program
    {
        // single memory mapped view account
        static MemoryMappedFile mmf;
        /// <summary>
        /// Shared by every read and write helper; it stays null until InitializeSharedMemory
        /// succeeds.
        /// </summary>
        static MemoryMappedViewAccessor accessor;

        // shared memory key
        static string SHARED_MEMORY_NAME = "ZENLALIAHyperVAgent_SharedMemory";

        /// <summary>
        /// Upper bound for WriteString, which requires every write to end strictly below it; it
        /// stays 4 unless the header's size field is larger.
        /// </summary>
        static int BUFFER_SIZE = 4;
        /// <summary>
        /// Start of the reply area, read from the block's last int; WriteString offsets are
        /// relative to it.
        /// </summary>
        static int USRBUF_OFST = 0;
        /// <summary>
        /// Used as the process exit code. Each Do method stores the proxy's return value here, so
        /// 65535 remains when the command is unknown or is setstatus.
        /// </summary>
        static int EXIT_RRROR = 65535;
        /// <summary>
        /// Default IVCenterPort for the first VM of a backup request.
        /// </summary>
        const int ProcessCallBackPort = 9078;
         const int IscsiRequestPort = 9085;
        static void Main(string[] args)
        {
            DumpHelper.InitAutoDump();
 
            string strExec = "";
            string strExecName = "";

            string strParam = "";
            // Only positions 0, 2 and 4 are read. The block name must be replaced before
            // InitializeSharedMemory builds the path from it.
            if ((args != null) && (args.Length>0))

           
            {
                strExec = args[0];

                if (args.Length > 2)
                {
                    strExecName = args[2];
                    SHARED_MEMORY_NAME = strExecName;

                    if (args.Length > 4)
                    {
                        strParam = args[4];

						LogManager.Instance.InitLog(strParam);
					}
                }
                   
 
             }

            // Initialize initial shared memory.
            if (!InitializeSharedMemory())
            {
                return;
            }

          

            try
            {
                // A task id of zero or less ends Main without running anything, so the process
                // exits with code 0.
                int iTaskID = GetTaskID();
                if(iTaskID>0)
                {
                    string strFuncName = "";
                    string strFunParam = "";

                    // On this path StartTaskFromThread ends the process with Environment.Exit, so
                    // control does not come back here.
                    if (GetTaskCallFunctionAndParam(out strFuncName, out strFunParam) == true)
                    {
                        StartTaskFromThread(iTaskID, strFuncName, strFunParam);
                    }
                    else
                    {
                        return;
                    }
                }
                
             
 

             }
            finally
            {

                if (accessor != null) accessor.Dispose();
                if (mmf != null) mmf.Dispose();
               

            }
          


        }

        static void StartTaskFromThread(int iTaskID, string strFuncName, string strFunParam)
        {
            
   
            Thread th = new Thread(() =>
            {
                // An exception here is unhandled on the worker thread, so it reaches the
                // crash-dump handler rather than the polling loop.
                ProcessCommand(iTaskID, strFuncName, strFunParam);
            });

            th.IsBackground = true;
            th.Start();


            // The main thread waits in two-second slices and checks the cancel field after each
            // unfinished slice. On cancel it reports status 5 through the setstatus branch on this
            // thread, then stops polling and waits for the worker without a limit.
            bool isThreadEnd = th.Join(2000);
          
            while (!isThreadEnd)
            {
                bool isCancel = GetTaskIsCancel();
                if (isCancel == true)
                {
					ProcessCommand(iTaskID, "setstatus", "5");
                    break;
                }


                isThreadEnd = th.Join(2000);


            }

            th.Join();
           
            Environment.Exit(EXIT_RRROR );
   
        }
        static int ReadInt(ref int offset)
        {
            int value = accessor.ReadInt32(offset);
            offset += Marshal.SizeOf(typeof(int));
            return value;
        }
		static int ReadInt(int offset)
		{
			int value = accessor.ReadInt32(offset);
			return value;
		}
		/// <summary>
		/// A field is a 4-byte length followed by that many UTF-8 bytes. A length of zero or less
		/// yields an empty string with only the length consumed. For example, length 6 at offset 12
		/// reads six bytes from 16 and leaves offset at 22.
		/// </summary>
		static string ReadString(ref int offset)
        {
            int strLen = ReadInt(ref offset);
            if (strLen > 0)
            {
                byte[] buffer = new byte[strLen];
                accessor.ReadArray<byte>(offset, buffer, 0, strLen);
                String str = System.Text.Encoding.UTF8.GetString(buffer, 0, strLen );
                offset += strLen;
                return str;
            }
            else
            {
                return "";
            }
        }

		

		static bool WriteString(int offset, string data)
        {
            char[] w = data.ToCharArray();
            if (w.Length != 0)
            {
                int Offset = USRBUF_OFST + offset;
                 if ((Offset + w.Length) < BUFFER_SIZE)
               
                {
                    accessor.WriteArray<char>(Offset, w, 0, w.Length);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Writes raw bytes into the reply area with no length prefix, and refuses empty data. For
        /// example, with BUFFER_SIZE 4096 and USRBUF_OFST 1024, 100 bytes at offset 0 end at 1124
        /// and are written.
        /// </summary>
        static bool WriteString(int offset, byte[] data)
        {
            if (data.Length != 0)
            {
                int Offset = USRBUF_OFST + offset;
                if ((Offset + data.Length) <BUFFER_SIZE )
                {
                    accessor.WriteArray<byte>(Offset, data, 0, data.Length);
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// A named shared memory is private to one process under Mono, so the agent's block is the file of that name
        /// under /dev/shm; capacity 0 maps the whole file.
        /// </summary>
        static string SharedMemoryPath { get { return "/dev/shm/" + SHARED_MEMORY_NAME; } }

        static bool InitializeSharedMemory()
        {
 
            try
            {
                // FileMode.Open requires the file to exist already. A missing file, or a size
                // field that puts the next read outside the view, ends in the catch, and Main then
                // returns.
                mmf = MemoryMappedFile.CreateFromFile(SharedMemoryPath, System.IO.FileMode.Open, null, 0);
                accessor = mmf.CreateViewAccessor();


                int buff = ReadInt(0);
                // The first int is the block's total size. BUFFER_SIZE takes it when it exceeds
                // the default, and the file is mapped again at its full length.
                if (buff > BUFFER_SIZE)
                {
                    BUFFER_SIZE = buff;
                    mmf = MemoryMappedFile.CreateFromFile(SharedMemoryPath, System.IO.FileMode.Open, null, 0);
                    accessor = mmf.CreateViewAccessor();
                  

                }
                
                // The last int of the block holds the reply offset; for example, a size of 4096
                // reads it from 4092.
                USRBUF_OFST = ReadInt(buff - Marshal.SizeOf(typeof(int)));
 
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error initializing shared memory: " + ex.Message);
 
            }
            return false;
        }

        static void ResetSharedMemory()
        {
            // Reset the strings
            if (accessor != null)
            {
                WriteStringToSharedMemory("");
 
            }
 
        }

        /// <summary>
        /// Writes a 4-byte length at offset 0 and the UTF-8 bytes from offset 4, without using
        /// USRBUF_OFST, so the text lands on the header's size and cancel fields.
        /// </summary>
        static void WriteStringToSharedMemory(string text)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            int stringLength = bytes.Length;

            accessor.Write(0, stringLength);
            accessor.WriteArray(sizeof(int), bytes, 0, bytes.Length);


        }

        /// <summary>
        /// Status 5 in the second int means cancel, the same value the cancel path then reports
        /// through setstatus.
        /// </summary>
        static bool GetTaskIsCancel()
        {
            int offset = Marshal.SizeOf(typeof(int));
            int value = ReadInt(offset);
            if (value == 5 )
                return true;
            else
                return false;
         }
        static int GetTaskID()
        {
            int offset = (Marshal.SizeOf(typeof(int))*2);
            int value = ReadInt(offset);
            return value;
        }
        static bool GetTaskCallFunctionAndParam(out string strFuncName, out string strFunParam)
        {
            // The name and parameter follow the three header ints. Reading past the view throws;
            // the error is printed and false is returned, so Main ends.
            int offset = (Marshal.SizeOf(typeof(int)) * 3);
            strFuncName = "";
            strFunParam = "";
            try
            {

                strFuncName = ReadString(ref offset);
                strFunParam = ReadString(ref offset);
				return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading command: " + ex.Message);

              }
            return false;


        }


        
        static bool WriteKeyValue(string keyName, string keyValue)
        {
            return false;
        }


        static void ProcessCommand(int iTaskID, string call, string data)
        {
            // Matching ignores case because the name is lowered first. An unknown name only writes
            // a message into shared memory.
            switch (call.ToLower())
            {
                case "backup":
                    DoBackup(data, iTaskID);
                    break;
                case "backupv2":
                    DoBackupV2(data, iTaskID);
                    break;
                case "restore":
                    DoRestore(data, iTaskID);
                    break;
                case "restorev2":
                    DoRestoreV2(data, iTaskID);
                    break;
                case "fastrestore":
                    DoFastRestore(data, iTaskID);
                    break;
                case "fastdelete":
                    DoFastDelete(data, iTaskID);
                    break;
                case "migrate":
                    DoMigrate(data, iTaskID);
                    break;
                case "setstatus":
                    // A non-numeric status leaves iStatus at 0, and 0 is still sent.
                    int iStatus = 0;
                    int.TryParse(data, out iStatus);
                    Proxy.SetTaskStatus(iTaskID, iStatus);
                    break;
                default:
                    WriteStringToSharedMemory("Unknown command: " + call);
                    break;
            }
         }

        static void DoBackup(string backupParam, int iTaskID, string ip = "")
        {
            VMBackupExecParam execParam = JsonConvert.DeserializeObject<VMBackupExecParam>(backupParam);
            // Expects at least one entry in BackupVMs. Only the first VM gets the default port,
            // and only when its own port is 0.
            if (execParam.BackupVMs[0].IVCenterPort == 0)
                execParam.BackupVMs[0].IVCenterPort = ProcessCallBackPort;

            Proxy.SetCallbackAddress("", (short)0);
            int iRet = Proxy.BackupExec(iTaskID, execParam);
            EXIT_RRROR = iRet;
        }

        static void DoBackupV2(string backupParam, int iTaskID, string ip = "")
        {
            VMBackupExecParamV2 execParam = JsonConvert.DeserializeObject<VMBackupExecParamV2>(backupParam);

            Proxy.SetCallbackAddress("", (short)0);
            int iRet = Proxy.BackupExecV2(iTaskID, execParam);
            EXIT_RRROR = iRet;
        }

        static void DoRestore(string restoreParam, int iTaskID, string ip = "")
        {
            VMRestoreExecParam execParam = JsonConvert.DeserializeObject<VMRestoreExecParam>(restoreParam);

            Proxy.SetCallbackAddress("", (short)0);
            int iRet = Proxy.RecoveryExec(iTaskID, execParam);
            EXIT_RRROR = iRet;
        }

        static void DoRestoreV2(string restoreParam, int iTaskID, string ip = "")
        {
            VMRestoreExecParamV2 execParam = JsonConvert.DeserializeObject<VMRestoreExecParamV2>(restoreParam);

            Proxy.SetCallbackAddress("", (short)0);
            int iRet = Proxy.RecoveryExecV2(iTaskID, execParam);
            EXIT_RRROR = iRet;
        }

        static void DoFastRestore(string restoreParam, int iTaskID, string ip = "")
        {
            VMFastRestoreExecParam execParam = JsonConvert.DeserializeObject<VMFastRestoreExecParam>(restoreParam);

            // Backup and restore pass port 0, while fast restore, fast delete and migrate pass
            // this port to SetCallbackAddress.
            Proxy.SetCallbackAddress("", (short)ProcessCallBackPort);
            string strResult;
            int iRet = Proxy.RecoveryInstantExec(iTaskID, execParam, out strResult);
            // A null result becomes empty, which WriteString refuses, so nothing is written back.
            if (string.IsNullOrEmpty(strResult))
                strResult = "";

            UTF8Encoding encoding = new UTF8Encoding();
            byte[] resultBytes = encoding.GetBytes(strResult);
            // The result goes to the start of the reply area. If it does not fit below
            // BUFFER_SIZE, WriteString returns false and nothing is written.
            WriteString(0, resultBytes);
            EXIT_RRROR = iRet;
        }

        static void DoFastDelete(string data, int iTaskID, string ip = "")
        {
            VMFastRestoreDeleteParam execParam = JsonConvert.DeserializeObject<VMFastRestoreDeleteParam>(data);

            Proxy.SetCallbackAddress("", (short)ProcessCallBackPort);
            int iRet = Proxy.FastRestoreDelete(iTaskID, execParam);
            EXIT_RRROR = iRet;
        }

        static void DoMigrate(string data, int iTaskID, string ip = "")
        {
            VMRelocateExecParam execParam = JsonConvert.DeserializeObject<VMRelocateExecParam>(data);

            Proxy.SetCallbackAddress("", (short)ProcessCallBackPort);
            int iRet = Proxy.MigrateVMachine(iTaskID, execParam);
            EXIT_RRROR = iRet;
        }
     


    }
}
