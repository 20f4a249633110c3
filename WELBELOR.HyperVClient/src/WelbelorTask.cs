/*
 * Tracks per-VM progress for a task and reports the combined percentage, capped at 100.
 */
using WELBELOR.HyperV.API;
using WELBELOR.HyperV.Common;
using CSharpRPC;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELBELOR.HyperVClient
{
    public class WelbelorTask : TaskBase
    {

        public WelbelorTask()
        {
            VmPercents = new List<VmProcess>();

        }

        public TaskCallBack CallBack { get; set; }

        public List<VmProcess> VmPercents { get; set; }

        /// <summary>
        /// This lock is static, so every WelbelorTask instance shares it.
        /// </summary>
        private static object lockObj = new object();
        public int GetTotoalPercent()
        {
            lock (lockObj)
            {

                // An empty list gives 0. Convert.ToInt32 rounds a decimal half to even, so a sum
                // of 60.5 gives 60 and 61.5 gives 62.
                int total = Convert.ToInt32(VmPercents.Sum(v => v.Percent));
                if (total > 100)
                    return 100;

                return total;
            }
        }
    }

    public class VmProcess
    {
        public string VMID { get; set; }

        public decimal Percent { get; set; }
    }
}
