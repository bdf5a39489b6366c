using System.Linq;
using S7O.CommonInterfaces.Tunnel;
using Xunit;

namespace S7O.Tests
{
    public class LocalServicesTests : ManagerTest
    {
        [Fact]
        public void AsynchronousCommandIsAnsweredAtOnceAndReportedToSubscribers()
        {
            Assert.Equal(0, Config.ExecuteCommand(Commands.ReadServerConfig, null, 7));
            var reported = NextState(state => state.LastExecutedCommand != null).LastExecutedCommand;
            Assert.Equal(7, reported.RequestId);
            Assert.Equal(Commands.ReadServerConfig, reported.Command);
            Assert.Equal(0, reported.Result);
            Assert.NotEqual(default(System.DateTimeOffset), reported.TimeStamp);
        }
    }
}
