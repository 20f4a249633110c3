/*
 * Holds a target node address and whether it is connected.
 */
namespace WELBELOR.HyperV.Common
{
    public class IscsiTarget
    {
        public string NodeAddress { get; set; }
        public bool IsConnected { get; set; }


    }
}
