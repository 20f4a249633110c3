/*
 * Sends one ICMP echo to a host name or address with Ping's default timeout, and returns true only
 * for a Success reply.
 */
using System.Net.NetworkInformation;


namespace VMHelper
{
    public class AmPing
    {
        public static bool Ping(string hostIpOrName)
        {
            var ping = new Ping();
            var result = ping.Send(hostIpOrName);
            if(result.Status== IPStatus.Success)
            {
                return true;
            }
            return false;
        }
    }
}
