/*
 * Holds an open connection to an SMB share root and disconnects it once. TryOpen reduces a path to
 * its \\server\share root and calls the supplied connect function. Only when that returns 0 does
 * it hand back a lease holding the disconnect function. Close, Dispose and CloseAndLog all lead to
 * that same single disconnect, and every result is an integer code where 0 means success.
 */
using System;

namespace VMHelper.Relocate
{
    public sealed class VmRecoverySmbConnectionLease : IDisposable
    {
        private const int ErrorBadNetName = 0x43;
        private const int ErrorNotConnected = 2250;
        private const string LongUncPrefix = "\\\\?\\UNC\\";
        /// <summary>
        /// Cleared on the first Close, so a later Close or Dispose returns 0 without disconnecting
        /// again.
        /// </summary>
        private Func<int> _disconnect;

        private VmRecoverySmbConnectionLease(string shareRoot, Func<int> disconnect)
        {
            ShareRoot = shareRoot;
            _disconnect = disconnect;
        }

        public string ShareRoot { get; private set; }

        /// <summary>
        /// Returns ErrorBadNetName when the path has no share root, the connect result when it is
        /// nonzero, else 0 with a lease; lease stays null on every failure.
        /// </summary>
        public static int TryOpen(string requestedPath, Func<string, int> connect, Func<int> disconnect, out VmRecoverySmbConnectionLease lease)
        {
            lease = null;
            string shareRoot;
            if (!TryGetShareRoot(requestedPath, out shareRoot))
            {
                return ErrorBadNetName;
            }

            var connectResult = connect(shareRoot);
            if (connectResult != 0)
            {
                return connectResult;
            }

            lease = new VmRecoverySmbConnectionLease(shareRoot, disconnect);
            return 0;
        }

        public int Close()
        {
            var disconnect = _disconnect;
            if (disconnect == null)
            {
                return 0;
            }

            _disconnect = null;
            return disconnect();
        }

        /// <summary>
        /// An exception from the disconnect becomes its HResult, so the caller always gets a code
        /// and a log line such as "operation=copy, result=warning, code=5, shareRoot=\\srv\share,
        /// impact=warning-only".
        /// </summary>
        public int CloseAndLog(string operation, Action<string> writeLog)
        {
            int closeResult;
            try
            {
                closeResult = Close();
            }
            catch (Exception ex)
            {
                closeResult = ex.HResult;
            }

            var benign = IsBenignCloseCode(closeResult);
            writeLog(
                "operation=" + operation
                + ", result=" + (benign ? "success" : "warning")
                + ", code=" + closeResult
                + ", shareRoot=" + ShareRoot
                + ", impact=" + (benign ? "none" : "warning-only"));
            return closeResult;
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// ErrorNotConnected is treated like 0, so closing a share that is no longer connected is
        /// logged as success.
        /// </summary>
        public static bool IsBenignCloseCode(int code)
        {
            return code == 0 || code == ErrorNotConnected;
        }

        /// <summary>
        /// Accepts plain UNC or the \\?\UNC\ long form: "\\?\UNC\srv\share\dir" becomes
        /// "\\srv\share\dir", the server ends at index 5, the share runs from 6 to the backslash at
        /// 11, giving "\\srv\share". Null, empty or non-UNC paths give false.
        /// </summary>
        public static bool TryGetShareRoot(string requestedPath, out string shareRoot)
        {
            shareRoot = null;
            if (string.IsNullOrEmpty(requestedPath))
            {
                return false;
            }

            var normalized = requestedPath;
            if (normalized.StartsWith(LongUncPrefix, StringComparison.OrdinalIgnoreCase))
            {
                normalized = "\\\\" + normalized.Substring(LongUncPrefix.Length);
            }

            if (!normalized.StartsWith("\\\\", StringComparison.Ordinal))
            {
                return false;
            }

            var serverEnd = normalized.IndexOf('\\', 2);
            // Rejects an empty server name, as in "\\\share" with its separator at index 2, and a
            // path with no separator after the server (-1).
            if (serverEnd <= 2)
            {
                return false;
            }

            var shareStart = serverEnd + 1;
            // Rejects a missing or empty share name, as in "\\srv\" or "\\srv\\x".
            if (shareStart >= normalized.Length || normalized[shareStart] == '\\')
            {
                return false;
            }

            var shareEnd = normalized.IndexOf('\\', shareStart);
            if (shareEnd < 0)
            {
                shareEnd = normalized.Length;
            }

            if (shareEnd <= shareStart)
            {
                return false;
            }

            shareRoot = normalized.Substring(0, shareEnd);
            return true;
        }
    }
}
