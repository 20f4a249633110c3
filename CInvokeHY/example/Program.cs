using System;
using System.Runtime.InteropServices;

namespace CInvokeHY.Example
{
    /// <summary>
    /// Calls the exported functions the way the native caller does: GetVCenter, then GetVMDetail for each
    /// VM id given on the command line; each result is read as a UTF-16 string and released with FreeMemory.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            Print(ExportedFunctions.GetVCenter());
            foreach (string vmId in args)
                Print(ExportedFunctions.GetVMDetail(vmId));
        }

        static void Print(IntPtr ptr)
        {
            Console.WriteLine(Marshal.PtrToStringUni(ptr));
            ExportedFunctions.FreeMemory(ptr);
        }
    }
}
