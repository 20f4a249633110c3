/*
 * Names a disk and its change ID; only these two go into Newtonsoft JSON, because size and path
 * are ignored.
 */
using Newtonsoft.Json;

namespace WELBELOR.HyperV.Common
{
    public class DiskChanged
    {
        public string DiskName { get; set; }
        public string ChangeID { get; set; }
        [JsonIgnore]
        public long DiskSize { get; set; }

        [JsonIgnore]
        public string DiskPath { get; set; }
    }
}
