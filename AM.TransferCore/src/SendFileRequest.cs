/*
 * Carries the settings and running counters for sending one file to a server: thread count, chunk
 * size, paths, a transfer ID, lengths and a log list.
 */
using System;
using System.Collections.Generic;

namespace AM.TransferCore
{
	public class SendFileRequest
	{
		private int isCancel;

		public int ThreadCount { get; set; } = 4;

		public int ChunkSize { get; set; } = 1 * 1024 * 1024;
		public SendFileRequest()
		{
			Logs = new List<string>();
		}
		public string TargetServerIP { get; set; }
		public string FilePath { get; set; }
		public string FileName
		{
			get
			{
				if (this.FilePath.IndexOf("\\") < 0)
				{
					return this.FilePath;
				}
				// Returns the text after the last backslash, so C:\a\b.txt gives b.txt.
				return this.FilePath.Substring(this.FilePath.LastIndexOf("\\") + 1);
			}
		}
		public string DestPath { get; set; }

		public string TransferID { get; set; }
		/// <summary>
		/// Stored with Interlocked.Exchange, an atomic write.
		/// </summary>
		public int IsCancel { get { return isCancel; } set { System.Threading.Interlocked.Exchange(ref isCancel, value); } }

		public long Length { get; set; }
		public long CurrentLength { get; set; }
		public long ProgressLength { get; set; }

		public List<string> Logs { get; set; }

	}
}
