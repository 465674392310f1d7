/*
 * An air conditioner at the host: power, mode and set point as values and actions, with the mode's
 * choices, the set point's range and the room temperature.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceHVAC : CPLLCSDKDevice
    {
        private readonly SOLNOTECHVACDevice ac;

        public CPLLCSDKDeviceHVAC(CPLLCSDKPlatformExtension owner, SOLNOTECHVACDevice ac) : base(owner, ac)
        {
            this.ac = ac;
        }

        public override void establishActions()
        {
            action("power", v => ac.setPower(v.AsBool));
            action("mode", v => ac.setMode(v.ToString()));
            action("setPoint", v => ac.setSetPoint(v.AsNumber));
        }

        protected override void publish()
        {
            setLive("on", ac.isOn);
            setLive("mode", ac.mode);
            setLive("modes", string.Join(", ", ac.modes));
            setLive("setPoint", ac.setPoint);
            setLive("setPointRange", $"{ac.setPointMin}..{ac.setPointMax} step {ac.setPointStep}");
            setLive("temperature", ac.temperature);
            setLive("scale", ac.isCelsius ? "C" : "F");
        }
    }
}
