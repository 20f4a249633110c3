/*
 * Holds name, disk-name, parent and flag values as settable properties, with no behavior of its
 * own.
 */
using WELBELOR.HyperV.Common;
using CSharpRPC;
using NetConnClr;
using System.Management;

namespace WELBELOR.HyperV.API
{
    class MigDetail
    {
        public string BaseName {get; set;}
        /// <summary>
        /// Nothing here derives this from BaseName, so callers must set both and keep them
        /// consistent.
        /// </summary>
        public string BaseNameLower {get; set;}
        public string DiskName {get; set;}
        public string DiskNameLower {get; set;}
        public string Parent { get; set; }
        public int Flag { get; set; }
    }
}
