/*
 * Chooses how backup control talks to a host: a host that is not free ESXi gets a
 * VsphereSdkBackupControl, and a free ESXi host gets a FreeEsxiSshBackupControl over an SSH
 * client. The three-argument overload passes no client, so the factory builds one itself.
 */
using VMHelper;
using VMHelper.Backup;

namespace VMM65
{
    internal static class EsxiBackupControlFactory
    {
        internal static IEsxiBackupControl Create(
            bool isFreeEsxi,
            ServiceUtil service,
            CErrorInfo errorInfo)
        {
            return Create(isFreeEsxi, service, errorInfo, null);
        }

        internal static IEsxiBackupControl Create(
            bool isFreeEsxi,
            ServiceUtil service,
            CErrorInfo errorInfo,
            IEsxiBackupSshClient sshClient)
        {
            if (!isFreeEsxi)
            {
                return new VsphereSdkBackupControl(errorInfo);
            }

            // When no client is supplied, one is built from the service's address and credentials
            // on SSH port 22, so service is required only in this case. A supplied client is used
            // as is.
            if (sshClient == null)
            {
                if (service == null)
                {
                    throw new System.ArgumentNullException("service");
                }

                EsxiBackupSshTransport transport =
                    new EsxiBackupSshTransport(
                        service.GetIpAddr(),
                        22,
                        service.GetUserName(),
                        service.GetPassword());
                sshClient = new EsxiBackupSshClient(transport);
            }

            return new FreeEsxiSshBackupControl(sshClient, errorInfo);
        }
    }
}
