using System.Configuration;

namespace ISCSIService
{
    /// <summary>
    /// Settings of the service (App.config): the address and the port its iSCSI targets are served at.
    /// </summary>
    internal static class ACBISCSI
    {
        public static string MainIpAddress = ConfigurationManager.AppSettings.Get("MainIpAddress") ?? "127.0.0.1";

        public static int IscsiPort = GetPort("ISCSIPort", 3261);

        public static int IscsiRpcPort = GetPort("ISCSIRpcPort", 9085);

        /// <summary>
        /// Prefix of the HTTP listener whose RemoveSession path ends an initiator's session.
        /// </summary>
        public static string AdminPrefix = ConfigurationManager.AppSettings.Get("AdminPrefix") ?? "http://127.0.0.1:9084/";

        private static int GetPort(string key, int defaultPort)
        {
            int port;
            if (!int.TryParse(ConfigurationManager.AppSettings.Get(key), out port) || port <= 0)
            {
                port = defaultPort;
            }
            return port;
        }
    }
}
