/*
 * Backup job settings that extend the shared context with where and how a backup is stored, and
 * with the virtual disks it covers. VmVHDisk records one attached disk by its controller type,
 * number and location, along with its path and sizes. Properties marked JsonIgnore are left out of
 * the JSON form, so they must be set again after a context is deserialized.
 */
using System;
using System.Collections.Generic;

namespace WELBELOR.HyperV.Common
{
    public class BackupContext : BaseContext
    {

        public StoreType StoreType { set; get; }

        public string BackupPath { get; set; }

        public string CopyShareRootPath { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public DateTime BackupDate{ get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string TempPath { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool IsFullbackup { get; set; }

        public List<VmVHDisk> DiskInfos { set; get; }

        public string ParentFile { get; set; }

        public bool IsINC2FULL { get; set; }
        public string BackupTime { get; set; }
    }

    public class VmVHDisk
    {

     public string ControllerType { set; get; }

     public int ControllerNumber { set; get; }

      public string Path { set; get; }

      public long allocSize { set; get; }
      public long RealSize { get; set; }
      public string ID { set; get; }
      public string Name { set; get; }
      public int ControllerLocation { set; get; }
      public int DiskNumber { set; get; }
    }
}
