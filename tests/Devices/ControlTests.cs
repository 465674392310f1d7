/*
 * Tests that driver controls reach the CloudServer and come back onto the devices. Each test links
 * a Hub, gets typed devices by ID, and acts on them. It then waits through Hub.Shows until every
 * named device has raised its own update showing the expected values. Last, it reads the
 * appliance's stored state back from the cloud to check the exact JSON the driver wrote.
 * Temperatures are Celsius unless the Hub is built with celsius false.
 */
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace Tests.Devices
{
    public class ControlTests
    {
        [Fact]
        public void ReadShowsTheNewState()
        {
            using Hub h = new Hub();
            LGThinQAppliance washer = h.Device<LGThinQAppliance>("washer-1");
            // The expected 3900 seconds is 65 minutes, not the 5 set here, so the patch merges
            // into the appliance's stored timer and keeps its other fields.
            h.cloud.SetState("washer-1", JObject.Parse("{'timer':{'Remain_Time_Minute':5},'door':{'doorOpen':true}}"));
            SOLNOTECBaseDevice updated = null;
            // onUpdate is set before read so the update raised by the read itself is the one
            // caught, and read is expected to raise it before it returns.
            h.hub.onUpdate = d => updated = d;
            h.hub.read("washer-1");
            Assert.Same(washer, updated);
            Assert.Equal((3900L, true), (washer.secondsRemaining, washer.isDoorOpen));
        }

        [Fact]
        public void TheWasherSendsItsControlsAndReadsThemBack()
        {
            using Hub h = new Hub();
            LGThinQAppliance w = h.Device<LGThinQAppliance>("washer-1");
            // Four controls run in one act. The predicate holds only once all of them are reported
            // together: 33 comes back as 30°C, and "High" is shown as the mode value.
            h.Shows(() => { w.setSetting("option/childLock", true); w.setSettingValue("option/waterTemperatureC", 33); w.setMode("option/spinSpeed", "High"); w.setStart(); },
                (w, () => string.Join(", ", w.settings) == "Power on, Option > Child Lock on, Option > Water Temperature 30°C" && w.modes[0].value == "High" && w.statusText == "Start"));
            // The written option block shows what was sent. The display word "High" becomes the
            // service constant "HIGH", 33 is stored as 30, and waterTemperatureF keeps the 104 it
            // had at link, because only the Celsius key is written.
            Assert.Equal("{'childLock':true,'waterTemperatureC':30,'waterTemperatureF':104,'spinSpeed':'HIGH'}".Replace('\'', '"'), h.cloud.Appliance("washer-1")["state"]["option"].ToString(Newtonsoft.Json.Formatting.None));
            h.Shows(w.setStop, (w, () => w.statusText == "Stop"));
            h.Shows(() => w.setCommand("WAKE_UP"), (w, () => w.statusText == "Wake Up"));
            // Turning the "power" setting off changes both the appliance status and the first
            // settings entry, which is the Power line.
            h.Shows(() => w.setSetting("power", false), (w, () => w.status == SOLNOTECApplianceStatus.off && !w.settings[0].isOn));
        }

        [Fact]
        public void TheFanLightAndAirConditionerSendTheirControls()
        {
            using Hub h = new Hub(celsius: false);
            LGThinQFan fan = h.Device<LGThinQFan>("fan-1");
            LGThinQLight light = h.Device<LGThinQLight>("fan-1-light");
            LGThinQAC ac = h.Device<LGThinQAC>("ac-1");
            // Closing the fan turns it on at speed 1. Both the light and the fan live on appliance
            // fan-1, which is why the next assertion finds both writes under fan-1's operation
            // block.
            h.Shows(() => { fan.setClose(); light.setOff(); ac.setPower(true); },
                (fan, () => fan.isOn && fan.speed.value == 1), (light, () => !light.isOn), (ac, () => ac.isOn));
            Assert.Equal("{'fanOperationMode':'POWER_ON','airState.lightingState.displayControl':0}".Replace('\'', '"'), h.cloud.Appliance("fan-1")["state"]["operation"].ToString(Newtonsoft.Json.Formatting.None));
            h.Shows(() => { fan.setFanSpeed(3); light.setOn(); ac.setMode("Air Dry"); },
                (fan, () => fan.speed.value == 3), (light, () => light.isOn && light.I == 0.5), (ac, () => ac.mode == "Air Dry"));
            // Three reads back differ from what was sent. Opening the fan turns it off, a light
            // level of 0.7 comes back as 0.75, and a set point of 73.4°F comes back as 73.
            h.Shows(() => { fan.setOpen(); light.I = 0.7; light.setI(); ac.setSetPoint(73.4); },
                (fan, () => !fan.isOn && fan.state == SOLNOTECMoveState.open), (light, () => light.I == 0.75), (ac, () => ac.setPoint == 73));
            // Fan speed 3 is written as wind "HIGH", and the mode "Air Dry" as "AIR_DRY".
            Assert.Equal(("HIGH", "AIR_DRY"), ((string)h.cloud.Appliance("fan-1")["state"]["fan"]["wind"], (string)h.cloud.Appliance("ac-1")["state"]["airConJobMode"]["currentJobMode"]));
        }
    }
}
