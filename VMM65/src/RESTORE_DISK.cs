/*
 * Mutable value type holding one disk's UUID, datastore, channel, name and two sizes.
 */
namespace VMM65
{
    public struct RESTORE_DISK
    {
        public string strUUid;
        public string strDataStoreUri;
        public int iChannel;
        public string strName;
        public long LlSizeAlloc;
        public long LlSizeReal;
    }
}
