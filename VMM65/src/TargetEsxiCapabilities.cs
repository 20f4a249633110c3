/*
 * Holds what a target ESXi host offers: hardware versions, guest OS limits per version, networks,
 * datastores, provisioning formats and host details. Guest capabilities are kept in two maps. A
 * private map goes from version to guest ID to capabilities and is filled by AddGuestCapability; a
 * settable one-per-version map receives only the first guest added for each version.
 * TryGetGuestCapability looks in the nested map first and then falls back to the one-per-version
 * map. EnumerateGuestCapabilities yields entries from both without repeating a version and guest
 * pair.
 */
namespace VMM65
{
	using System;
	using System.Collections.Generic;

	internal sealed class TargetEsxiCapabilities
	{
		/// <summary>
		/// Keyed case-insensitively by hardware version, then by guest ID; only AddGuestCapability
		/// writes to it.
		/// </summary>
		private readonly IDictionary<string, IDictionary<string, TargetGuestOsCapabilities>> _guestCapabilities;

		internal TargetEsxiCapabilities()
		{
			HardwareVersions = new List<string>();
			_guestCapabilities = new Dictionary<string, IDictionary<string, TargetGuestOsCapabilities>>(StringComparer.OrdinalIgnoreCase);
			GuestCapabilitiesByVersion = new Dictionary<string, TargetGuestOsCapabilities>(StringComparer.OrdinalIgnoreCase);
			Networks = new List<TargetNetworkCapability>();
			Datastores = new List<TargetDatastoreCapability>();
			SupportedProvisioningFormats = new List<string>();
			// New instances start in Prevalidated mode with empty lists; Host stays null until
			// assigned.
			EnvironmentValidationMode = TargetEnvironmentValidationMode.Prevalidated;
		}

		internal IList<string> HardwareVersions { get; set; }

		internal IDictionary<string, TargetGuestOsCapabilities> GuestCapabilitiesByVersion { get; set; }

		internal IList<TargetNetworkCapability> Networks { get; set; }

		internal IList<TargetDatastoreCapability> Datastores { get; set; }

		internal IList<string> SupportedProvisioningFormats { get; set; }

		internal TargetEnvironmentValidationMode EnvironmentValidationMode { get; set; }

		internal TargetHostCapability Host { get; set; }

		internal bool HasStandardEfiFallbackLoader { get; set; }

		internal bool CanReconstructEfiBootEntry { get; set; }

		/// <summary>
		/// A blank version, a null guest or a blank guest ID is ignored silently. A later guest
		/// with the same version and ID replaces the earlier one in the nested map, but
		/// GuestCapabilitiesByVersion keeps the first guest added for that version.
		/// </summary>
		internal void AddGuestCapability(string hardwareVersion, TargetGuestOsCapabilities guest)
		{
			if (string.IsNullOrWhiteSpace(hardwareVersion) || guest == null || string.IsNullOrWhiteSpace(guest.GuestId))
				return;
			IDictionary<string, TargetGuestOsCapabilities> byGuest;
			if (!_guestCapabilities.TryGetValue(hardwareVersion, out byGuest))
			{
				byGuest = new Dictionary<string, TargetGuestOsCapabilities>(StringComparer.OrdinalIgnoreCase);
				_guestCapabilities.Add(hardwareVersion, byGuest);
			}
			byGuest[guest.GuestId] = guest;
			if (!GuestCapabilitiesByVersion.ContainsKey(hardwareVersion))
			{
				GuestCapabilitiesByVersion.Add(hardwareVersion, guest);
			}
		}

