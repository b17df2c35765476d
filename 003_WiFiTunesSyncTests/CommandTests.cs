using WiFiTunesSync;
using Xunit;

namespace WiFiTunesSyncTests
{
    [Collection("daemon")]
    public class CommandTests
    {
        private readonly DaemonFixture daemon;

        public CommandTests(DaemonFixture daemon)
        {
            this.daemon = daemon;
        }

        [Fact]
        public void TestAnswersOkWithTheVersionFromAppConfig()
        {
            Assert.Equal(new[] { "", "STATUS:OK", "1.0.0\t1", DaemonFixture.End, DaemonFixture.End },
                daemon.Command("TEST"));
        }
    }
}
