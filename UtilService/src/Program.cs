/*
 * Entry point that hands one VmUtilService instance to the Windows service control manager, which
 * runs it until the service stops.
 */
using System.ServiceProcess;

namespace UtilService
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
                new VmUtilService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
