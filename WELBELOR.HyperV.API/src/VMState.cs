public enum VMState
{
	Undefined = 0,
	Unknown = 1,
	Enabled = 2,
	Disabled = 3,
	Paused = 4,
	Suspended = 5,
	Starting = 6,
	Snapshotting = 7,
	/// <summary>
	/// Has a value of its own, after Resuming, so it never compares equal to Starting.
	/// </summary>
	Saved = 12,
	Saving = 8,
	Stopping = 9,
	Pausing = 10,
	Resuming = 11,
};
