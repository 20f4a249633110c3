// Stand-in for a vCenter/ESXi host that is up on its own, before any program logs in to it: serves the host model's
// datastore file service (Vim25Api.DatastoreFileService) on 127.0.0.1:<port> until it is stopped, so the host's HTTPS
// port answers a connect. The SDK stand-in of a program started later on the same model and port answers its calls
// in-process and presents the same certificate. Usage: VsphereStandIn.exe <port> [<model folder>]
using System;
using System.Threading;
using Vim25Api;

namespace VsphereStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            var service = DatastoreFileService.EnsureStarted(int.Parse(args[0]), args.Length > 1 ? args[1] : null);
            if (service == null)
            {
                Console.Error.WriteLine("127.0.0.1:" + args[0] + " is in use");
                return 1;
            }
            Console.WriteLine("listening 127.0.0.1:" + service.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
