using System;
using System.Linq;

namespace VMM65
{
    internal static class VsphereDatastoreUrl
    {
        internal static string Build(string serverAddress, int serverPort,
                                     VsphereDsPlacement placement, string datastoreRelativePath)
        {
            if (string.IsNullOrWhiteSpace(serverAddress))
                throw new ArgumentException("Server address is required.", "serverAddress");
            if (placement == null)
                throw new ArgumentNullException("placement");
            if (string.IsNullOrWhiteSpace(datastoreRelativePath))
                throw new ArgumentException("Datastore path is required.", "datastoreRelativePath");

            // Backslashes become slashes and outer slashes are trimmed, so "\vm1\a.vmx" gives
            // "vm1/a.vmx". An inner "a//b" leaves an empty segment and is rejected.
            var normalized = datastoreRelativePath.Replace('\\', '/').Trim('/');
            var segments = normalized.Split('/');
            if (segments.Length == 0 || segments.Any(segment => string.IsNullOrWhiteSpace(segment) || segment == "." || segment == ".."))
            {
                throw new ArgumentException("Datastore path is unsafe.", "datastoreRelativePath");
            }

            // Each segment is escaped on its own, so separators survive while "my vm" becomes
            // "my%20vm".
            var encoded = string.Join("/", segments.Select(Uri.EscapeDataString).ToArray());
            var authority = serverAddress.Trim();
            // Port 0 or 443 is omitted; 8443 gives "host:8443".
            if (serverPort != 0 && serverPort != 443)
                authority = authority + ":" + serverPort;
            return "https://" + authority + "/folder/" + encoded
                + "?dcPath=" + Uri.EscapeDataString(placement.DatacenterInventoryPath)
                + "&dsName=" + Uri.EscapeDataString(placement.DatastoreName);
        }
    }
}
