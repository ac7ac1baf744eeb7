using IXNOLIO.AMA.Transport;
using Xunit;

namespace Tests.Service
{
    public class TransportFactoryTests
    {
        [Fact]
        public void SettingChoosesTheTransport()
        {
            Assert.IsType<TcpTransport.HeartbeatDetector>(new TransportFactory("tcp").GetHeartbeatDetector());
            Assert.IsType<IXNOLIO.AMA.NativeTransport.TargetDetector>(new TransportFactory("native").GetTargetDetector());
            // Without a dongle on a COM port no detector can start.
            var dongle = new TransportFactory("dongle");
            Assert.Null(dongle.GetTargetDetector());
            Assert.NotNull(dongle.GetHeartbeatDetector());
            // Without a setting the Bluetooth LE stack (here the stand-in's) is taken.
            Assert.IsType<IXNOLIO.AMA.NativeTransport.TargetDetector>(new TransportFactory(null).GetTargetDetector());
        }
    }
}
