using ObbeVel;
using Xunit;

namespace MMConfigurator.Tests
{
    public class UpgradeDriverTests
    {
        [Fact]
        public void DriverRefusesReplyThatIsNotJson()
        {
            string message;
            Assert.False(new UpgradeRefTopic().Driver("MMMain", "<html>", out message));
            Assert.NotEqual("", message);
        }
    }
}