		/// <summary>
		/// Looks up the exact guest ID under the version, then a "*" entry under that version, then
		/// the per-version map, which matches when its guest has the requested ID or is "*". Null
		/// arguments are looked up as empty strings; e.g. a version holding only a "*" entry
		/// returns it for any guest ID.
		/// </summary>
		internal bool TryGetGuestCapability(string hardwareVersion, string guestId, out TargetGuestOsCapabilities guest)
		{
			guest = null;
			IDictionary<string, TargetGuestOsCapabilities> byGuest;
			if (_guestCapabilities.TryGetValue(hardwareVersion ?? string.Empty, out byGuest) &&
				(byGuest.TryGetValue(guestId ?? string.Empty, out guest) ||
					byGuest.TryGetValue("*", out guest)))
				return guest != null;
			TargetGuestOsCapabilities legacy;
			if (!GuestCapabilitiesByVersion.TryGetValue(hardwareVersion ?? string.Empty, out legacy) ||
				legacy == null)
				return false;
			if (string.Equals(legacy.GuestId, guestId, StringComparison.OrdinalIgnoreCase) ||
				string.Equals(legacy.GuestId, "*", StringComparison.Ordinal))
			{
				guest = legacy;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Nested entries come first, then per-version entries whose version and guest ID pair has
		/// not yet been yielded, compared case-insensitively with a NUL separator. A null
		/// per-version entry is paired with an empty guest ID and still yielded.
		/// </summary>
		internal IEnumerable<TargetGuestCapabilityBinding> EnumerateGuestCapabilities()
		{
			var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var version in _guestCapabilities)
				foreach (var guest in version.Value)
				{
					var key = version.Key + "\u0000" + guest.Key;
					if (emitted.Add(key))
						yield return new TargetGuestCapabilityBinding(version.Key, guest.Value);
				}
			foreach (var legacy in GuestCapabilitiesByVersion)
			{
				var guestId = legacy.Value == null ? string.Empty : legacy.Value.GuestId;
				var key = legacy.Key + "\u0000" + guestId;
				if (emitted.Add(key))
					yield return new TargetGuestCapabilityBinding(legacy.Key, legacy.Value);
			}
		}
	}

	/// <summary>
	/// Pairs a hardware version with one guest capability set; both values are fixed after
	/// construction.
	/// </summary>
	internal sealed class TargetGuestCapabilityBinding
	{
		internal TargetGuestCapabilityBinding(string hardwareVersion, TargetGuestOsCapabilities capabilities)
		{
			HardwareVersion = hardwareVersion;
			Capabilities = capabilities;
		}

		internal string HardwareVersion { get; private set; }

		internal TargetGuestOsCapabilities Capabilities { get; private set; }
	}

	/// <summary>
	/// Limits and supported device lists for one guest OS under one hardware version; the validator
	/// treats CPU and memory maximums of 0 or less as no limit. Lists start empty, so an
	/// unpopulated entry supports no firmware, controllers or adapters.
	/// </summary>
	internal sealed class TargetGuestOsCapabilities
	{
		internal TargetGuestOsCapabilities()
		{
			SupportedDiskControllers = new List<string>();
			SupportedEthernetCards = new List<string>();
			SupportedFirmware = new List<string>();
		}

		internal string GuestId { get; set; }

		internal int MaximumCpuCount { get; set; }

		internal int MinimumMemoryMegabytes { get; set; }

		internal int MaximumMemoryMegabytes { get; set; }

		internal int MaximumDiskCount { get; set; }

		internal IList<string> SupportedDiskControllers { get; set; }

		internal string RecommendedScsiController { get; set; }

		internal IList<string> SupportedEthernetCards { get; set; }

		internal IList<string> SupportedFirmware { get; set; }

		internal bool SupportsSecureBoot { get; set; }

		internal TargetCapabilityEvidence Evidence { get; set; }
	}

	/// <summary>
	/// The validator matches "standard" entries by Name and "distributed" entries by SwitchUuid and
	/// PortgroupKey, and only when Accessible is true.
	/// </summary>
	internal sealed class TargetNetworkCapability
	{
		internal string StableId { get; set; }
		internal string Name { get; set; }
		internal string BackingKind { get; set; }
		internal bool Accessible { get; set; }
		internal string SwitchUuid { get; set; }
		internal string PortgroupKey { get; set; }
		internal TargetCapabilityEvidence Evidence { get; set; }
	}
}
