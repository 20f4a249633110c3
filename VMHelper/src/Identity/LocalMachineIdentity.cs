/*
 * Declares a three-level machine identity status and single-method readers that return the machine
 * GUID and the SMBIOS UUID as strings.
 */
using System.Management;
using Microsoft.Win32;

namespace VMHelper.Identity
{
    public enum MachineIdentityStatus
    {
        Complete,
        Incomplete,
        Unavailable,
    }

    public interface IMachineGuidReader
    {
        string Read();
    }

    public interface ISmbiosUuidReader
    {
        string Read();
    }
}
