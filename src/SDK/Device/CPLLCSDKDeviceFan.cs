/*
 * A fan at the host, as a native fan (on, off, speed) or through the open/close control that its
 * move state serves (open is off, close is on, with the speed).
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceFan : CPLLCSDKDevice
    {
        private readonly SOLNOTECFanDevice fan;
        private readonly bool native;

        public CPLLCSDKDeviceFan(CPLLCSDKPlatformExtension owner, SOLNOTECFanDevice fan, bool native) : base(owner, fan)
        {
            this.fan = fan;
            this.native = native;
        }

        public override void establishActions()
        {
            action(native ? "on" : "close", v => fan.setClose());
            action(native ? "off" : "open", v => fan.setOpen());
            if (fan.hasSetSpeed) action("speed", v => fan.setFanSpeed((long)v.AsNumber));
        }

        protected override void publish()
        {
            if (native) setLive("on", fan.isOn);
            else setLive("state", fan.state.ToString());
            setLive("speed", fan.speed.value);
            setLive("speedMax", fan.speed.max);
        }
    }
}
