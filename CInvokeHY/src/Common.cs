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
        /// Saved shares the value 6 with Starting, so the two compare equal and ToString may print
        /// either name.
        /// </summary>
        Saved=6
    }

}
