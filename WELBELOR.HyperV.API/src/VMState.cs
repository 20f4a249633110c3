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
	/// Shares the value 6 with Starting, so the two compare equal and switch on either matches the
	/// same case.
	/// </summary>
	Saved = 6,
	Saving = 8,
	Stopping = 9,
	Pausing = 10,
	Resuming = 11,
};
