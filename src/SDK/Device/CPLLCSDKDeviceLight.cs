/*
 * A light at the host: on, off and its level (0..1) as values and actions.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceLight : CPLLCSDKDevice
    {
        private readonly SOLNOTECLightDevice light;

        public CPLLCSDKDeviceLight(CPLLCSDKPlatformExtension owner, SOLNOTECLightDevice light) : base(owner, light)
        {
            this.light = light;
        }

        public override void establishActions()
        {
            action("on", v => light.setOn());
            action("off", v => light.setOff());
            // Only a dimmable light gets a level action: the host's number is written to I, and
            // setI is then called with no argument.
            if (light.isDimmable) action("level", v => { light.I = v.AsNumber; light.setI(); });
        }

        protected override void publish()
        {
            setLive("on", light.isOn);
            // level shows I, the field the level action writes, so the update that follows the
            // action shows the value just set.
            setLive("level", light.I);
        }
    }
}
