namespace VMM65
{
    /// <summary>
    /// The engine's start as the service sees it: VmESXiHandler makes one and initialises it with the mode it
    /// runs in; the mode goes to the service log.
    /// </summary>
    public class VmManager
    {
        public void Initialize(string mode)
        {
            CLog.WriteLine("VmManager initialize: " + mode);
        }
    }
}
