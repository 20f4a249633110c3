/*
 * Holds a target's IQN, its name and a list of initiator IDs.
 */
namespace WELBELOR.HyperV.Common
{
    public class IscsiServerTarget
    {
        public string TargetIqn { get; set; }

        public string TargetName { get; set; }
        public string[] InitiatorIds { get; set; }
    }
}
