/*
 * Holds a target portal's address and its port number.
 */
namespace WELBELOR.HyperV.Common
{
    public class IscsiTargetPortal
    {
        public string TargetPortalAddress { get; set; }
        public int TargetPortalPortNumber { get; set; }
    }
}
