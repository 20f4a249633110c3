/*
 * Job context for a fast delete, adding the host address and the iSCSI service address and port to
 * the shared context.
 */
namespace WELBELOR.HyperV.Common
{
    public class FastDeleteContext : BaseContext
    {
        public string HostIP { get; set; }

        public string IscsiServiceAddr { get; set; }

        public int IscsiPort { get; set; }
    }
}
