/*
 * Identifies a machine by computer name and IP address, with a flag for whether that address is
 * IPv6.
 */
namespace WELBELOR.HyperV.Common
{
    public class OwnerMachine
    {
        public string ComputerName { get; set; }

        public string IpAddress { get; set; }

        public bool isIPV6 { get; set; }
    }
}
