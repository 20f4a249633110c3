/*
 * Carries a virtual machine's properties as settable values and converts between numeric state
 * code strings and VMState. ConvertStrToVMState accepts several codes for some states, but
 * ConvertVMStateToStr emits one code per state, so a round trip can change the code: "9" gives
 * Paused, which converts back to "32768".
 */
namespace WELBELOR.HyperV.API
{
	public class WMIVmInfo
	{
		public string InstanceID { get; set; }

		public string Caption { get; set; }

		public string Description { get; set; }

		public string ElementName { get; set; }

		public string Status { get; set; }

		public string VMPath { get; set; }

		/// <summary>
		/// The default of 2 corresponds to Enabled when passed to ConvertStrToVMState as the string
		/// "2".
		/// </summary>
		public ushort EnabledState { get; set; } = 2;

		/// <summary>
		/// The default is the literal text "GUID", not a generated identifier.
		/// </summary>
		public string Name { get; set; } = "GUID";

		public long MemoryStartup { get; set; }

		public long ProcessorCount { get; set; }

        public string MacAddress { get; set; } = null;

		public string IpAddress { get; set; } = null;


		/// <summary>
		/// Maps a numeric state code string to VMState. Codes not listed, including null, give
		/// Undefined. "6" and "32769" both give Suspended; "10" and "32770" give Starting.
		/// </summary>
		public static VMState ConvertStrToVMState(string statusCode)
		{
			VMState state = VMState.Undefined;
			// "6" is handled by this early return, because the switch below has no case for it.
			if (statusCode == "6")
			{
				return VMState.Suspended;
			}

			switch (statusCode)
			{
				case "0":
					state = VMState.Unknown;
					break;
				case "2":
					state = VMState.Enabled;
					break;
				case "3":
					state = VMState.Disabled;
					break;
				case "9":
				case "32768":
					state = VMState.Paused;
					break;
				case "32769":
					state = VMState.Suspended;
					break;
				case "10":
				case "32770":
					state = VMState.Starting;
					break;
				case "32771":
					state = VMState.Snapshotting;
					break;
				case "32773":
					state = VMState.Saving;
					break;
				case "32774":
					state = VMState.Stopping;
					break;
				case "32776":
					state = VMState.Pausing;
					break;
				case "32777":
					state = VMState.Resuming;
					break;
				default:
					break;
			}

			return state;
		}

		/// <summary>
		/// Undefined and Saved have no case, so they fall to default and return the empty string.
		/// Starting always returns "32770", never "10".
		/// </summary>
		public static string ConvertVMStateToStr(VMState vmState)
		{
			string code = string.Empty;
			switch (vmState)
			{
				case VMState.Unknown:
					code = "0";
					break;
				case VMState.Enabled:
					code = "2";
					break;
				case VMState.Disabled:
					code = "3";
					break;
				case VMState.Paused:
					code = "32768";
					break;
				case VMState.Suspended:
					code = "32769";
					break;
				case VMState.Starting:
					code = "32770";
					break;
				case VMState.Snapshotting:
					code = "32771";
					break;
				case VMState.Saving:
					code = "32773";
					break;
				case VMState.Stopping:
					code = "32774";
					break;
				case VMState.Pausing:
					code = "32776";
					break;
				case VMState.Resuming:
					code = "32777";
					break;
				default:
					break;
			}

			return code;
		}
	}
}
