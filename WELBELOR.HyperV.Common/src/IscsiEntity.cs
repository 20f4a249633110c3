/*
 * Holds an iSCSI server IP, its port as a string, and a target IQN.
 */
namespace WELBELOR.HyperV.Common
{
    public class IscsiEntity
    {
        public string ServerIP { get; set; }

        public string ServerPort { get; set; }

        public string TargetIQN { get; set; }
    }
}
