/*
 * Presents a relay as an on/off light. The constructor copies identity, address and polling
 * settings from the relay, and commands are passed on to the relay. State flows back only through
 * sync, which must be called again whenever the relay changes.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
    public class SOLNOTECRelayAsLight : SOLNOTECLightDevice
    {
        #region Fields

        private SOLNOTECRelayDevice relayDevice;

        #endregion

        #region Constructor

        public SOLNOTECRelayAsLight(SOLNOTECRelayDevice relay)
        {
            // The relay must not be null. onConsole is copied before sync, so sync logs through
            // the relay's console.
            setRelay(relay);

            ID = relay.ID;
            Name = relay.Name;
            Manufacturer = relay.Manufacturer;
            Model = relay.Model;
            SerialNumber = relay.SerialNumber;

            Address = relay.Address;

            hasPolling = relay.hasPolling;
            pollingSeconds = relay.pollingSeconds;
            pollingMin = relay.pollingMin;
            pollingMax = relay.pollingMax;

            isDimmable = false;
            isInitialized = true;

            onConsole = relay.onConsole;

            sync();
        }

        #endregion

        #region Properties

        public SOLNOTECRelayDevice Relay { get { return relayDevice; } }

        private void setRelay(SOLNOTECRelayDevice value) { relayDevice = value; }

        #endregion

        #region Methods

        public void sync()
        {
            onConsole?.Invoke($": { Relay.Name } { Relay.isOn }");

            Name = Relay.Name;

            isOn = Relay.isOn;
            isAvailable = Relay.isAvailable;

            I = Relay.isOn ? 1 : 0;
        }

        public override void setOn()
        {
            onConsole?.Invoke($": { Name }");

            Relay.setOn();
        }

        public override void setOff()
        {
            onConsole?.Invoke($": { Name }");

            Relay.setOff();
        }

        /// <summary>
        /// Any level above zero switches the relay on, and zero or below switches it off, so a
        /// level of 40 behaves like setOn. The light's own isOn stays as it was until sync runs.
        /// </summary>
        public override void setI()
        {
            onConsole?.Invoke($": { Name }, { I }");

            if (I > 0) Relay.setOn();

            else Relay.setOff();
        }

        public override void pollingUpdate()
        {
            onConsole?.Invoke($": { Name }");

            Relay.pollingUpdate();
        }

        #endregion
    }
}
