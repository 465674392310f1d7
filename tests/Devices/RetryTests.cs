/*
 * Tests the driver's one-minute retries. When listing fails, a relink returns false and keeps its
 * devices but shows them unavailable and offline. After the cloud lists again, onEnd fires between
 * 55 and 70 seconds later, and the devices come back online. An appliance whose profile is missing
 * is not added at link. Once it answers fully, it is added within 75 seconds.
 */
using System.Threading;
using Newtonsoft.Json.Linq;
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
            // The relink fails, but the devices from the first link stay in Devices, marked
            // unavailable.
            Assert.False(h.hub.Link(h.cloud.Token, "US", h.saved));
            Assert.Equal((false, SOLNOTECApplianceStatus.offline, false, false), (washer.isAvailable, washer.status, h.Device<SOLNOTECBaseDevice>("fan-1").isAvailable, h.hub.isOnline));
            using ManualResetEventSlim ended = new ManualResetEventSlim();
            h.hub.onEnd = ended.Set;
            h.cloud.FailList(false);
            // Waiting 55 seconds without onEnd, then catching it within 15 more, pins the retry to
            // roughly one minute.
            Assert.False(ended.Wait(55000));
            Assert.True(ended.Wait(15000));
            Assert.Equal((true, SOLNOTECApplianceStatus.online, true), (washer.isAvailable, washer.status, h.hub.isLinked));
        }

        [Fact]
        public void AnApplianceThatDidNotAnswerIsReadAgainAfterAMinute()
        {
            using Hub h = new Hub(link: false);
            JObject washer = h.cloud.Appliance("washer-1");
            washer["deviceId"] = "washer-2";
            JObject silent = (JObject)washer.DeepClone();
            // Without a profile the appliance is left out at link, even though Link still returns
            // true.
            silent.Remove("profile");
            h.cloud.Add(silent);
            Assert.True(h.hub.Link(h.cloud.Token, "US"));
            Assert.False(h.hub.Devices.ContainsKey("washer-2"));
            using ManualResetEventSlim added = new ManualResetEventSlim();
            h.hub.onAdd = d => { if (d.ID == "washer-2") added.Set(); };
            // The silent copy is swapped for the full one so the next retry reads washer-2 with
            // its profile.
            h.cloud.Drop("washer-2");
            h.cloud.Add(washer);
            Assert.True(added.Wait(75000));
        }
    }
}
