/*
 * A relay at the host as a binary sensor: its on/off is the sensor's value. deviceEvent raises the
 * named event, declaring it to the host the first time it is raised.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceRelay : CPLLCSDKDevice
    {
        private readonly SOLNOTECRelayDevice relay;

        public CPLLCSDKDeviceRelay(CPLLCSDKPlatformExtension owner, SOLNOTECRelayDevice relay) : base(owner, relay)
        {
            this.relay = relay;
        }

        /// <summary>
        /// A sensor: the host only reads it.
        /// </summary>
        public override void establishActions()
        {
        }

        protected override void publish()
        {
            setLive("on", relay.isOn);
        }

        public bool deviceEvent(string name)
        {
            onConsole?.Invoke($": {relay.Name} - event {name}");

            if (!owner.Events.ContainsKey(name))
            {
                addEvent(name);
                owner.RaiseDefinitionChangedEvent();
            }
            return raise(name);
        }
    }
}
