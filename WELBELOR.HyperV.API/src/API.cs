/*
 * Declares plain data shapes for describing a Windows network resource, along with the logon type
 * and logon provider codes. Each enum member has an explicit number rather than an implicit
 * ordinal, and LogonType has no member with the value 6.
 */
using System.Security.Principal;
using System.Security.Cryptography;

namespace WELBELOR.HyperV.API
{
    /// <summary>
    /// Four numeric fields come first, then four strings, all public and mutable with no
    /// validation.
    /// </summary>
    public struct NETRESOURCE
    {
        public uint dwScope;
        public uint dwType;
        public uint dwDisplayType;
        public uint dwUsage;
        public string lpLocalName;
        public string lpRemoteName;
        public string lpComment;
        public string lpProvider;
    }

    public enum LogonType
    {
        LOGON32_LOGON_INTERACTIVE = 2,
        LOGON32_LOGON_NETWORK = 3,
        LOGON32_LOGON_BATCH = 4,
        LOGON32_LOGON_SERVICE = 5,
        LOGON32_LOGON_UNLOCK = 7,
        LOGON32_LOGON_NETWORK_CLEARTEXT = 8,
        LOGON32_LOGON_NEW_CREDENTIALS = 9
    }

    public enum LogonProvider
    {
        LOGON32_PROVIDER_DEFAULT = 0,
        LOGON32_PROVIDER_WINNT35 = 1,
        LOGON32_PROVIDER_WINNT40 = 2,
        LOGON32_PROVIDER_WINNT50 = 3
    }
}
