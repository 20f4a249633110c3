// Stand-in for NetConnClr (see CNetConnectMgr.cs): the members VMM65 calls. The token of a manager stands for
// the logon of its connections: a handle that CScopedImpersonation accepts while the manager holds a connection.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace NetConnClr
{
    public partial class CNetConnectMgr
    {
        internal static readonly ConcurrentDictionary<long, CNetConnectMgr> Tokens = new ConcurrentDictionary<long, CNetConnectMgr>();
        static long s_nextToken;
        long m_token;

        /// <summary>Cancels every connection this manager made.</summary>
        public uint Disconnect()
        {
            connected.Clear();
            return NO_ERROR;
        }

        /// <summary>The logon token of this manager's connections; zero while it holds none.</summary>
        public IntPtr GetTokenHandle()
        {
            if (connected.Count == 0)
                return IntPtr.Zero;
            if (m_token == 0)
            {
                m_token = Interlocked.Increment(ref s_nextToken);
                Tokens[m_token] = this;
            }
            return new IntPtr(m_token);
        }
    }

    /// <summary>
    /// Stand-in for the scoped impersonation of a logon token: it is in force when the token is one a manager
    /// handed out and that manager still holds a connection; otherwise GetError is ERROR_INVALID_HANDLE.
    /// </summary>
    public sealed class CScopedImpersonation : IDisposable
    {
        const int ERROR_INVALID_HANDLE = 6;
        readonly bool m_impersonating;

        public CScopedImpersonation(IntPtr token)
        {
            CNetConnectMgr mgr;
            m_impersonating = token != IntPtr.Zero && CNetConnectMgr.Tokens.TryGetValue(token.ToInt64(), out mgr) && mgr.GetTokenHandle() == token;
        }

        public bool IsImpersonating()
        {
            return m_impersonating;
        }

        public int GetError()
        {
            return m_impersonating ? 0 : ERROR_INVALID_HANDLE;
        }

        public void Dispose()
        {
        }
    }
}
