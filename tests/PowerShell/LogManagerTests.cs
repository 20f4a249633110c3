/*
 * Checks that initialising the log on a Linux path creates the Log/hyperV folder in the parent of
 * the test output folder, even though the written line is not kept.
 */
using System;
using System.IO;
using WELBELOR.HyperV.Common;
using Xunit;

namespace Tests.PsStandIn
{
    public class LogManagerTests
    {
        [Fact]
        public void LogManagerStartsOnALinuxPathAndPutsItsFolderOneLevelUp()
        {
            LogManager.Instance.InitLog("trace-1");
            LogManager.Instance.WriteInfo("Test", "no Logger64 here: the line is dropped");
            string parent = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            Assert.True(Directory.Exists(Path.Combine(parent, "Log", "hyperV")));
        }
    }
}
