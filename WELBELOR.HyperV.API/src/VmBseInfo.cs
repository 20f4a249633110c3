/*
 * Holds a virtual machine's instance identifier and element name as settable strings.
 */
namespace WELBELOR.HyperV.API
{
	public class VmBseInfo
	{
		public string InstanceID { get; set; }

		public string ElementName { get; set; }
	}
}
