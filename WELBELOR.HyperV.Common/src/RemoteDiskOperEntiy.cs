/*
 * Records for remote operations. RemoteDiskOperEntiy carries a disk path, its parent path, a merge
 * flag, an error code and logs, with Logs starting empty. RemoteInitDirectory carries a total
 * size, target folder, new and last VM names, an export path and its own error code.
 */
using System.Collections.Generic;

namespace WELBELOR.HyperV.Common
{
    public class RemoteDiskOperEntiy
    {

        public RemoteDiskOperEntiy()
        {
            Logs = new List<string>();
        }
        public string Path { get; set; }

        public string ParentPath { get; set; }

        public bool NeedMerge { get; set; }

        public int ErrorCode { get; set; }
        public List<string> Logs { get; set; }
    }

    public class RemoteInitDirectory
    {
        public long TotalSize { get; set; }
        public string TargetFolderPath { get; set; }

        public string NewVMName { get; set; }

        public int ErrCode { get; set; }

        public string ExportPath { get; set; }

        public string LastVMName { get; set; }
    }
}
