/*
 * Translates disk-controller identities between free-text aliases, vSphere SDK controller objects,
 * and the fixed names or codes other steps use, all keyed by VmRestoreControllerFamily. Text goes
 * through NormalizeAlias and then the Aliases table, so differences in case, spacing and
 * punctuation collapse to one key. SDK objects are classified by runtime type instead. The To*
 * methods go the other way and throw ArgumentOutOfRangeException for any enum value they do not
 * list. Every non-empty name they return normalizes to an Aliases key, so TryParse reads it back
 * as the same family.
 */
using System;
using System.Collections.Generic;

namespace VMM65
{
    /// <summary>Deliberately unambiguous controller compatibility matrix.</summary>
    internal static class VmRestoreControllerTypeMap
    {
        /// <summary>
        /// Keys must already be in normalized form, lowercase letters and digits only, because
        /// lookups use NormalizeAlias output with an ordinal comparer. A key containing a hyphen or
        /// a capital letter could never match. Each key maps to exactly one family, so no alias
        /// resolves to two controllers.
        /// </summary>
        private static readonly IDictionary<string, VmRestoreControllerFamily> Aliases =
            new Dictionary<string, VmRestoreControllerFamily>(StringComparer.Ordinal)
            {
                { "lsilogic", VmRestoreControllerFamily.ScsiLsiLogic },
                { "scsilsi", VmRestoreControllerFamily.ScsiLsiLogic },
                { "virtuallsilogiccontroller", VmRestoreControllerFamily.ScsiLsiLogic },
                { "lsilogicsas", VmRestoreControllerFamily.ScsiLsiLogicSas },
                { "lsisas1068", VmRestoreControllerFamily.ScsiLsiLogicSas },
                { "scsilsisas", VmRestoreControllerFamily.ScsiLsiLogicSas },
                { "virtuallsilogicsascontroller", VmRestoreControllerFamily.ScsiLsiLogicSas },
                { "pvscsi", VmRestoreControllerFamily.ScsiParaVirtual },
                { "paravirtual", VmRestoreControllerFamily.ScsiParaVirtual },
                { "scsiparavirtual", VmRestoreControllerFamily.ScsiParaVirtual },
                { "paravirtualscsicontroller", VmRestoreControllerFamily.ScsiParaVirtual },
                { "virtualparavirtualscsicontroller", VmRestoreControllerFamily.ScsiParaVirtual },
                { "buslogic", VmRestoreControllerFamily.ScsiBusLogic },
                { "scsibuslogic", VmRestoreControllerFamily.ScsiBusLogic },
                { "virtualbuslogiccontroller", VmRestoreControllerFamily.ScsiBusLogic },
                { "sata", VmRestoreControllerFamily.Sata },
                { "ahci", VmRestoreControllerFamily.Sata },
                { "virtualahcicontroller", VmRestoreControllerFamily.Sata },
                { "virtualsatacontroller", VmRestoreControllerFamily.Sata },
                { "nvme", VmRestoreControllerFamily.Nvme },
                { "virtualnvmecontroller", VmRestoreControllerFamily.Nvme },
                { "ide", VmRestoreControllerFamily.Ide },
                { "virtualidecontroller", VmRestoreControllerFamily.Ide }
            };

        /// <summary>
        /// Returns false for null, blank or unknown text, and the out value is then the enum
        /// default, so it must not be used. Example: "LSI Logic SAS" normalizes to "lsilogicsas"
        /// and yields ScsiLsiLogicSas, while "scsi-lsi" becomes "scsilsi" and yields ScsiLsiLogic.
        /// </summary>
        internal static bool TryParse(string value, out VmRestoreControllerFamily family)
        {
            return Aliases.TryGetValue(NormalizeAlias(value), out family);
        }

        /// <summary>
        /// True when at least one entry parses to the requested family. Entries that do not parse
        /// are ignored rather than rejected, and a null list gives false. Example: { "PVSCSI",
        /// "junk" } supports ScsiParaVirtual but not Nvme.
        /// </summary>
        internal static bool Supports(IEnumerable<string> values, VmRestoreControllerFamily family)
        {
            return values != null && System.Linq.Enumerable.Any(values, delegate(string value)
            {
                VmRestoreControllerFamily parsed;
                return TryParse(value, out parsed) && parsed == family;
            });
        }

        /// <summary>
        /// Tests the types in the order written, and the first match wins. The AHCI and SATA
        /// controller types both map to Sata. For a null or unrecognised controller it returns
        /// false but still assigns Ide to the out value, so callers must rely on the return value
        /// and not on the family.
        /// </summary>
        internal static bool TryFromSdkDevice(Vim25Api.VirtualController controller, out VmRestoreControllerFamily family)
        {
            if (controller is Vim25Api.VirtualLsiLogicSASController)
            {
                family = VmRestoreControllerFamily.ScsiLsiLogicSas;
                return true;
            }
            if (controller is Vim25Api.VirtualLsiLogicController)
            {
                family = VmRestoreControllerFamily.ScsiLsiLogic;
                return true;
            }
            if (controller is Vim25Api.ParaVirtualSCSIController)
            {
                family = VmRestoreControllerFamily.ScsiParaVirtual;
                return true;
            }
            if (controller is Vim25Api.VirtualBusLogicController)
            {
                family = VmRestoreControllerFamily.ScsiBusLogic;
                return true;
            }
            if (controller is Vim25Api.VirtualNVMEController)
            {
                family = VmRestoreControllerFamily.Nvme;
                return true;
            }
            if (controller is Vim25Api.VirtualAHCIController || controller is Vim25Api.VirtualSATAController)
            {
                family = VmRestoreControllerFamily.Sata;
                return true;
            }
            if (controller is Vim25Api.VirtualIDEController)
            {
                family = VmRestoreControllerFamily.Ide;
                return true;
            }

            family = VmRestoreControllerFamily.Ide;
            return false;
        }

