/*
 * A plain data holder that carries five settable string properties and has no behavior.
 */
namespace GARVEVAN.SshIns
{
    public class TempInsEntity
    {
        public string srcDisk { get; set; }
        public string dest { get; set; }
        public string srcACI { get; set; }
        public string descACI { get; set; }
        public string DiskName { get; set; }
    }
}
