/*
 * Tests the push channel against a CloudServer whose broker runs over TLS. Pushed links a driver
 * and waits until it is pushing and the broker has logged a new subscription. This way, anything
 * the cloud publishes afterwards reaches it. Tests then read the broker's PushLog through Seen,
 * the driver's console lines through Logged, and its saves through Saved. The refusal and
 * reconnect tests sit in classes of their own because they wait on the driver's one-minute
 * reconnects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using LGThinQCloud;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace Tests.Devices
{
    // The cloud stand-in with its push (broker over TLS, trusted through the machine's trust) and
    // a driver linked to it.
    sealed class Pushed : IDisposable
    {
        public readonly CloudServer cloud = new CloudServer();
        public CPLLCLGThinQ hub;
        public readonly List<string> saves = new List<string>();
        /// <summary>
        /// These are the driver's console lines. The driver writes them from its own threads, so
        /// every access takes the lock.
        /// </summary>
        readonly List<string> log = new List<string>();

        public Pushed() { cloud.Start(); }

        // Links a new driver (the one before is disposed) and waits until it pushes and the broker
        // has its subscription, so what the stand-in publishes next reaches it.
        public async Task Link(string saved = "", int seconds = 10)
        {
            hub?.Dispose();
            hub = new CPLLCLGThinQ { host = cloud.Url, onSave = s => { lock (saves) saves.Add(s); }, onConsole = s => { lock (log) log.Add(s); } };
            // The count is taken before linking because PushLog keeps entries from earlier links.
            // The wait below then needs a subscription newer than those.
            int subscribed = Seen("subscribed " + cloud.Topic);
            Assert.True(hub.Link(cloud.Token, "US", saved));
            await Until(() => hub.isPushing && Seen("subscribed " + cloud.Topic) > subscribed, seconds);
        }

        /// <summary>
        /// This parses the most recent save and throws if there has been none.
        /// </summary>
        public JObject Saved { get { lock (saves) return JObject.Parse(saves.Last()); } }
        public int Logged(string line) { lock (log) return log.Count(l => l == line); }
        public int Seen(string entry) => cloud.PushLog.Count(l => l == entry);
        public T Device<T>(string id) where T : SOLNOTECBaseDevice => (T)hub.Devices[id];

        public static async Task Until(Func<bool> check, int seconds = 10)
        {
            // Each round checks first, then asserts the deadline, then sleeps 50 ms, so a check
            // that passes at the last moment still succeeds.
            for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); !check(); await Task.Delay(50))
                Assert.True(DateTime.UtcNow < end, "timed out");
        }

        public void Dispose()
        {
            hub?.Dispose();
            cloud.Dispose();
        }
    }

    public class PushTests
    {
        [Fact]
        public async Task LinkBlessesACertificateConnectsWithItAndSubscribes()
        {
            using Pushed p = new Pushed();
            await p.Link();
            JObject saved = p.Saved;
            // One link blesses exactly one certificate. The save records the same clientId as the
            // driver and lists the cloud's topic as its only server.
            Assert.Equal((1, p.hub.clientId, "[\"" + p.cloud.Topic + "\"]"), (p.cloud.Blessed, (string)saved["clientId"], saved["servers"].ToString(Newtonsoft.Json.Formatting.None)));
            Assert.Contains("PRIVATE KEY", (string)saved["pem"]);
            // The saved token is the PEM certificate, and the broker logged exactly one connection
            // with its serial.
            string serial = X509Certificate2.CreateFromPem((string)saved["token"]).SerialNumber;
            Assert.Equal(1, p.Seen("certificate " + serial));
            // There is one push registration per appliance, not per device, so fan-1-light adds no
            // entry of its own.
            Assert.Equal(new[] { "ac-1", "fan-1", "washer-1" }, p.cloud.PushLog.Where(l => l.StartsWith("push/")).Select(l => l.Substring(5)).OrderBy(l => l));
        }

        [Fact]
        public async Task AControlWhilePushingTakesTheReportWithoutARead()
        {
            using Pushed p = new Pushed();
            await p.Link();
            LGThinQAppliance w = p.Device<LGThinQAppliance>("washer-1");
            TaskCompletionSource shown = new TaskCompletionSource();
            p.hub.onUpdate = d => { if (d == w && w.modes.First(m => m.id == "option/spinSpeed").value == "High") shown.TrySetResult(); };
            // Counting readState lines before the control lets the test prove that no read follows
            // it.
            int reads = p.Logged("readState washer-1");
            w.setMode("option/spinSpeed", "High");
            await shown.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // The extra 2.5 seconds gives any late read time to show up in the console before
            // counting.
            await Task.Delay(2500);
            Assert.Equal(reads, p.Logged("readState washer-1"));
        }

        [Fact]
        public async Task AnAppliancesOwnChangeAndAlertsReachItsDevices()
        {
            using Pushed p = new Pushed();
            await p.Link();
            LGThinQAppliance w = p.Device<LGThinQAppliance>("washer-1");
            List<(SOLNOTECBaseDevice device, string text)> alerts = new List<(SOLNOTECBaseDevice, string)>();
            p.hub.onAlert = (d, t) => { lock (alerts) alerts.Add((d, t)); };
            // The door change and the alert reach the driver only by push, since nothing here
            // reads the state.
            p.cloud.SetState("washer-1", JObject.Parse("{'door':{'doorOpen':true}}"));
            p.cloud.Alert("washer-1", "washer", "WASHING_IS_COMPLETE");
            // The fan has no HOOD_LAMP part, so a light report goes to its first device.
            p.cloud.Alert("fan-1", "hood.light", "FILTER_CHANGE");
            await Pushed.Until(() => { lock (alerts) return alerts.Count == 2; });
            Assert.True(w.isDoorOpen);
            // Alert codes arrive as the words form of the code, each paired with the device it was
            // routed to.
            Assert.Equal(new[] { (w, LGThinQValues.words("WASHING_IS_COMPLETE")), (p.Device<SOLNOTECBaseDevice>("fan-1"), LGThinQValues.words("FILTER_CHANGE")) }, alerts);
            Assert.Equal(alerts[0].text, w.lastAlert);
        }

        [Fact]
        public async Task NoticesRefreshAndAFileNoticeSubscribesAgain()
        {
            using Pushed p = new Pushed();
            await p.Link();
            List<string> removed = new List<string>();
            p.hub.onRemove = d => { lock (removed) removed.Add(d.ID); };
            p.cloud.Drop("ac-1");
            // The "noti" notice makes the driver refresh, which removes ac-1 since it was dropped
            // from the cloud.
            p.cloud.Notice("noti", "washer-1");
            await Pushed.Until(() => { lock (removed) return removed.Contains("ac-1"); });
            p.cloud.Notice("file", "washer-1");
            // A "file" notice makes the driver register push and event for washer-1 a second time.
            await Pushed.Until(() => p.Seen("push/washer-1") == 2 && p.Seen("event/washer-1") == 2);
        }

        [Fact]
        public async Task ASavedAccountReusesItsCertificate()
        {
            using Pushed p = new Pushed();
            await p.Link();
            // Relinking with the saved data reuses the stored certificate, so no second one is
            // blessed.
            await p.Link(p.saves.Last());
            Assert.Equal(1, p.cloud.Blessed);
        }

        [Fact]
        public async Task DisposeClosesTheSocketAndTheChannel()
        {
            using Pushed p = new Pushed();
            await p.Link();
            p.hub.Dispose();
            // Disposal ends the broker session cleanly under the driver's clientId, and pushing
            // stops.
            await Pushed.Until(() => p.Seen("disconnected " + p.hub.clientId + " Clean") == 1);
            Assert.False(p.hub.isPushing);
        }
    }

    // Each waits on the driver's own one-minute reconnects; in classes of their own they run
    // beside each other.
    public class PushRefusedTests
    {
        [Fact]
        public async Task ThreeRefusalsDropTheCertificateAndBlessANewOne()
        {
            using Pushed p = new Pushed();
            await p.Link();
            string saved = p.saves.Last();
            // From here on the broker refuses certificates it has already issued. The 150-second
            // link wait covers three refused reconnects a minute apart.
            p.cloud.RefuseIssued();
            await p.Link(saved, 150);
            Assert.Equal(2, p.cloud.Blessed);
            // One save has an empty token, which is the old certificate dropped, before a new one
            // is blessed and saved.
            Assert.Contains(p.saves, s => (string)JObject.Parse(s)["token"] == "");
            Assert.NotEqual((string)JObject.Parse(saved)["token"], (string)p.Saved["token"]);
        }
    }

    public class PushReconnectTests
    {
        [Fact]
        public async Task TheBrokerGoingAndComingBackReconnectsAndRefreshes()
        {
            using Pushed p = new Pushed();
            await p.Link();
            LGThinQAppliance w = p.Device<LGThinQAppliance>("washer-1");
            p.cloud.StopBroker();
            await Pushed.Until(() => !p.hub.isPushing);
            // Not pushed while the broker is away; the refresh after the next ready reads it.
            p.cloud.SetState("washer-1", JObject.Parse("{'door':{'doorOpen':true}}"));
            p.cloud.StartBroker();
            // The 90 seconds covers the driver's one-minute reconnect and the refresh that follows
            // it.
            await Pushed.Until(() => p.hub.isPushing && w.isDoorOpen, 90);
        }
    }
}
