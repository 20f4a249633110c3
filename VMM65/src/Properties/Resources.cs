using System.Text;

namespace VMM6._5.Properties
{
    /// <summary>
    /// The VMDK templates of a snapshot child disk that InstantOperater writes next to a backed-up
    /// disk: a delta descriptor (its parent hint, CIDs, extent size, extent file name, content id and
    /// encoding are rewritten by the caller) and an empty delta extent. tmplate_* is the ESXi 8 form
    /// (SEsparse), tmp7d_* the form of earlier versions (vmfsSparse).
    /// </summary>
    internal static class Resources
    {
        internal static byte[] tmplate_000001
        {
            get { return Descriptor("seSparse", "SESPARSE"); }
        }

        internal static byte[] tmplate_000001_delta
        {
            get { return new byte[0]; }
        }

        internal static byte[] tmp7d_000001
        {
            get { return Descriptor("vmfsSparse", "VMFSSPARSE"); }
        }

        internal static byte[] tmp7d_000001_delta
        {
            get { return new byte[0]; }
        }

        private static byte[] Descriptor(string createType, string extentType)
        {
            return Encoding.UTF8.GetBytes(
                "# Disk DescriptorFile\n" +
                "version=1\n" +
                "encoding=\"UTF-8\"\n" +
                "CID=fffffffe\n" +
                "parentCID=fffffffe\n" +
                "createType=\"" + createType + "\"\n" +
                "parentFileNameHint=\"disk.vmdk\"\n" +
                "# Extent description\n" +
                "RW 0 " + extentType + " \"disk-000001-delta.vmdk\"\n" +
                "\n" +
                "# The Disk Data Base\n" +
                "#DDB\n" +
                "\n" +
                "ddb.longContentID = \"00000000000000000000000000000000\"\n");
        }
    }
}
