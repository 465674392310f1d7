/*
 * Pairs a relay device, shown as a binary sensor, with its SDK relay wrapper. It also keeps a set
 * of titled text displays that are pushed to the native device as live values. After an error-free
 * apply it updates the wrapper, polls once if the relay supports polling, and sends every stored
 * display text.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using CrestronDataDrivenController = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedBinarySensor : CPLLCSDKPlatformExtension
    {
        #region Fields

        private SOLNOTECRelayDevice relay;
        private CPLLCSDKDeviceRelay sdkRelay;
        /// <summary>
        /// Each entry holds the live key at index 0, the title matched by setDisplay at index 1,
        /// and the current text at index 2.
        /// </summary>
        private readonly List<string[]> displays;

        public Action<CPLLCSDKPairedBinarySensor> onApplied;

        #endregion

        #region Properties

        private SOLNOTECRelayDevice getRelay() { return relay; }
        private void setRelay(SOLNOTECRelayDevice value) { relay = value; }
        private CPLLCSDKDeviceRelay getSdkRelay() { return sdkRelay; }
        private void setSdkRelay(CPLLCSDKDeviceRelay value) { sdkRelay = value; }

        public SOLNOTECRelayDevice Sensor { get { return getRelay(); } }

        #endregion

        #region Constructor

        /// <summary>
        /// Each display title gets its live key and an empty text.
        /// </summary>
        public CPLLCSDKPairedBinarySensor(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false, params string[] titles) : base(owner, device.ID)
        {
            Device = device;
            setRelay(device);

            Base = this;
            Entity = this;

            _module = DriverSettings.moduleName;
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Sensor;

            displays = titles.Select((x) => new[] { "display:" + x, x, string.Empty }).ToList();

            setSdkRelay(new CPLLCSDKDeviceRelay(Base, device));
        }

        #endregion

        #region Overrides

        public override string ToString()
        {
            return $"{ getRelay().Name }";
        }

        #endregion

        #region Mandatory

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($": { getRelay().Name } - updating...");

            setRelay((SOLNOTECRelayDevice)device);
        }

        public override void Link()
        {
            onConsole?.Invoke($": LINK in { _module } for { getRelay().Name }, testing: { isTesting }");

            _name = getRelay().Name;

            getSdkRelay().onConsole = toConsole;
            getSdkRelay().onException = onException;

            getSdkRelay().Link();
        }

        protected override ConfigurationItemErrors? ApplyConfigurationItems(CrestronDataDrivenController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?>? values)
        {
            onConsole?.Invoke($": { _module } for { getRelay().Name }, { action }, { stepId}");

            if (stepId == DriverProperties.step_Info) return null;

            base.ApplyConfigurationItems(action, stepId, values);

            // Compared with the appliance pairing, this also calls update before the definition
            // notice and polls once when hasPolling is set. It then replays the stored display
            // texts through setOwnerNative, so texts set earlier reach the native device.
            if (eDict.Count == 0)
            {
                getSdkRelay().RetrieveAttributes();

                getSdkRelay().establishActions();

                getSdkRelay().establishEvents();

                getSdkRelay().handleInitialization();
                getSdkRelay().update();
                RaiseDefinitionChangedEvent();

                onEnd();

                if (getRelay().hasPolling) getRelay().pollingUpdate();

                setOwnerNative();

                onApplied?.Invoke(this);
            }

            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            getSdkRelay().update();
        }

        public override void onInitialize()
        {
            getSdkRelay().updateUIInitialize();
        }

        public override void onUpdate()
        {
            getSdkRelay().updateUI();
        }

        #endregion

        #region External Methods

        public bool deviceEvent(string name)
        {
            onConsole?.Invoke($": { getRelay().Name } - deviceEvent - { name}");

            // Returns false when there is no SDK relay; otherwise it returns the wrapper's result.
            return getSdkRelay()?.deviceEvent(name) ?? false;
        }

        /// <summary>
        /// Matches on the title, and an unknown title is ignored. The text is stored (null as
        /// empty) so setOwnerNative can resend it, and it is sent live only if a native device
        /// exists.
        /// </summary>
        public void setDisplay(string title, string text)
        {
            onConsole?.Invoke($": { getRelay().Name } - setDisplay - { title}: { text }");

            string[] attr = displays.FirstOrDefault((x) => x[1] == title);

            if (attr == null)
                return;

            attr[2] = text ?? string.Empty;

            nativeDevice?.setLive(attr[0], attr[2]);
        }

        #endregion

        #region Private Methods

        private void setOwnerNative()
        {
            onConsole?.Invoke($": { _module } { getRelay().Name } - setOwnerNative - { displays.Count }");

            foreach (string[] attr in displays)
            {
                nativeDevice?.setLive(attr[0], attr[2]);
            }
        }

        #endregion
    }
}
