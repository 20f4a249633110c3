/*
 * Wraps an SSH.NET SftpClient that logs in by keyboard-interactive authentication, answering any
 * prompt whose text contains "Password:" with the password given to the constructor. Each file
 * operation opens the connection itself, does one upload, download, listing, rename or delete, and
 * disconnects, so callers need not call Connect first. Every failure is rethrown as a plain
 * Exception whose message is a Chinese description of the operation followed by the inner
 * exception's message; the original exception is not attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace VMHelper
{
    public class SFtp
    {
        /// <summary>
        /// Created once in the constructor and reused; Connect and Disconnect only change its
        /// connection state.
        /// </summary>
        private SftpClient sftp;

        public bool Connected
        {
            get
            {
                return sftp.IsConnected;
            }
        }

        /// <summary>
        /// Kept for HandleKeyEvent, which runs during authentication inside Connect, long after the
        /// constructor has returned.
        /// </summary>
        private string pwd = "";
        public SFtp(string host, int port, string username, string password)
        {
            pwd = password;
            var kItem = new KeyboardInteractiveAuthenticationMethod(username);
            // Keyboard-interactive is the only method offered, so the login succeeds only against
            // a server that supports it.
            kItem.AuthenticationPrompt += new EventHandler<AuthenticationPromptEventArgs>(HandleKeyEvent);

            var conn = new ConnectionInfo(host, port, username, kItem);
            sftp = new SftpClient(conn);
        }
        private void HandleKeyEvent(Object sender, AuthenticationPromptEventArgs e)
        {
            // Matching is a case-insensitive substring test, so a prompt such as "password: " gets
            // the password, and prompts without that text are left unanswered.
            foreach (AuthenticationPrompt prompt in e.Prompts)
            {
                if (prompt.Request.IndexOf("Password:",
                    StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    prompt.Response = pwd;
                }
            }
        }
        /// <summary>
        /// 连接
        /// </summary>
        /// <returns></returns>
        public bool Connect()
        {
            try
            {
                // Skipping the connect when already connected lets Connect be called repeatedly;
                // the result is always true, because any failure is thrown instead.
                if (!Connected)
                {
                    sftp.Connect();
                }
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception($"连接SFTP失败，原因：{ex.Message}");
            }
        }
        /// <summary>
        /// 断开
        /// </summary>
        public void Disconnect()
        {
            try
            {
                // Calling this while not connected does nothing.
                if (sftp != null && Connected)
                {
                    sftp.Disconnect();
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"断开SFTP失败，原因：{ex.Message}");
            }
        }
        /// <summary>
        /// SFtp上传文件
        /// </summary>
        /// <param name="localPath"></param>
        /// <param name="remotePath"></param>
        public void Put(string localPath, string remotePath)
        {
            try
            {
                // The local file is opened before connecting, so a missing local file fails
                // without any network traffic.
                using (FileStream file = File.OpenRead(localPath))
                {
                    Connect();
                    sftp.UploadFile(file, remotePath);
                    Disconnect();
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"SFTP文件上传失败，原因：{ex.Message}");
            }
        }
        /// <summary>
        /// SFtp上传文件
        /// </summary>
        /// <param name="fileByteArr"></param>
        /// <param name="remotePath"></param>
        public void Put(byte[] fileByteArr, string remotePath)
        {
            try
            {
                Stream file = new MemoryStream(fileByteArr);
                Connect();
                sftp.UploadFile(file, remotePath);
                Disconnect();
            }
            catch (Exception ex)
            {
                throw new Exception($"SFTP文件上传失败，原因：{ex.Message}");
            }
        }
        /// <summary>
        /// SFtp获取文件
        /// </summary>
        /// <param name="remotePath"></param>
        /// <param name="localPath"></param>
        public void Get(string remotePath, string localPath)
        {
            try
            {
                Connect();
                // The whole remote file is read into memory and the connection is closed before
                // the local write, so a local write failure leaves no connection open.
                var bytes = sftp.ReadAllBytes(remotePath);
                Disconnect();
                File.WriteAllBytes(localPath, bytes);
            }
            catch (Exception ex)
            {
                throw new Exception($"SFTP文件获取失败，原因：{ex.Message}");
            }
        }
        /// <summary>
        /// SFtp删除文件
        /// </summary>
        /// <param name="remoteFile"></param>
        public void Delete(string remoteFile)
        {
            try
            {
                Connect();
                sftp.Delete(remoteFile);
                Disconnect();
            }
            catch (Exception ex)
            {
                throw new Exception($"SFTP文件删除失败，原因：{ex.Message}");
            }
        }
        /// <summary>
        /// SFtp获取文件列表
        /// </summary>
        /// <param name="remotePath"></param>
        /// <param name="fileSuffix"></param>
        /// <returns></returns>
        public List<string> GetFileList(string remotePath, string fileSuffix)
        {
            try
            {
                Connect();
                var list = sftp.ListDirectory(remotePath);
                Disconnect();
                var result = new List<string>();
                foreach (var item in list)
                {
                    var name = item.Name;
                    // Keeps names ending in the suffix by an ordinal, case-sensitive compare that
                    // are longer than the suffix plus one: with suffix "vmx" (length 3) a name
                    // needs more than 4 characters, so "a.vmx" (5) is kept, while ".vmx" (4) is
                    // dropped.
                    if (name.Length > fileSuffix.Length + 1 &&
                        fileSuffix == name.Substring(name.Length - fileSuffix.Length))
                    {
                        result.Add(name);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                throw new Exception($"SFTP文件列表获取失败，原因：{ex.Message}");
            }
        }

        /// <summary>
        /// SFtp移动文件
        /// </summary>
        /// <param name="oldRemotePath"></param>
        /// <param name="newRemotePath"></param>
        public void Move(string oldRemotePath, string newRemotePath)
        {
            try
            {
                Connect();
                // RenameFile serves as the move, since the new path may name another directory.
                sftp.RenameFile(oldRemotePath, newRemotePath);
                Disconnect();
            }
            catch (Exception ex)
            {
                throw new Exception($"SFTP文件移动失败，原因：{ex.Message}");
            }
        }
    }
}
