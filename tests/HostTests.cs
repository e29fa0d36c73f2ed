using Example;
using Xunit;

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
