using Example;
using Xunit;

// Some tests read what the host prints on the console, which all tests share.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class HostTests
    {
        [Fact]
        public void UpdateTopologyFromPhysicalReturnsTrue()
        {
            Assert.Equal("True", new Host().Run("UpdateTopologyFromPhysical"));
        }
    }
}
