/*
 * Restore settings extended with whether to power the VM on and with a network mapping.
 */
namespace WELBELOR.HyperV.Common
{
    public class FastRestoreContext : RestoreContext
    {
        public bool PowerOn { set; get; }

        public MigrateNetwork Network { set; get; }
    }
}
