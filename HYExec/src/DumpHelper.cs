/*
 * Writes minidumps of the running process through dbghelp's MiniDumpWriteDump. InitAutoDump hooks
 * the AppDomain unhandled-exception event so that a crash produces a dump. That handler goes
 * through CreateDump, which can also be called on its own. Both fall back to a crashes folder
 * under the parent of the application base directory when no directory is given.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace HYExec
{
    public static class DumpHelper
    {
        /// <summary>
        /// Registers a handler that writes a mini dump file when the process hits an unhandled exception.
        /// </summary>
        /// <param name="storageDirectory">Directory for the dump files; defaults to a "crashes" folder beside the application folder.</param>
        /// <param name="dmpFileName">Name used for the dump file; defaults to a timestamped name.</param>
        public static void InitAutoDump(string storageDirectory = null, string dmpFileName = null)
        {
            // The default is worked out once here and captured by the handler, so every later
            // crash writes to the same folder.
            if (string.IsNullOrEmpty(storageDirectory) )
            {
                DirectoryInfo di = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                storageDirectory = di.Parent.FullName + "\\crashes\\";

            }
          
            AppDomain.CurrentDomain.UnhandledException += ( s, e) =>
               {
                   // Any failure while dumping, such as a missing dbghelp.dll or a folder that
                   // cannot be created, is swallowed so the handler itself never throws.
                   try
                   {
                        if (!Directory.Exists(storageDirectory))
                        {
                            Directory.CreateDirectory(storageDirectory);

                        }

    
                        // The default name is only precise to the second, so two crashes in the
                        // same second target the same file.
                        var dmpFilename = $"Crash_{DateTime.Now:yyyyMMdd_HHmmss}.dmp";
                        if (dmpFileName != null && dmpFileName != "")
                        dmpFilename = dmpFileName;

                        // The requested type is passed in and CreateDump writes with it.
                        CreateDump(storageDirectory, dmpFilename, MiniDumpType.MiniDumpNormal);

                    }
                   catch (Exception)
                      { }
                   


               };

        }
  



        /// <summary>
        /// The SafeHandle keeps the stream's handle alive for the duration of the call. CreateDump
        /// passes zero for the three trailing pointers, so no exception, user-stream or callback
        /// data is added.
        /// </summary>
        [DllImport("dbghelp.dll", EntryPoint = "MiniDumpWriteDump", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        static extern bool MiniDumpWriteDump(
            IntPtr hProcess,
            uint processId,
            SafeHandle hFile,
            MiniDumpType dumpType,
            IntPtr expParam,
            IntPtr userStreamParam,
            IntPtr callbackParam);

        /// <summary>
        /// Creates a mini dump file in the specified directory, overwriting any previous file.
        /// </summary>
        /// <param name="crashesDir"></param>
        /// <param name="crashesFile"></param>
        /// <param name="type"></param>

        public static void CreateDump(string crashesDir, string crashesFile, MiniDumpType type)
        {
            // Unlike the crash handler, this path does not create the folder, so the FileStream
            // below throws if the folder is missing.
            if((crashesDir == null) ||  (crashesDir == ""))
            {
                DirectoryInfo di = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                crashesDir = di.Parent.FullName + "\\crashes\\";

            }
          
            // The name is wrapped as Crash_{name}.dmp; for example, crashesFile "manual" under
            // dumps\ gives dumps\Crash_manual.dmp.
            string path = Path.Combine(crashesDir, "Crash_" + crashesFile + ".dmp");
            // FileMode.Create truncates an existing file of the same name, and FileShare.None
            // keeps other openers out while the native writer fills it.
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                Process p = Process.GetCurrentProcess();
                MiniDumpWriteDump(
                    p.Handle,
                    (uint)p.Id,
                    fs.SafeFileHandle,
                    type,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    IntPtr.Zero);

                
            }
        }

        /// <summary>
        /// Values go unchanged to MiniDumpWriteDump and can be OR-ed together; MiniDumpNormal is
        /// zero, so it adds nothing when combined.
        /// </summary>
        [Flags]
        public enum MiniDumpType
        {
            MiniDumpNormal = 0x00000000,
            MiniDumpWithDataSegs = 0x00000001,
            MiniDumpWithFullMemory = 0x00000002,
            MiniDumpWithHandleData = 0x00000004,
            MiniDumpScanMemory = 0x00000010,
            MiniDumpWithUnloadedModules = 0x00000020,
            MiniDumpWithIndirectlyReferencedMemory = 0x00000040,
            MiniDumpFilterMemory = 0x00000080,
            MiniDumpScanInaccessiblePartialPages = 0x00000100,
            MiniDumpWithProcessThreadData = 0x00000100,
            MiniDumpWithPrivateReadWriteMemory = 0x00000200,
            MiniDumpWithoutOptionalData = 0x00000400,
            MiniDumpWithFullMemoryInfo = 0x00000800,
            MiniDumpWithThreadInfo = 0x00001000,
            MiniDumpWithCodeSegs = 0x00002000,
        }
    }
}
