/*
 * The base of the SDK device wrappers: it turns one device into the values, actions and events of
 * its paired device at the host and back. Link shows the device's identity; once the pairing's
 * configuration is applied, handleInitialization starts showing its values, and every update shows
 * them anew. An action the host runs reaches the device, and its new state is shown at once.
 */
using System;

using Crestron.DeviceDrivers.EntityModel.Data;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    public abstract class CPLLCSDKDevice
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        protected readonly CPLLCSDKPlatformExtension owner;
        private readonly SOLNOTECBaseDevice device;
        private volatile bool initialized;

        protected CPLLCSDKDevice(CPLLCSDKPlatformExtension owner, SOLNOTECBaseDevice device)
        {
            this.owner = owner;
            this.device = device;
            owner.nativeDevice = this;
        }

        public void Link()
        {
            onConsole?.Invoke($": {device.Name} - link");

            RetrieveAttributes();
        }

        public void RetrieveAttributes()
        {
            setLive("name", device.Name);
            setLive("manufacturer", device.Manufacturer);
            setLive("model", device.Model);
        }

        public abstract void establishActions();

        public virtual void establishEvents()
        {
        }

        public void handleInitialization()
        {
            initialized = true;
            updateUIInitialize();
        }

        public void updateUIInitialize()
        {
            RetrieveAttributes();
            update();
        }

        /// <summary>
        /// Shows the device's values once its configuration was applied.
        /// </summary>
        public void update()
        {
            if (!initialized) return;

            try
            {
                setLive("online", device.isAvailable);
                publish();
            }
            catch (Exception e)
            {
                onException?.Invoke(nameof(update), e);
            }
        }

        public void updateUI()
        {
            update();
        }

        protected abstract void publish();

        public void setLive(string key, object value)
        {
            owner.Values[key] = value == null ? null : new DriverEntityValue(value);
        }

        protected void action(string name, Action<DriverEntityValue?> run)
        {
            owner.Actions[name] = value =>
            {
                onConsole?.Invoke($": {device.Name} - action {name} {value}");
                try
                {
                    run(value);
                    update();
                }
                catch (Exception e)
                {
                    onException?.Invoke(name, e);
                }
            };
        }

        protected void addEvent(string name)
        {
            owner.Events[name] = name;
        }

        protected bool raise(string name)
        {
            if (!owner.Events.ContainsKey(name)) return false;

            owner.EventRaised?.Invoke(name);
            return true;
        }
    }
}
