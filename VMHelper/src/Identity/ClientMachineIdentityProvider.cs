/*
 * Derives stable, hashed identifiers for a Windows client from the registry MachineGuid and the
 * SMBIOS UUID read through WMI. Capture reads both sources through replaceable readers and
 * swallows their errors. It then blanks values that are not GUIDs or are unusable UUIDs, and
 * passes the rest to the hasher. The hasher normalizes each GUID and produces domain-separated
 * SHA-256 hex digests: one per source, and a combined client ID only when both are present.
 * Capture then rewrites the diagnostic to say which source failed.
 */
namespace VMHelper.Identity
{
    using System;
    using System.Collections.Generic;
    using System.Management;
    using System.Security.Cryptography;
    using System.Text;
    using Microsoft.Win32;

    public sealed class ClientMachineIdentitySnapshot
    {
        public int Version { get; internal set; }
        public MachineIdentityStatus Status { get; internal set; }
        public string ClientMachineId { get; internal set; }
        public string OsInstallationId { get; internal set; }
        public string HardwareSystemId { get; internal set; }
        public IList<string> MissingFields { get; internal set; }
        public string Diagnostic { get; internal set; }
    }

    public static class MachineIdentityHasher
    {
        public const int CurrentVersion = 1;

        /// <summary>
        /// Status is Complete with both inputs, Incomplete with one and Unavailable with none; the
        /// combined ClientMachineId stays empty unless both parse as GUIDs.
        /// </summary>
        public static ClientMachineIdentitySnapshot Create(string machineGuid, string smbiosUuid)
        {
            string normalizedGuid = NormalizeGuid(machineGuid);
            string normalizedUuid = NormalizeGuid(smbiosUuid);
            List<string> missing = new List<string>();
            if (string.IsNullOrEmpty(normalizedGuid)) missing.Add("machineGuid");
            if (string.IsNullOrEmpty(normalizedUuid)) missing.Add("smbiosUuid");

            string osInstallationId = string.IsNullOrEmpty(normalizedGuid) ? string.Empty :
                Digest("acb-os-installation-v1", normalizedGuid);
            string hardwareSystemId = string.IsNullOrEmpty(normalizedUuid) ? string.Empty :
                Digest("acb-hardware-system-v1", normalizedUuid);
            string clientMachineId = missing.Count == 0 ?
                Digest("acb-client-machine-v1", normalizedGuid, normalizedUuid) : string.Empty;

            return new ClientMachineIdentitySnapshot
            {
                Version = CurrentVersion,
                Status = missing.Count == 0 ? MachineIdentityStatus.Complete :
                    missing.Count == 2 ? MachineIdentityStatus.Unavailable : MachineIdentityStatus.Incomplete,
                ClientMachineId = clientMachineId,
                OsInstallationId = osInstallationId,
                HardwareSystemId = hardwareSystemId,
                MissingFields = missing,
                Diagnostic = missing.Count == 0 ? "none" : "source-unavailable"
            };
        }

        /// <summary>
        /// Unparseable or blank input becomes an empty string; a valid GUID in any accepted format
        /// becomes uppercase hyphenated text, so braces and letter case do not change the hash.
        /// </summary>
        private static string NormalizeGuid(string value)
        {
            Guid parsed;
            if (string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value.Trim(), out parsed))
                return string.Empty;
            return parsed.ToString("D").ToUpperInvariant();
        }