        /// <summary>
        /// Returns the shortest alias for each family. Each result is a key in Aliases, so it
        /// parses back unchanged.
        /// </summary>
        internal static string ToCanonicalCapabilityName(VmRestoreControllerFamily family)
        {
            switch (family)
            {
                case VmRestoreControllerFamily.ScsiLsiLogic: return "lsilogic";
                case VmRestoreControllerFamily.ScsiLsiLogicSas: return "lsilogicsas";
                case VmRestoreControllerFamily.ScsiParaVirtual: return "pvscsi";
                case VmRestoreControllerFamily.ScsiBusLogic: return "buslogic";
                case VmRestoreControllerFamily.Nvme: return "nvme";
                case VmRestoreControllerFamily.Sata: return "sata";
                case VmRestoreControllerFamily.Ide: return "ide";
                default: throw new ArgumentOutOfRangeException("family");
            }
        }

        /// <summary>
        /// Returns hyphenated names. NormalizeAlias drops the hyphens, so "scsi-lsi-sas" becomes
        /// "scsilsisas", which is an alias key, and TryParse maps it back to the same family.
        /// </summary>
        internal static string ToSnapshotFamilyName(VmRestoreControllerFamily family)
        {
            switch (family)
            {
                case VmRestoreControllerFamily.ScsiLsiLogic: return "scsi-lsi";
                case VmRestoreControllerFamily.ScsiLsiLogicSas: return "scsi-lsi-sas";
                case VmRestoreControllerFamily.ScsiParaVirtual: return "scsi-paravirtual";
                case VmRestoreControllerFamily.ScsiBusLogic: return "scsi-buslogic";
                case VmRestoreControllerFamily.Nvme: return "nvme";
                case VmRestoreControllerFamily.Sata: return "sata";
                case VmRestoreControllerFamily.Ide: return "ide";
                default: throw new ArgumentOutOfRangeException("family");
            }
        }

        /// <summary>
        /// Several families share one numeric code. The three LSI Logic and paravirtual SCSI
        /// families share one value, and NVMe and SATA share another, so a code cannot be mapped
        /// back to a single family.
        /// </summary>
        internal static int ToVddkAdapterType(VmRestoreControllerFamily family)
        {
            switch (family)
            {
                case VmRestoreControllerFamily.Ide: return 1;
                case VmRestoreControllerFamily.ScsiBusLogic: return 2;
                case VmRestoreControllerFamily.ScsiLsiLogic:
                case VmRestoreControllerFamily.ScsiLsiLogicSas:
                case VmRestoreControllerFamily.ScsiParaVirtual: return 3;
                case VmRestoreControllerFamily.Nvme:
                case VmRestoreControllerFamily.Sata: return 256;
                default: throw new ArgumentOutOfRangeException("family");
            }
        }

        /// <summary>
        /// Sata and Ide both get string.Empty rather than a device name, so the result cannot tell
        /// those two apart. SAS maps to "lsisas1068", which is also an alias key.
        /// </summary>
        internal static string ToVmxVirtualDevice(VmRestoreControllerFamily family)
        {
            switch (family)
            {
                case VmRestoreControllerFamily.ScsiLsiLogic: return "lsilogic";
                case VmRestoreControllerFamily.ScsiLsiLogicSas: return "lsisas1068";
                case VmRestoreControllerFamily.ScsiParaVirtual: return "pvscsi";
                case VmRestoreControllerFamily.ScsiBusLogic: return "buslogic";
                case VmRestoreControllerFamily.Nvme: return "nvme";
                case VmRestoreControllerFamily.Sata:
                case VmRestoreControllerFamily.Ide:
                    return string.Empty;
                default: throw new ArgumentOutOfRangeException("family");
            }
        }

        /// <summary>
        /// Keeps only letters and digits and lowercases them with the invariant culture, so the
        /// result does not depend on the current culture. Example: "VirtualLsiLogicSASController"
        /// gives "virtuallsilogicsascontroller". Null or whitespace-only input yields an empty
        /// string.
        /// </summary>
        private static string NormalizeAlias(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            System.Text.StringBuilder result = new System.Text.StringBuilder(value.Length);
            foreach (char character in value)
            {
                if (char.IsLetterOrDigit(character)) result.Append(char.ToLowerInvariant(character));
            }
            return result.ToString();
        }
    }
}
