namespace CInvokeHY
{
    /// <summary>
    /// 云虚拟化类型
    /// </summary>
    public enum VirutalCategory
    {
        None = 0,

        VMware = 1,

        HyperV = 2
    }

    enum VMState
    {
        Undefined = 0,
        Unknown = 1,
        Enabled = 2,
        Disabled = 3,
        Paused = 4,
        Suspended = 5,
        Starting = 6,
        Snapshotting = 7,
        Saving = 8,
        Stopping = 9,
        Pausing = 10,
        Resuming = 11,
        /// <summary>
        /// Saved has a value of its own, after Resuming, so it never compares equal to Starting.
        /// </summary>
        Saved=12
    }

}
