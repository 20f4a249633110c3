/*
 * Plain settable data holder for a file's source path, size, destination and per-thread progress
 * counters; it has no logic of its own.
 */
namespace AM.TransferCore
{
    public class FileBlockInfo
    {
        public string FilePath { get; set; }
        public long FileSize { get; set; }
        public int ThreadCount { get; set; }
        public long[] ThreadProgress { get; set; }
        public string DestPath { get; set; }
    }
}