        /// <summary>
        /// The payload is the domain followed by "|byteLength:value" for each value, where the
        /// length is counted in UTF-8 bytes. For example, Digest("d", "AB") hashes "d|2:AB". Length
        /// prefixes keep value boundaries unambiguous, and the result is uppercase hex without
        /// separators.
        /// </summary>
        private static string Digest(string domain, params string[] values)
        {
            StringBuilder payload = new StringBuilder(domain);
            foreach (string item in values ?? new string[0])
            {
                string safe = item ?? string.Empty;
                payload.Append('|');
                payload.Append(Encoding.UTF8.GetByteCount(safe));
                payload.Append(':');
                payload.Append(safe);
            }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(payload.ToString()));
                return BitConverter.ToString(digest).Replace("-", string.Empty);
            }
        }
    }

    public sealed class WindowsMachineGuidReader : IMachineGuidReader
    {
        public string Read()
        {
            // Opens the 64-bit registry view explicitly, so a 32-bit process reads the same value
            // as a 64-bit one; a missing key or value yields an empty string.
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
            {
                object value = key == null ? null :
                    key.GetValue("MachineGuid", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                return value == null ? string.Empty : value.ToString();
            }
        }
    }

    public sealed class WindowsSmbiosUuidReader : ISmbiosUuidReader
    {
        public string Read()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                "SELECT UUID FROM Win32_ComputerSystemProduct"))
            using (ManagementObjectCollection results = searcher.Get())
            {
                // Only the first WMI result is used; no results gives an empty string.
                foreach (ManagementObject item in results)
                {
                    object value = item["UUID"];
                    return value == null ? string.Empty : value.ToString();
                }
            }
            return string.Empty;
        }
    }

    public sealed class ClientMachineIdentityProvider
    {
        private readonly IMachineGuidReader _machineGuidReader;
        private readonly ISmbiosUuidReader _smbiosUuidReader;

        public ClientMachineIdentityProvider(IMachineGuidReader machineGuidReader,
            ISmbiosUuidReader smbiosUuidReader)
        {
            _machineGuidReader = machineGuidReader;
            _smbiosUuidReader = smbiosUuidReader;
        }

        public static ClientMachineIdentityProvider CreateDefault()
        {
            return new ClientMachineIdentityProvider(new WindowsMachineGuidReader(), new WindowsSmbiosUuidReader());
        }

        /// <summary>
        /// A failing or absent reader leaves its value empty and marks that source as failed. If
        /// hashing throws, a fully Unavailable snapshot with diagnostic "hash-failed" is returned
        /// instead.
        /// </summary>
        public ClientMachineIdentitySnapshot Capture()
        {
            string machineGuid = string.Empty;
            string smbiosUuid = string.Empty;
            bool machineFailed = false;
            bool uuidFailed = false;
            try { machineGuid = _machineGuidReader == null ? string.Empty : _machineGuidReader.Read(); }
            catch { machineFailed = true; }
            try { smbiosUuid = _smbiosUuidReader == null ? string.Empty : _smbiosUuidReader.Read(); }
            catch { uuidFailed = true; }

            // Guard values that cannot identify either the Windows install or motherboard.
            if (!IsGuid(machineGuid)) { machineGuid = string.Empty; machineFailed = true; }
            if (!IsUsableSmbiosUuid(smbiosUuid)) { smbiosUuid = string.Empty; uuidFailed = true; }

            ClientMachineIdentitySnapshot snapshot;
            try { snapshot = MachineIdentityHasher.Create(machineGuid, smbiosUuid); }
            catch
            {
                return new ClientMachineIdentitySnapshot
                {
                    Version = MachineIdentityHasher.CurrentVersion,
                    Status = MachineIdentityStatus.Unavailable,
                    ClientMachineId = string.Empty,
                    OsInstallationId = string.Empty,
                    HardwareSystemId = string.Empty,
                    MissingFields = new List<string> { "machineGuid", "smbiosUuid" },
                    Diagnostic = "hash-failed"
                };
            }
            // Replaces the hasher's generic diagnostic with one naming the failed source or
            // sources.
            snapshot.Diagnostic = DiagnosticFor(machineFailed, uuidFailed, snapshot.Status);
            return snapshot;
        }

        private static string DiagnosticFor(bool machineGuidFailed, bool smbiosUuidFailed, MachineIdentityStatus status)
        {
            if (status == MachineIdentityStatus.Complete) return "none";
            if (machineGuidFailed && smbiosUuidFailed) return "both-sources-unavailable";
            if (machineGuidFailed) return "machine-guid-unavailable";
            if (smbiosUuidFailed) return "smbios-uuid-unavailable";
            return "source-unavailable";
        }

        private static bool IsGuid(string value)
        {
            Guid parsed;
            return !string.IsNullOrWhiteSpace(value) && Guid.TryParse(value.Trim(), out parsed);
        }

        /// <summary>
        /// Besides requiring a parseable GUID, this rejects the empty and all-F GUIDs and text
        /// containing common firmware placeholder phrases.
        /// </summary>
        private static bool IsUsableSmbiosUuid(string value)
        {
            if (!IsGuid(value)) return false;
            Guid parsed = Guid.Parse(value.Trim());
            if (parsed == Guid.Empty || parsed == new Guid("ffffffff-ffff-ffff-ffff-ffffffffffff")) return false;
            string upper = value.Trim().ToUpperInvariant();
            return !upper.Contains("TO BE FILLED") && !upper.Contains("DEFAULT STRING") &&
                !upper.Contains("NOT SPECIFIED");
        }
    }
}
