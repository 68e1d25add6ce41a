using Updater2_SP;
using Xunit;

namespace Updater2_SP.Tests
{
    public class CommonTests
    {
        [Fact]
        public void IsVersionNewerComparesComponentsInOrder()
        {
            // An earlier component decides first, whatever the later ones hold.
            Assert.False(Common.IsVersionNewer("1.0.0.101", "1.0.1.0"));
            Assert.False(Common.IsVersionNewer("1.0.101", "1.1.0"));
            Assert.True(Common.IsVersionNewer("1.0.1.0", "1.0.0.100"));
        }
    }
}
