using System;
using System.Runtime.InteropServices;

namespace WELBELOR.HyperV.API
{
    /// <summary>
    /// Win32 calls used to check an account (LogonUser types and providers are in API.cs).
    /// </summary>
    public static class WinAPI
    {
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);
    }
}
