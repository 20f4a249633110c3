/*
 * Converts between DateTime values and counts of whole seconds since the Unix epoch, taking the
 * epoch in the machine's local zone.
 */
using System;


namespace WELBELOR.HyperV.Common
{
    public static class Utils
    {
        public static DateTime GetCSharpDateTime(long backupTime)
        {
            // Ten million ticks make one second, so 90 becomes 90 seconds after the local epoch.
            TimeSpan span = new TimeSpan(backupTime * 10000000);
            DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            return startTime.Add(span);
        }

        public static long GetJaveTimeSpan(DateTime CSharpDateTime)
        {
            DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            // Integer division drops any fraction; for example, 1.9 seconds after the epoch gives
            // 1.
            return (CSharpDateTime.Ticks - startTime.Ticks) / 10000000;
        }
    }
}
