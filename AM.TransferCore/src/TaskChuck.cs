/*
 * Holds the state of one piece of a transfer: progress, status, position and retry count, each
 * stored with Interlocked.Exchange, plus a message and a reload flag.
 */
using System;
using System.Threading;

namespace AM.TransferCore
{
	public class TaskChuck
	{
		#region Properties

		#region Atomic Status
		private long _progress;
		private int status;
		private long _position;
		private int retryTimes;

		/// <summary>
		/// Getters read the fields plainly; only each single store is atomic.
		/// </summary>
		public long Progress
		{
			get
			{
				return _progress;
			}
			set
			{
				Interlocked.Exchange(ref _progress, value);
			}
		}
		public int Status
		{
			get
			{
				return status;
			}
			set
			{
				Interlocked.Exchange(ref status, value);
			}
		}
		public long Position
		{
			get
			{
				return _position;
			}
			set
			{
				Interlocked.Exchange(ref _position, value);
			}
		}
		public int RetryTimes
		{
			get
			{
				return retryTimes;
			}
			set
			{
				Interlocked.Exchange(ref retryTimes, value);
			}
		}

		#endregion


		public string Message { get; set; }

		public bool Reload { get; set; }


		#endregion
	}
}
