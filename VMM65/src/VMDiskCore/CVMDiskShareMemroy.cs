/*
 * Sets up a named block of shared memory backed by a file, zero-fills it, and then reads and
 * writes 32-bit integers, unsigned 64-bit values and byte arrays at byte offsets inside it.
 * Allocate must run before any Read or Write, since only it sets _mmf. Each access opens a new
 * view accessor over the whole mapping and disposes it straight after.
 */
using System.IO;
using System.IO.MemoryMappedFiles;

namespace VMDiskCore
{
    public class CVMDiskShareMemroy
    {
        private string _shareName = null;
        private MemoryMappedFile _mmf = null;
        private int _size = 0;
        public CVMDiskShareMemroy(string ipcname)
        {
            // For example, an ipcname of "disk1" gives "Global\Share_disk1", which Allocate
            // appends to the /dev/shm path.
            _shareName = "Global\\Share_" + ipcname;
			_size = 0;
        }
        public void Read(int offset, ref int value)
        {
            using (var accessor = _mmf.CreateViewAccessor())
            {
                value = accessor.ReadInt32(offset);
            }
        }
        public void Read(int offset, ref ulong value)
        {
            using (var accessor = _mmf.CreateViewAccessor())
            {
                value = accessor.ReadUInt64(offset);
            }
        }

        public void Write(int offset, int buffer)
        {
            // Only this overload checks the size: a 4-byte write at offset 4092 goes ahead, while
            // one at 4093 is silently dropped.
            if (offset + 4 <= 4096)
            {
                using (var accessor = _mmf.CreateViewAccessor())
                {
                    accessor.Write(offset, buffer);
                }
            }
        }
        public void Write(int offset, byte[] buffer)
        {
            using (var accessor = _mmf.CreateViewAccessor())
            {
                accessor.WriteArray(offset, buffer, 0, buffer.Length);
            }
        }
        public void Allocate(int size)
        {
            _size = size;
            // If the mapping already exists it is opened instead, and the loop below clears
            // whatever other processes wrote.
            // A named mapping is private to one process under Mono, so the block is the file
            // /dev/shm/<name>, which VMDiskCore.exe maps by the same name.
            var file = new FileStream("/dev/shm/" + _shareName, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.DeleteOnClose);
            // The file is sized first so that a mapping with a capacity of _size fits inside it.
            file.SetLength(_size);
            // With leaveOpen false, disposing the mapping closes the stream, and DeleteOnClose
            // then removes the file.
            _mmf = MemoryMappedFile.CreateFromFile(file, null, _size, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
            using (var accessor = _mmf.CreateViewAccessor(0, _size))
            {
                byte temp = 0;
                // Zeroes the block one byte at a time across all _size bytes.
                for (long i = 0; i < _size; i++)
                {
                    accessor.Write(i, temp);
                }
            }
        }
    }
}
