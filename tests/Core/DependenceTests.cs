/*
 * Checks that the Dependence singleton reports a positive free disk space after TestEnv setup.
 */
using Xunit;

namespace calrivio.Tests.Core
{
    public class DependenceTests
    {
        [Fact]
        public void FreeDiskSpaceIsRead()
        {
            TestEnv.Init();
            Assert.True(Singleton<Dependence>.Instance.GetDiskFreeSpace() > 0);
        }
    }
}
