/*
 * File listing entries that hold a write time, length, name and mode. RestoreFileInfo adds the
 * kind of location a backup file lives in, the credentials to reach it and a start path.
 */
using System;

namespace WELBELOR.HyperV.Common
{
    public class PSFileInfo
    {
        public DateTime LastWriteTime { get; set; }

        public long Length { get; set; }

        public string Name { get; set; }

        public string Mode { get; set; }
    }

    public class RestoreFileInfo : PSFileInfo
    {
        public BackupLocationType LocationType { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string StartPath { get; set; }
    }
}
