/*
 * Hosts the relay as a Windows service by handing a single RelayService instance to the service
 * run loop.
 */
using System.ServiceProcess;

namespace AM.RelayServer
{
    internal static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new RelayService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
