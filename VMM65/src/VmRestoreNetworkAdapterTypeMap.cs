/*
 * Translates network adapter types between free-form names, the adapter family enum, vSphere SDK
 * device objects and canonical text names. Names are normalized before lookup, so spelling
 * variants resolve to one family. Each canonical name is also an alias, so a name written by
 * ToCanonicalName parses back to the same family.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vim25Api;

namespace VMM65
{
	internal static class VmRestoreNetworkAdapterTypeMap
	{
		/// <summary>
		/// Keys are already in normalized form; Ordinal comparison is enough because NormalizeAlias
		/// lowercases the input before lookup.
		/// </summary>
		private static readonly IDictionary<string, VmRestoreNetworkAdapterFamily> Aliases = new Dictionary<string, VmRestoreNetworkAdapterFamily>(StringComparer.Ordinal)
		{
			{ "vmxnet3", VmRestoreNetworkAdapterFamily.Vmxnet3 },
			{ "virtualvmxnet3", VmRestoreNetworkAdapterFamily.Vmxnet3 },
			{ "e1000e", VmRestoreNetworkAdapterFamily.E1000e },
			{ "virtuale1000e", VmRestoreNetworkAdapterFamily.E1000e },
			{ "e1000", VmRestoreNetworkAdapterFamily.E1000 },
			{ "virtuale1000", VmRestoreNetworkAdapterFamily.E1000 },
			{ "pcnet32", VmRestoreNetworkAdapterFamily.PCNet32 },
			{ "vlance", VmRestoreNetworkAdapterFamily.PCNet32 },
			{ "virtualpcnet32", VmRestoreNetworkAdapterFamily.PCNet32 }
		};
		internal static bool TryParse(string value, out VmRestoreNetworkAdapterFamily family)
		{ return Aliases.TryGetValue(NormalizeAlias(value), out family); }
		/// <summary>
		/// True when any value parses to the given family; a null sequence gives false.
		/// </summary>
		internal static bool Supports(IEnumerable<string> values, VmRestoreNetworkAdapterFamily family)
		{ VmRestoreNetworkAdapterFamily parsed; return values != null && values.Any(value => TryParse(value, out parsed) && parsed == family); }
		/// <summary>
		/// Returns the first value, in input order, that parses; if none does, family is set to
		/// Vmxnet3 and the result is false.
		/// </summary>
		internal static bool TryFirstSupported(IEnumerable<string> values, out VmRestoreNetworkAdapterFamily family)
		{
			if (values != null) foreach (string value in values) if (TryParse(value, out family)) return true;
			family = VmRestoreNetworkAdapterFamily.Vmxnet3;
			return false;
		}
		/// <summary>
		/// An unknown card type, or null, yields false with family set to Vmxnet3.
		/// </summary>
		internal static bool TryFromSdkDevice(VirtualEthernetCard card, out VmRestoreNetworkAdapterFamily family)
		{
			if (card is VirtualVmxnet3) family = VmRestoreNetworkAdapterFamily.Vmxnet3;
			else if (card is VirtualE1000e) family = VmRestoreNetworkAdapterFamily.E1000e;
			else if (card is VirtualE1000) family = VmRestoreNetworkAdapterFamily.E1000;
			else if (card is VirtualPCNet32) family = VmRestoreNetworkAdapterFamily.PCNet32;
			else { family = VmRestoreNetworkAdapterFamily.Vmxnet3; return false; }
			return true;
		}
		/// <summary>
		/// Any value outside the four defined families throws ArgumentOutOfRangeException;
		/// ToCanonicalName does the same.
		/// </summary>
		internal static VirtualEthernetCard CreateSdkDevice(VmRestoreNetworkAdapterFamily family)
		{
			switch (family)
			{
			case VmRestoreNetworkAdapterFamily.Vmxnet3: return new VirtualVmxnet3();
			case VmRestoreNetworkAdapterFamily.E1000e: return new VirtualE1000e();
			case VmRestoreNetworkAdapterFamily.E1000: return new VirtualE1000();
			case VmRestoreNetworkAdapterFamily.PCNet32: return new VirtualPCNet32();
			default: throw new ArgumentOutOfRangeException("family");
			}
		}
		internal static string ToCanonicalName(VmRestoreNetworkAdapterFamily family)
		{ switch (family) { case VmRestoreNetworkAdapterFamily.Vmxnet3: return "vmxnet3"; case VmRestoreNetworkAdapterFamily.E1000e: return "e1000e"; case VmRestoreNetworkAdapterFamily.E1000: return "e1000"; case VmRestoreNetworkAdapterFamily.PCNet32: return "pcnet32"; default: throw new ArgumentOutOfRangeException("family"); } }
		/// <summary>
		/// Writes the same text as ToCanonicalName.
		/// </summary>
		internal static string ToVmxVirtualDevice(VmRestoreNetworkAdapterFamily family) { return ToCanonicalName(family); }
		/// <summary>
		/// Keeps only letters and digits, lowercased invariantly: "Virtual-Vmxnet3" becomes
		/// "virtualvmxnet3" and "E1000E" becomes "e1000e". Null or blank input gives an empty
		/// string, which matches no alias.
		/// </summary>
		private static string NormalizeAlias(string value)
		{
			if (string.IsNullOrWhiteSpace(value)) return string.Empty;
			var output = new System.Text.StringBuilder(value.Length);
			foreach (char character in value) if (char.IsLetterOrDigit(character)) output.Append(char.ToLowerInvariant(character));
			return output.ToString();
		}
	}
}
