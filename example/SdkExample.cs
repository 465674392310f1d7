// `sdk`: the SDK's library pieces as another driver uses them, with its own relay, button and
// list-buttons device paired on a platform of its own.
using System;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform;
using Action = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace Example
{
    public static class SdkExample
    {
        class Relay : SOLNOTECRelayDevice
        {
            /// <summary>
            /// The relay's setters only change isOn; nothing else is driven.
            /// </summary>
            public override void setOn() { isOn = true; }
            public override void setOff() { isOn = false; }
        }

        class Scenes : SOLNOTECListButtonsDevice
        {
            public override void press(string button) { Console.WriteLine("scenes: pressed " + button); }
        }

        class Home : CPLLCSDKPlatform
        {
            /// <summary>
            /// The platform gets fresh creation args and resources and a base device named Home.
            /// </summary>
            public Home() : base(new DriverControllerCreationArgs(), new DriverImplementationResources(), new SOLNOTECBaseDevice { Name = "Home" }, "Home", "Home") { }
        }

        // The paired device that shows the scene list.
        class Panel : CPLLCSDKPlatformExtension, ICPLLCOwner
        {
            public Panel(CPLLCSDKPlatform owner) : base(owner, "panel") { }
            public CPLLCSDKSettings Extension => Settings;
            /// <summary>
            /// Wraps any value in a DriverEntityValue under key in the panel's Values.
            /// </summary>
            public void setLive(string key, object value) { Values[key] = new DriverEntityValue(value); }
        }

        public static int Run()
        {
            using Home home = new Home();

            Relay door = new Relay { ID = "door", Name = "Door", isOn = true };
            CPLLCSDKPairedBinarySensor sensor = new CPLLCSDKPairedBinarySensor(home, door, false, "Status");
            home.establishPairedDevice(sensor, door, sensor.UxCategory);
            // The paired device is configured through its "Device" step with no values before its
            // display is set.
            sensor.ConfigurationController.Apply(Action.UpdateStep, "Device", null);
            sensor.setDisplay("Status", "Closed");
            // The sensor's state is read back under the keys "on" and "display:Status".
            Console.WriteLine($"sensor {sensor.Name}: on {sensor.Values["on"]}, Status {sensor.Values["display:Status"]}");

            SOLNOTECButtonDevice bell = new SOLNOTECButtonDevice { ID = "bell", Name = "Bell" };
            CPLLCSDKPairedButton button = new CPLLCSDKPairedButton(home, bell);
            home.establishPairedDevice(button, bell, button.UxCategory);
            button.ConfigurationController.Apply(Action.UpdateStep, "Device", null);
            // The handler is set before Trigger, so the triggered event is printed.
            button.EventRaised = name => Console.WriteLine($"button {button.Name}: event {name}");
            button.Trigger("example");

            Relay porch = new Relay { ID = "porch", Name = "Porch" };
            SOLNOTECRelayAsLight light = new SOLNOTECRelayAsLight(porch);
            // The level is set on the field first; setI and sync then carry it to the wrapped
            // relay, and the printout shows both states.
            light.I = 0.4;
            light.setI();
            light.sync();
            Console.WriteLine($"light {light.Name}: level 0.4 -> relay on {porch.isOn}, light on {light.isOn}");

            Scenes scenes = new Scenes { ID = "scenes", Name = "Scenes", buttons = { "Day", "Night" } };
            Panel panel = new Panel(home);
            home.establishPairedDevice(panel, scenes, panel.UxCategory);
            // The interlock works on the panel's Values under the "scenes" prefix, which is why
            // the printout reads "scenes:Day" and "scenes:Night" after choosing Night.
            CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(panel, scenes, "scenes");
            list.setMode("Night");
            Console.WriteLine($"interlock: current {list.Current}, Day {panel.Values["scenes:Day"]}, Night {panel.Values["scenes:Night"]}");
            return 0;
        }
    }
}
