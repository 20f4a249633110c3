// Stand-in for NetConnClr.CNetConnectMgr, the vendor's C++/CLI wrapper around the Windows SMB client
// (WNetAddConnection2 / WNetCancelConnection2). On this machine a "share" is a folder path: connecting
// succeeds when the folder exists; the connections made are remembered per instance.
using System.Collections.Generic;
using System.IO;

namespace NetConnClr
{
    public partial class CNetConnectMgr
    {
        const uint NO_ERROR = 0;
        const uint ERROR_BAD_NETPATH = 53;
        const uint ERROR_NOT_CONNECTED = 2250;

        private readonly HashSet<string> connected = new HashSet<string>();

        /// <summary>Win32 error code: 0 when the share folder is reachable.</summary>
        public uint Connect(string sharePath, string userName, string password)
        {
            if (string.IsNullOrEmpty(sharePath) || !Directory.Exists(sharePath))
            {
                return ERROR_BAD_NETPATH;
            }
            connected.Add(sharePath.TrimEnd('\\', '/'));
            return NO_ERROR;
        }

        public uint Disconnect(string sharePath)
        {
            return connected.Remove((sharePath ?? "").TrimEnd('\\', '/')) ? NO_ERROR : ERROR_NOT_CONNECTED;
        }
    }
}
