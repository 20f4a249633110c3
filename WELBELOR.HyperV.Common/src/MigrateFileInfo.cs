/*
 * Holds a chain of PSVhdFilecs entries, which starts as an empty list, plus one separate LastChild
 * entry.
 */
using System.Collections.Generic;
using System.Management.Automation;

namespace WELBELOR.HyperV.Common
{
    public class MigrateFileInfo
    {
        public MigrateFileInfo()
        {
            DiskChains = new List<PSVhdFilecs>();
        }

        public PSVhdFilecs LastChild { get; set; }

        public List<PSVhdFilecs> DiskChains { get; set; }
    }
}
