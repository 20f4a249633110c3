using System;
using System.Runtime.InteropServices;

namespace WELBELOR.HyperVClient
{
    /// <summary>
    /// Memory release after each VM and task (the Proxy's only Win32 call).
    /// </summary>
    static class WinAPI
    {
        [DllImport("kernel32.dll")]
        static extern int SetProcessWorkingSetSize(IntPtr process, int minSize, int maxSize);

        /// <summary>
        /// Collects, then asks Windows to trim the working set (-1, -1); where kernel32 is missing the trim is skipped.
        /// </summary>
        public static void ClearMemory()
        {
            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, -1, -1);
            }
            catch (Exception)
            {
            }
        }
    }
}
