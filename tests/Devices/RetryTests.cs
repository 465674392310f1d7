using System.Threading;
using SOLNOTEC.BaseClass;
using Xunit;

namespace Tests.Devices
{
    public class RetryTests
    {
        [Fact]
        public void AFailingListShowsOfflineAndTheLinkRetriesAfterAMinute()
        {
            using Hub h = new Hub();
            SOLNOTECApplianceDevice washer = h.Device<SOLNOTECApplianceDevice>("washer-1");
            h.cloud.FailList(true);
            Assert.False(h.hub.Link(h.cloud.Token, "US", h.saved));
            Assert.Equal((false, SOLNOTECApplianceStatus.offline, false, false), (washer.isAvailable, washer.status, h.Device<SOLNOTECBaseDevice>("fan-1").isAvailable, h.hub.isOnline));
            using ManualResetEventSlim ended = new ManualResetEventSlim();
            h.hub.onEnd = ended.Set;
            h.cloud.FailList(false);
            Assert.False(ended.Wait(55000));
            Assert.True(ended.Wait(15000));
            Assert.Equal((true, SOLNOTECApplianceStatus.online, true), (washer.isAvailable, washer.status, h.hub.isLinked));
        }
    }
}
