using Tests.EsxiSsh;
using VMHelper;
using Xunit;

namespace Tests.VMHelper
{
    public class SnapshotRemovalTests
    {
        [Fact]
        public void RemovingASnapshotTheHostLacksFails()
        {
            using (var host = new EsxiShellHost())
            {
                var login = AmEsxiWeb.Login("https://127.0.0.1:" + host.Port, EsxiShellHost.User, EsxiShellHost.Password);
                // Item2 becomes the assertion message, so a failed login shows its text.
                Assert.True(login.Item1, login.Item2);
                var removed = login.Item3.RemoveSnapshot(new OpContext { VmId = "1", VmName = "vm1", SnapshotId = "snapshot-1-7" });
                Assert.False(removed.Item1);
                // Only the substring is checked, so the rest of the message may change.
                Assert.Contains("not found", removed.Item2);
            }
        }
    }
}
