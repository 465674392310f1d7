/*
 * Uses the SDK pieces directly on a CPLLCSDKPlatform named Home, with small device subclasses that
 * record what the wrappers call on them. Each test builds a paired entity over a device, registers
 * it with establishPairedDevice, applies its Device step through Configure, then checks the
 * resulting values, actions and events. Panel is a bare extension over the same platform, so the
 * interlock can be checked through its Values without pairing anything.
 */
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform;
using Xunit;
using Action = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace Tests.SDK
{
    // The library's pieces as another driver uses them: its own devices paired on its own platform.
    public class SdkPiecesTests
    {
        /// <summary>
        /// Counts polls so a test can see that configuring a polled relay polls it once.
        /// </summary>
        class Relay : SOLNOTECRelayDevice
        {
            public int polls;
            public override void setOn() { isOn = true; }
            public override void setOff() { isOn = false; }
            public override void pollingUpdate() { polls++; }
        }

        /// <summary>
        /// Records pressed button names in order.
        /// </summary>
        class Scenes : SOLNOTECListButtonsDevice
        {
            public readonly List<string> pressed = new List<string>();
            public override void press(string button) { pressed.Add(button); }
        }

        /// <summary>
        /// Gives the interlock an owner whose Values the test can read back.
        /// </summary>
        class Panel : CPLLCSDKPlatformExtension, ICPLLCOwner
        {
            public Panel(CPLLCSDKPlatform owner) : base(owner, "panel") { }
            public CPLLCSDKSettings Extension => Settings;
            public void setLive(string key, object value) { Values[key] = new DriverEntityValue(value); }
        }

        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets a new platform; one
        /// test disposes it.
        /// </summary>
        readonly CPLLCSDKPlatform platform = new CPLLCSDKPlatform(new DriverControllerCreationArgs(), new DriverImplementationResources(), new SOLNOTECBaseDevice { Name = "Home" }, "Home", "Home");

        static string Value(DriverEntity d, string key) => d.Values.TryGetValue(key, out DriverEntityValue? v) ? v?.ToString() : null;

        /// <summary>
        /// A null result means the Device step was accepted.
        /// </summary>
        static void Configure(CPLLCSDKPlatformExtension ext) => Assert.Null(ext.ConfigurationController.Apply(Action.UpdateStep, "Device", null));

        [Fact]
        public void RelayPairedAsBinarySensorShowsStateDisplaysAndEvents()
        {
            Relay relay = new Relay { ID = "r1", Name = "Door", hasPolling = true, isOn = true, isAvailable = true };
            // Only the display names given to the constructor, Status and Note, become display:
            // values, and Note starts empty; setDisplay ignores any other name such as Other.
            CPLLCSDKPairedBinarySensor sensor = new CPLLCSDKPairedBinarySensor(platform, relay, false, "Status", "Note");
            sensor.setDisplay("Status", "Closed");
            platform.establishPairedDevice(sensor, relay, sensor.UxCategory);
            Configure(sensor);

            Assert.Equal("True", Value(sensor, "on"));
            // Configuring the polled relay polls it once and shows its on state.
            Assert.Equal(1, relay.polls);
            Assert.Equal("Closed", Value(sensor, "display:Status"));
            Assert.Equal("", Value(sensor, "display:Note"));

            sensor.setDisplay("Note", "Locked");
            sensor.setDisplay("Other", "x");
            Assert.Equal("Locked", Value(sensor, "display:Note"));
            Assert.DoesNotContain(sensor.Values.Keys, k => k.Contains("Other"));

            string raised = null;
            sensor.EventRaised = name => raised = name;
            // deviceEvent raises the named event through EventRaised and returns true.
            Assert.True(sensor.deviceEvent("Opened"));
            Assert.Equal("Opened", raised);
        }

        [Fact]
        public void ButtonPairedBuildsActionsAndEventTriggersAndDisposes()
        {
            SOLNOTECButtonDevice device = new SOLNOTECButtonDevice { ID = "b1", Name = "Bell" };
            CPLLCSDKPairedButton button = new CPLLCSDKPairedButton(platform, device);
            platform.establishPairedDevice(button, device, button.UxCategory);
            // The click and tileOnly actions and the single event appear only once the Device step
            // is applied.
            Assert.Empty(button.Actions);
            Configure(button);

            Assert.Equal(new[] { "click", "tileOnly" }, button.Actions.Keys.OrderBy(k => k));
            string evt = Assert.Single(button.Events.Keys);
            // The click action stores the value it receives.
            button.Actions["click"](new DriverEntityValue(false));
            Assert.Equal("False", Value(button, "click"));

            string raised = null;
            button.EventRaised = name => raised = name;
            button.Trigger("user");
            Assert.Equal(evt, raised);

            raised = null;
            // Once the platform is disposed, Trigger no longer raises the event.
            platform.Dispose();
            button.Trigger("user");
            Assert.Null(raised);
        }

        [Fact]
        public void RelayAsLightSwitchesTheRelayAndSyncsItsState()
        {
            Relay relay = new Relay { ID = "r2", Name = "Porch", Manufacturer = "M", Model = "X", SerialNumber = "S", Address = "A", hasPolling = true, pollingSeconds = 5, pollingMin = 1, pollingMax = 60, isOn = true };
            SOLNOTECRelayAsLight light = new SOLNOTECRelayAsLight(relay);
            Assert.Equal(("r2", "Porch", "M", "X", "S", "A"), (light.ID, light.Name, light.Manufacturer, light.Model, light.SerialNumber, light.Address));
            Assert.Equal((true, 5, 1, 60), (light.hasPolling, light.pollingSeconds, light.pollingMin, light.pollingMax));
            Assert.True(light.isOn);

            light.setOff();
            Assert.False(relay.isOn);
            light.I = 0.4;
            light.setI();
            Assert.True(relay.isOn);
            light.I = 0;
            light.setI();
            Assert.False(relay.isOn);
            light.setOn();
            Assert.True(relay.isOn);

            relay.isOn = false;
            light.sync();
            Assert.Equal((false, 0.0), (light.isOn, light.I));
        }

        [Fact]
        public void InterlockPicksOneButtonAndPressesIt()
        {
            Panel panel = new Panel(platform);
            Scenes scenes = new Scenes { Name = "Scenes", buttons = { "Day", "Night" } };
            // The interlock starts with no choice; each setMode presses the button once, and the
            // panel shows 100 for the chosen one and 0 for the rest under the scenes: prefix.
            CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(panel, scenes, "scenes");
            Assert.Equal("", list.Current);

            list.setMode("Night");
            list.setMode("Day");
            Assert.Equal("Day", list.Current);
            Assert.Equal(new[] { "Night", "Day" }, scenes.pressed);
            Assert.Equal(("100", "0"), (Value(panel, "scenes:Day"), Value(panel, "scenes:Night")));
        }
    }
}
