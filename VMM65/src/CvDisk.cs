/*
 * Holds one virtual disk's identity, location, sizes and change id as public fields, plus a
 * change-area count kept behind a setter and getter.
 */
namespace VMM65
{
    public class CvDisk
    {
        public string m_strChangeId;
        public string m_strUuid;
        public string m_strName;
        public string m_strStoragePath;
        public string m_strBackingType;
        public short m_iChannel; // 1xxx for ide, 2xxx for scsi ,and so on.
        public long m_llSizeAlloc;
        public long m_llSizeReal;
        public CvDatastore m_dataStore; // the datastore associated with this disk.
        public bool Independent = false;

        /// <summary>
        /// Stays 0 until SetChangeAreasCount is called.
        /// </summary>
        private int iChangeAreas;

        /// <summary>
        /// Sets only the passed values; m_dataStore and m_strBackingType stay null and Independent
        /// stays false until assigned.
        /// </summary>
        public CvDisk(string strUuid, string strName, string strStoragePath, short iChannel, long llSizeAlloc, long llSizeReal, string strChangeId)
        {
            m_strUuid = strUuid;
            m_strName = strName;
            m_strStoragePath = strStoragePath;
            m_iChannel = iChannel;
            m_llSizeAlloc = llSizeAlloc;
            m_llSizeReal = llSizeReal;
            m_strChangeId = strChangeId;
        }

        ~CvDisk()
        {

        }

        public void SetChangeAreasCount(int iChangeAreas)
        {
            this.iChangeAreas = iChangeAreas;
        }

        public int GetChangeAreasCount()
        {
            return this.iChangeAreas;
        }
    }
}
