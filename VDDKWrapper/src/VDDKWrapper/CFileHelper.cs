/*
 * Handles small backup-point side files over native buffers. Each call first strips a long-path
 * prefix with LocalPath, then works through System.IO. Writes, reads, deletes and creates catch
 * every exception and return its HResult, with 0 for success. GetFileSize and IsFileExist return
 * plain values and catch nothing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace VDDKWrapper
{
    /// <summary>
    /// 备份点小文件读写 (config.aci, change.aci ...). 返回 0 成功, 否则为错误码.
    /// </summary>
    public static class CFileHelper
    {
        /// <summary>
        /// Win32 file names may carry the "\\?\" long-path prefix ("\\?\UNC\server\share" for UNC);
        /// the name behind it is the file.
        /// </summary>
        public static string LocalPath(string path)
        {
            // "\\?\UNC\srv\share\a.aci" drops its 8-character prefix and becomes
            // "\\srv\share\a.aci". This check must run before the plain "\\?\" check, which would
            // otherwise leave "UNC\srv\share\a.aci".
            if (path != null && path.StartsWith(@"\\?\UNC\"))
                return @"\\" + path.Substring(8);
            if (path != null && path.StartsWith(@"\\?\"))
                return path.Substring(4);
            return path;
        }

        /// <summary>bNew: 新建(覆盖)文件, 否则追加到文件尾.</summary>
        public static int WriteFile(string path, IntPtr buffer, uint length, bool bNew)
        {
            try
            {
                byte[] data = new byte[length];
                Marshal.Copy(buffer, data, 0, (int)length);
                using (var fs = new FileStream(LocalPath(path), bNew ? FileMode.Create : FileMode.Append, FileAccess.Write))
                    fs.Write(data, 0, data.Length);
                return 0;
            }
            catch (Exception e)
            {
                return e.HResult;
            }
        }

        public static int ReadFile(string path, IntPtr buffer, uint length)
        {
            try
            {
                byte[] data = new byte[length];
                int got = 0, n;
                // FileStream.Read may return fewer bytes than asked, so the loop repeats until the
                // buffer is full or end of file is reached. A file shorter than length fills only
                // the first got bytes of buffer and leaves the rest untouched.
                using (var fs = new FileStream(LocalPath(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    while (got < data.Length && (n = fs.Read(data, got, data.Length - got)) > 0)
                        got += n;
                Marshal.Copy(data, 0, buffer, got);
                return 0;
            }
            catch (Exception e)
            {
                return e.HResult;
            }
        }

        /// <summary>文件字节数, 文件不存在时为 0.</summary>
        public static int GetFileSize(string path)
        {
            var info = new FileInfo(LocalPath(path));
            // A missing file gives 0, the same answer as an empty file.
            return info.Exists ? (int)info.Length : 0;
        }

        /// <summary>1: 存在, 0: 不存在.</summary>
        public static int IsFileExist(string path)
        {
            return File.Exists(LocalPath(path)) ? 1 : 0;
        }

        public static int DeleteFile(string path)
        {
            try
            {
                File.Delete(LocalPath(path));
                return 0;
            }
            catch (Exception e)
            {
                return e.HResult;
            }
        }

        public static int CreateFileOnly(string path)
        {
            try
            {
                // OpenOrCreate keeps an existing file's content. Only a missing file is created,
                // and it is created empty.
                using (new FileStream(LocalPath(path), FileMode.OpenOrCreate, FileAccess.Write)) { }
                return 0;
            }
            catch (Exception e)
            {
                return e.HResult;
            }
        }
    }
}
