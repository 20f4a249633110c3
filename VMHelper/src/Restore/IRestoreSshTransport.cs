/*
 * Defines the disposable SSH transport for restore, with a Connect call, command execution tagged
 * with a RestoreSshStage, file transfers by local path, and in-memory transfers of byte content.
 * Every operation takes its own timeout and a CancellationToken.
 */
using System;
using System.Threading;

namespace VMHelper.Restore
{
    public interface IRestoreSshTransport : IDisposable
    {
        RestoreSshResult Connect(TimeSpan timeout, CancellationToken cancellationToken);

        RestoreSshCommandResult Execute(
            string command,
            RestoreSshStage stage,
            TimeSpan timeout,
            CancellationToken cancellationToken);

        RestoreSshResult Download(
            string remotePath,
            string localPath,
            TimeSpan timeout,
            CancellationToken cancellationToken);

        RestoreSshResult Upload(
            string localPath,
            string remotePath,
            TimeSpan timeout,
            CancellationToken cancellationToken);

        /// <summary>
        /// DownloadContent returns the remote content in its result instead of writing a local
        /// file, and UploadContent sends a byte array directly.
        /// </summary>
        RestoreSshContentResult DownloadContent(
            string remotePath,
            TimeSpan timeout,
            CancellationToken cancellationToken);

        RestoreSshResult UploadContent(
            byte[] content,
            string remotePath,
            TimeSpan timeout,
            CancellationToken cancellationToken);
    }
}
