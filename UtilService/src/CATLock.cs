using System.Collections.Generic;
using System.Threading;
using RPC.CMN;

namespace UtilService
{
    /// <summary>
    /// Holds one task id for one operation (FastRestoreExec, FastRestoreDelete, the relocate from backup
    /// points): a second operation with the same task id waits until the first calls Unlock. The handler's task
    /// table is made here if it is not made yet.
    /// </summary>
    public class CATLockV3
    {
        private static readonly HashSet<int> s_held = new HashSet<int>();
        private readonly int m_iTaskID;
        private bool m_bLocked;

        public CATLockV3(int iTaskID, ref Dictionary<int, emTaskStat> hashTaskStatus)
        {
            if (hashTaskStatus == null)
                hashTaskStatus = new Dictionary<int, emTaskStat>();
            m_iTaskID = iTaskID;
            lock (s_held)
            {
                while (!s_held.Add(iTaskID))
                    Monitor.Wait(s_held);
                m_bLocked = true;
            }
        }

        public void Unlock()
        {
            lock (s_held)
            {
                if (!m_bLocked)
                    return;
                s_held.Remove(m_iTaskID);
                m_bLocked = false;
                Monitor.PulseAll(s_held);
            }
        }
    }

    /// <summary>The same task hold, as the relocate from backup points names it.</summary>
    public class CATLockV4 : CATLockV3
    {
        public CATLockV4(int iTaskID, ref Dictionary<int, emTaskStat> hashTaskStatus)
            : base(iTaskID, ref hashTaskStatus)
        {
        }
    }
}
