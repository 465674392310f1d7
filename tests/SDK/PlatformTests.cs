/*
 * Drives the LG ThinQ Platform as the host would, against a local CloudServer whose URL is written
 * to LGThinQ.json beside the driver assembly before Platform is built. Each test creates a Host,
 * applies account values through the account step, then waits with Until for results that arrive
 * asynchronously: paired devices, live values and push entries in the cloud's PushLog. Devices
 * only get actions, events and most values after their own Device step is applied. Host.Dispose
 * disposes Platform before the cloud, and the tests run in the serial collection since they share
 * the settings file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using LGThinQCloud;
using Newtonsoft.Json.Linq;
using SOLNOTEC.SDK.LGThinQ.Platform;
using SOLNOTEC.SDK.Platform;
using Xunit;
using Action = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace Tests.SDK
{
    // The host stand-in's part: the cloud's stand-in, the setting beside the driver, Platform.
    sealed class Host : IDisposable
    {
        /// <summary>
        /// Id of the account configuration step; Apply always targets it.
        /// </summary>
        public const string Step = "Sub Step - 1";
        public readonly CloudServer Cloud = new CloudServer();
        public readonly DriverControllerCreationArgs Args = new DriverControllerCreationArgs();
        public readonly DriverImplementationResources Resources = new DriverImplementationResources();
        public readonly Platform Platform;

        public Host()
        {
            Cloud.Start();
            // Written before Platform is constructed, pointing the host setting at this Host's
            // cloud URL and replacing any file left by an earlier test.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(Platform).Assembly.Location), "LGThinQ.json"), new JObject { ["host"] = Cloud.Url }.ToString());
            Platform = new Platform(Args, Resources);
        }

        /// <summary>
        /// Single fails the test if the key is missing or appears twice.
        /// </summary>
        public ConfigurationItem Item(string key) => Args.Definition.Items.Single(i => i.Key == key);

        /// <summary>
        /// Applies the pairs to the account step as one UpdateStep; a null result means no item
        /// errors.
        /// </summary>
        public ConfigurationItemErrors Apply(params (string key, object value)[] values) =>
            Platform.ConfigurationController.Apply(Action.UpdateStep, Step, values.ToDictionary(v => v.key, v => (DriverEntityValue?)new DriverEntityValue(v.value)));

        // How often the stand-in's push side saw an entry: "subscribed", "disconnected".
        public int Pushed(string entry) => Cloud.PushLog.Count(l => l.StartsWith(entry));

        /// <summary>
        /// Each lookup reads the current PairedDevices list, so after a re-pair it returns the new
        /// entity for that id.
        /// </summary>
        public DriverEntity Device(string id) => Resources.PairedDevices.Single(d => d.Id == id);

        /// <summary>
        /// Links with the cloud's valid token and waits up to about ten seconds for the four paired
        /// devices: washer, air conditioner, fan and the fan's light.
        /// </summary>
        public void Link()
        {
            Assert.Null(Apply(("clientName", Cloud.Token)));
            Until(() => Resources.PairedDevices.Count == 4);
        }

        /// <summary>
        /// Applying the device's Device step builds its actions, events and values; a null result
        /// means it was accepted.
        /// </summary>
        public DriverEntity Configured(string id)
        {
            DriverEntity d = Device(id);
            Assert.Null(d.ConfigurationController.Apply(Action.UpdateStep, "Device", null));
            return d;
        }

        /// <summary>
        /// Returns null when the key is absent, otherwise the value's string form.
        /// </summary>
        public static string Value(DriverEntity d, string key) => d.Values.TryGetValue(key, out DriverEntityValue? v) ? v?.ToString() : null;

        /// <summary>
        /// Polls every 50 ms up to 200 times, about ten seconds, then asserts a final check so a
        /// success at the last moment still passes.
        /// </summary>
        public static void Until(Func<bool> done, string what = "")
        {
            for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
            Assert.True(done(), what);
        }

        // Runs the host's action and waits for the value it changes.
        public static void Act(DriverEntity d, string action, object value, string key, string expected)
        {
            // A null value is passed as a null DriverEntityValue for actions that take no
            // argument.
            d.Actions[action](value == null ? null : new DriverEntityValue(value));
            Until(() => Value(d, key) == expected, $"{d.Name} {action} -> {key} = {expected}, is {Value(d, key)}");
        }

        /// <summary>
        /// Platform goes first so the cloud is still running when the Platform's push link closes.
        /// </summary>
        public void Dispose()
        {
            Platform.Dispose();
            Cloud.Dispose();
        }
    }

    [Collection("serial")]
    public class PlatformTests
    {
        /// <summary>
        /// Before any link the definition holds only the Info and account steps; userToken is a
        /// hidden, empty item the controller does not show.
        /// </summary>
        [Fact]
        public void StartShowsTheInfoAndAccountSteps()
        {
            using Host host = new Host();
            Assert.Equal(new[] { "Info", Host.Step }, host.Args.Definition.Steps);
            Assert.Equal(new[] { "DI", "CO" }, host.Args.Definition.Items.Where(i => i.StepId == "Info").Select(i => i.Key));
            Assert.Contains("LG ThinQ", host.Item("DI").Value.ToString());
            Assert.Equal(new[] { "learnMore", "clientName", "country", "tempScale", "nativeFans", "userToken", "ClientErrors" },
                host.Args.Definition.Items.Where(i => i.StepId == Host.Step).Select(i => i.Key));
            Assert.True(host.Item("clientName").Required);
            Assert.Equal(46, host.Item("country").Choices.Count);
            Assert.Equal(new[] { "C", "F" }, host.Item("tempScale").Choices);
            Assert.Equal(ConfigurationItemKind.YesNo, host.Item("nativeFans").Kind);
            ConfigurationItem saved = host.Item("userToken");
            Assert.Equal(ConfigurationItemKind.Hidden, saved.Kind);
            Assert.Equal(string.Empty, saved.Value.ToString());
            Assert.False(host.Platform.ConfigurationController.IsShown(saved));
        }

        [Fact]
        public void AnEmptyClientNameGivesItsErrorAndNoLogin()
        {
            using Host host = new Host();
            // An empty client name is rejected in Apply, reported in both the error map and the
            // ClientErrors item, and leaves linkedKey null.
            ConfigurationItemErrors errors = host.Apply(("clientName", ""));
            Assert.Equal("clientName", Assert.Single(errors).Key);
            Assert.Equal("Client Name is required", host.Item("ClientErrors").Value.ToString());
            Assert.Null(host.Platform.linkedKey);
        }

        [Fact]
        public void LinkingPairsEachPartAndItsConfigurationPublishesIt()
        {
            using Host host = new Host();
            // linkedKey is the token followed by two more settings, US and False here; the last
            // part changes when tempScale is applied as C.
            host.Link();
            Assert.Equal(host.Cloud.Token + "-US-False", host.Platform.linkedKey);
            Assert.IsType<CPLLCSDKPairedAppliance>(host.Device("washer-1"));
            // The fan appliance pairs as two devices, a fan and its light, beside the washer and
            // the air conditioner.
            Assert.Equal(new[] { "unknown", "hvac", "fan", "light" }, new[] { "washer-1", "ac-1", "fan-1", "fan-1-light" }.Select(id => host.Device(id).Category));

            // Before its Device step the washer has a name but no actions or status; configuring
            // it raises DefinitionChanged once and fills in the appliance's values.
            DriverEntity washer = host.Device("washer-1");
            Assert.Equal("Laundry", Host.Value(washer, "name"));
            Assert.Empty(washer.Actions);
            Assert.Null(Host.Value(washer, "status"));
            int changed = 0;
            washer.DefinitionChanged = () => changed++;
            host.Configured("washer-1");
            Assert.Equal(1, changed);
            Assert.Equal("Washer", Host.Value(washer, "type"));
            Assert.Equal("5100", Host.Value(washer, "remaining"));
            // Values and actions use prefixed keys such as mode:, setting: and command: followed
            // by the appliance's property path.
            Assert.Equal("Medium", Host.Value(washer, "mode:option/spinSpeed"));
            Assert.Contains("start", washer.Actions.Keys);
            Assert.Contains("command:WAKE_UP", washer.Actions.Keys);
            Assert.Contains("Washing Is Complete", washer.Events.Keys);

            // The light's level is a fraction, 0.5 here, not a percentage.
            Assert.Equal("76", Host.Value(host.Configured("ac-1"), "temperature"));
            Assert.Equal("3", Host.Value(host.Configured("fan-1"), "speedMax"));
            Assert.Equal("0.5", Host.Value(host.Configured("fan-1-light"), "level"));
        }

        [Fact]
        public void TheSavedAccountIsHandedBackOnTheNextLink()
        {
            using Host host = new Host();
            host.Link();
            // userToken is filled once the push subscription is up, holding a generated client id
            // and a certificate.
            Host.Until(() => host.Pushed("subscribed") == 1, "push up");
            JObject saved = JObject.Parse(host.Item("userToken").Value.ToString());
            Assert.StartsWith("lgedmclientid-", (string)saved["clientId"]);
            Assert.Contains("CERTIFICATE", (string)saved["token"]);

            // Changing tempScale relinks, which turns linkedKey's last part to True.
            Assert.Null(host.Apply(("tempScale", "C")));
            Assert.EndsWith("-True", host.Platform.linkedKey);
            // The relink's push comes up again with the saved certificate: no second bless.
            Host.Until(() => host.Pushed("subscribed") == 2, "push up again");
            Assert.Equal(1, host.Cloud.Blessed);
            // The client id survives the relink, so the saved account was reused.
            Assert.Equal((string)saved["clientId"], (string)JObject.Parse(host.Item("userToken").Value.ToString())["clientId"]);
        }

        [Fact]
        public void TheHostsActionsReachTheDevicesAndComeBackLive()
        {
            using Host host = new Host();
            host.Link();
            Host.Until(() => host.Pushed("subscribed") == 1, "push up");
            DriverEntity washer = host.Configured("washer-1");
            // Each Act sends an action and waits for the changed value to come back live; commands
            // show up as statusText.
            Host.Act(washer, "start", null, "statusText", "Start");
            Host.Act(washer, "stop", null, "statusText", "Stop");
            Host.Act(washer, "command:WAKE_UP", null, "statusText", "Wake Up");
            Host.Act(washer, "setting:option/childLock", true, "setting:option/childLock", "True");
            // Temperatures are cut to whole numbers: 110.6 comes back as 110, and the setpoint
            // 75.4 as 75.
            Host.Act(washer, "setting:option/waterTemperatureF", 110.6, "setting:option/waterTemperatureF", "110");
            Host.Act(washer, "mode:option/spinSpeed", "High", "mode:option/spinSpeed", "High");
            Host.Act(washer, "setting:power", false, "status", "off");

            DriverEntity fan = host.Configured("fan-1");
            Host.Act(fan, "on", null, "on", "True");
            // Speed 3 shows as HIGH wind in the cloud's appliance state, read directly from the
            // cloud.
            Host.Act(fan, "speed", 3, "speed", "3");
            Assert.Equal("HIGH", (string)host.Cloud.Appliance("fan-1")["state"]["fan"]["wind"]);
            Host.Act(fan, "off", null, "on", "False");

            DriverEntity light = host.Configured("fan-1-light");
            Host.Act(light, "off", null, "on", "False");
            // Turning the light on after off brings its level back to 0.5.
            Host.Act(light, "on", null, "level", "0.5");
            Host.Act(light, "level", 0.75, "level", "0.75");

            DriverEntity ac = host.Configured("ac-1");
            Host.Act(ac, "power", true, "on", "True");
            Host.Act(ac, "mode", "Heat", "mode", "Heat");
            Host.Act(ac, "setPoint", 75.4, "setPoint", "75");

            // Not as a native fan: the open/close control, after the host pairs the devices again.
            Assert.Null(host.Apply(("nativeFans", false)));
            // RePair builds new entities, so the fan has to be fetched and configured again before
            // its cover actions exist.
            host.Resources.RePair();
            fan = host.Configured("fan-1");
            Assert.Equal("cover", fan.Category);
            Host.Act(fan, "close", null, "state", "closed");
            Host.Act(fan, "open", null, "state", "open");
        }

        [Fact]
        public void AnAppliancesAlertShowsAtItsPairedDevice()
        {
            using Host host = new Host();
            host.Link();
            Host.Until(() => host.Pushed("subscribed") == 1, "push up");
            DriverEntity washer = host.Configured("washer-1");
            List<string> raised = new List<string>();
            washer.EventRaised = e => { lock (raised) raised.Add(e); };
            // The cloud pushes an alert code; the washer shows it as readable text and raises the
            // matching event once. The list is locked because the handler and the check may run on
            // different threads.
            host.Cloud.Alert("washer-1", "alert", "WASHING_IS_COMPLETE");
            Host.Until(() => Host.Value(washer, "alert") == "Washing Is Complete", "alert shown");
            Host.Until(() => { lock (raised) return raised.SequenceEqual(new[] { "Washing Is Complete" }); }, "event raised");
        }

        [Fact]
        public void ARefusedTokenShowsItsErrorAndTheNextApplyTriesAgain()
        {
            using Host host = new Host();
            // Two rounds show a refusal leaves nothing behind: each Apply tries the login again
            // and reports refused in both places, and a valid token still links afterwards.
            for (int i = 0; i < 2; i++)
            {
                ConfigurationItemErrors errors = host.Apply(("clientName", "not-the-token"));
                Assert.Contains("refused", errors["clientName"]);
                Assert.Contains("refused", host.Item("ClientErrors").Value.ToString());
                Assert.Null(host.Platform.linkedKey);
            }
            host.Link();
        }

        [Fact]
        public void RePairingGivesEachDeviceAFreshPairing()
        {
            using Host host = new Host();
            host.Link();
            // RePair replaces every entity with a new object of the same type and id, raises
            // Changed once, and leaves the old configured washer without actions.
            List<DriverEntity> old = host.Resources.PairedDevices;
            DriverEntity washer = host.Configured("washer-1");
            int changed = 0;
            host.Resources.Changed = () => changed++;
            host.Resources.RePair();
            Assert.Equal(1, changed);
            List<DriverEntity> fresh = host.Resources.PairedDevices;
            Assert.Equal(old.Select(d => d.Id).OrderBy(i => i), fresh.Select(d => d.Id).OrderBy(i => i));
            Assert.Empty(fresh.Intersect(old));
            Assert.Equal(old.Select(d => d.GetType()), old.Select(d => host.Device(d.Id).GetType()));
            Assert.Empty(washer.Actions);
        }

        [Fact]
        public void TheDebugSwitchReachesTheClientAndDisposeStopsAll()
        {
            using Host host = new Host();
            host.Link();
            Host.Until(() => host.Pushed("subscribed") == 1, "push up");
            TextWriter console = Console.Out;
            StringWriter shown = new StringWriter();
            try
            {
                // The writer is synchronized because debug output may come from other threads;
                // switching Debug on puts setConsole in the output, and switching it off clears
                // onConsole.
                Console.SetOut(TextWriter.Synchronized(shown));
                host.Resources.Debug = true;
                host.Resources.Debug = false;
            }
            finally { Console.SetOut(console); }
            Assert.Contains("setConsole", shown.ToString());
            Assert.Null(host.Platform.onConsole);

            // Disposing Platform empties the paired devices and closes the push link, which the
            // cloud records as disconnected.
            host.Platform.Dispose();
            Assert.Empty(host.Resources.PairedDevices);
            Host.Until(() => host.Pushed("disconnected") == 1, "push closed");
        }
    }
}
