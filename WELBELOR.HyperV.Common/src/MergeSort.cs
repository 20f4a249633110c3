/*
 * Pairs a Sort position with From and To paths and their FromDest and ToDest counterparts.
 */
namespace WELBELOR.HyperV.Common
{
    public class MergeSort
    {
        public int Sort { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string FromDest { get; set; }
        public string ToDest { get; set; }
    }
}
