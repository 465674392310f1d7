/*
 * Tests how the driver links to the cloud and keeps its appliance list. Link raises onBegin, one
 * onAdd per device in order, then onEnd. Link also fills each device from the appliance's profile
 * and state and reports a saved JSON that holds a clientId. Linking again with that saved string
 * keeps the same clientId, and a refresh adds and removes devices to match the cloud. Other tests
 * cover a refused token, Raw calls, and that disposal silences every callback.
 */
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace Tests.Devices
{
    public class LinkTests
    {
        [Fact]
        public void LinkBringsTheAppliancesInAndKeepsTheClientId()
        {
            using Hub h = new Hub(link: false);
            List<string> events = new List<string>();
            h.hub.onBegin = () => events.Add("begin");
            h.hub.onEnd = () => events.Add("end");
            h.hub.onAdd = d => events.Add(d.GetType().Name + " " + d.ID + " " + d.Name);
            // The region " us " is given with spaces and in lowercase and still links, so it is
            // trimmed and matched without regard to case.
            Assert.True(h.hub.Link(h.cloud.Token, " us "));
            // The fan appliance gives two devices, fan-1 and fan-1-light. The light is added right
            // after its fan and named after it with " Light".
            Assert.Equal(new[] { "begin", "LGThinQAppliance washer-1 Laundry", "LGThinQAC ac-1 Bedroom AC", "LGThinQFan fan-1 Living Room Fan",
                "LGThinQLight fan-1-light Living Room Fan Light", "end" }, events);
            Assert.True(h.hub.isLinked && h.hub.isOnline);

            LGThinQAppliance washer = h.Device<LGThinQAppliance>("washer-1");
            Assert.Equal(("WASHER-45", "washer-1", "Washer"), (washer.Model, washer.SerialNumber, washer.applianceType));
            // The 5100 seconds remaining is 85 minutes.
            Assert.Equal((SOLNOTECApplianceStatus.online, "Power On", 5100L, false, true), (washer.status, washer.statusText, washer.secondsRemaining, washer.isDoorOpen, washer.canStart));
            Assert.Equal(new[] { "START", "STOP", "POWER_OFF", "WAKE_UP" }, washer.commands.ConvertAll(c => c.id));
            // Each settings entry reads as "Group > Name state". The Power entry has no group and
            // comes first.
            Assert.Equal("Power on, Option > Child Lock off, Option > Water Temperature 40°C", string.Join(", ", washer.settings));
            Assert.Equal(("Medium", "Low,Medium,High"), (washer.modes[0].value, string.Join(",", washer.modes[0].choices)));

            LGThinQAC ac = h.Device<LGThinQAC>("ac-1");
            // These values are in Celsius, which is the Hub's default: set point 22 within 18 to
            // 30 in steps of 0.5, and room temperature 24.5.
            Assert.Equal((false, "Cool", 22d, 24.5, 18d, 30d, 0.5), (ac.isOn, ac.mode, ac.setPoint, ac.temperature, ac.setPointMin, ac.setPointMax, ac.setPointStep));
            Assert.Equal("Cool,Air Dry,Fan,Heat,Auto", string.Join(",", ac.modes));
            LGThinQFan fan = h.Device<LGThinQFan>("fan-1");
            Assert.Equal((false, 0d, 3d), (fan.isOn, fan.speed.value, fan.speed.max));
            LGThinQLight light = h.Device<LGThinQLight>("fan-1-light");
            Assert.Equal((true, 0.5, true, "ThinQ"), (light.isOn, light.I, light.isDimmable, light.Model));

            string id = (string)JObject.Parse(h.saved)["clientId"];
            Assert.StartsWith("lgedmclientid-08", id);
            // Linking again with the saved string restores the clientId from the first link
            // instead of making a new one.
            Assert.True(h.hub.Link(h.cloud.Token, "US", h.saved));
            Assert.Equal(id, h.hub.clientId);
        }

        [Fact]
        public void AWrongTokenIsRefused()
        {
            using Hub h = new Hub(link: false);
            bool invalid = false;
            string error = null;
            h.hub.onInvalidToken = () => invalid = true;
            h.hub.onError = e => error = e;
            // A wrong token fails the link, sets wasRefused, raises onInvalidToken, and passes the
            // HTTP status text to onError.
            Assert.False(h.hub.Link("not-the-token", "US"));
            Assert.True(h.hub.wasRefused && invalid && !h.hub.isLinked);
            Assert.Contains("401 UNAUTHORIZED", error);
            // checkLogin returns a nullable bool. It is false for a wrong token and true for the
            // right one, and the same good token asked a second time gives null.
            Assert.False(h.hub.checkLogin("not-the-token", "US"));
            Assert.True(h.hub.checkLogin(h.cloud.Token, "US"));
            Assert.Null(h.hub.checkLogin(h.cloud.Token, "US"));
        }

        [Fact]
        public void ARefreshDropsAndAddsAppliances()
        {
            using Hub h = new Hub();
            // The copy is given a new deviceId and alias, so the cloud then lists two washers.
            JObject second = h.cloud.Appliance("washer-1");
            second["deviceId"] = "washer-2";
            second["deviceInfo"]["alias"] = "Basement";
            h.cloud.Drop("ac-1");
            h.cloud.Add(second);
            List<string> events = new List<string>();
            h.hub.onRemove = d => events.Add("remove " + d.ID + " " + d.isAvailable);
            h.hub.onAdd = d => events.Add("add " + d.ID + " " + d.Name);
            // A relink with saved data acts as a refresh. It raises onAdd for the new appliance
            // before onRemove for the missing one, and the removed device is already unavailable
            // when reported.
            Assert.True(h.hub.Link(h.cloud.Token, "US", h.saved));
            Assert.Equal(new[] { "add washer-2 Basement", "remove ac-1 False" }, events);
            // Remaining devices keep their order, ac-1 drops out, and the new washer is appended
            // at the end.
            Assert.Equal(new[] { "washer-1", "fan-1", "fan-1-light", "washer-2" }, h.hub.Devices.Keys);
        }

        [Fact]
        public void RawGivesTheAnswerOrTheFailure()
        {
            using Hub h = new Hub();
            // Raw returns the response body as text, so spaces and line breaks are stripped before
            // matching.
            Assert.Contains("\"deviceId\":\"fan-1\"", h.hub.Raw("/devices").Replace(" ", "").Replace("\r", "").Replace("\n", ""));
            // On failure Raw returns the status and message as one line instead of throwing.
            Assert.Equal("404 NOT_FOUND no appliance nothing", h.hub.Raw("/devices/nothing/state"));
        }

        [Fact]
        public void NothingFiresAfterDispose()
        {
            using Hub h = new Hub();
            // The start is issued before disposal and still lands in the cloud's state, as the
            // last assertion checks.
            h.Device<LGThinQAppliance>("washer-1").setStart();
            h.hub.Dispose();
            bool fired = false;
            // Every callback is rearmed after Dispose. None of them may fire in the next three
            // seconds, and the driver must not count itself linked.
            h.hub.onUpdate = h.hub.onAdd = h.hub.onRemove = d => fired = true;
            h.hub.onBegin = h.hub.onEnd = h.hub.onInvalidToken = () => fired = true;
            h.hub.onError = h.hub.onSave = e => fired = true;
            Thread.Sleep(3000);
            Assert.False(fired || h.hub.isLinked);
            Assert.Equal("START", (string)h.cloud.Appliance("washer-1")["state"]["operation"]["operation"]);
        }
    }
}
