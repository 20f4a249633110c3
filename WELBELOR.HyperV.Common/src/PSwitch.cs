/*
 * Describes a virtual switch by id, name and type, with an IsManagementOs flag and a separate
 * SwitchName field.
 */
using System;

namespace WELBELOR.HyperV.Common
{
    public class PSwitch
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string SwitchType { get; set; }

        public bool IsManagementOs { get; set; }

        public string SwitchName { get; set; }
    }
}
