/*
 * Pairs a button device with its SDK button wrapper. The constructor fixes the button's settings,
 * then creates the wrapper and sets up its attributes and properties. Link starts the wrapper,
 * Trigger fires its event, and an error-free configuration apply builds actions and events.
 * disposeWrapper points at disposeSdkButton so disposal can reach the wrapper.
 */
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using CrestronDataDrivenController = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedButton : CPLLCSDKPlatformExtension
    {
        #region Fields

        private SOLNOTECButtonDevice button;
        private CPLLCSDKDeviceButton sdkButton;

        #endregion

        #region Properties

        private SOLNOTECButtonDevice getButton() { return button; }
        private void setButton(SOLNOTECButtonDevice value) { button = value; }
        private CPLLCSDKDeviceButton getSdkButton() { return sdkButton; }
        private void setSdkButton(CPLLCSDKDeviceButton value) { sdkButton = value; }

        #endregion

        #region Constructor

        /// <summary>
        /// Settings are filled before the SDK button is created, because the wrapper is given this
        /// object as Base. Only the screen prompt stays on. By default click is on, feedback is
        /// off, and the tile is placed in the room rather than home and shown tile-only.
        /// </summary>
        public CPLLCSDKPairedButton(CPLLCSDKPlatform owner, SOLNOTECButtonDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            this.setButton(device);

            Base = this;
            Entity = this;
            disposeWrapper = this.disposeSdkButton;

            _module = DriverSettings.moduleButton;
            isTesting = testing;

            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Sensor;
            Settings.ui = DeviceUi.Button;
            Settings.isDevice = true;

            // A coverType that is already set is kept, and an empty one becomes the button type.
            // The close text mirrors whatever coverType ends up as.
            Settings.coverType = string.IsNullOrEmpty(Settings.coverType) ? DeviceUi.Button : Settings.coverType;
            Settings.textClose = Settings.coverType;

            Settings.promptScreen = true;
            Settings.promptClick = false;
            Settings.promptFields = false;
            Settings.promptPin = false;
            Settings.promptAuto = false;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = false;
            Settings.promptPolling = false;
            Settings.promptIcons = false;

            Settings.defClick = true;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = true;
            Settings.defAuto = DriverSettings.noHours;

            Settings.hasActions = true;
            Settings.hasEvents = true;
            Settings.hasClick = true;
            Settings.hasTileOnly = true;
            Settings.hasPin = false;

            // The wrapper receives ApplyConfigurationItems as its callback, so configuration it
            // raises comes back to this class.
            this.setSdkButton(new CPLLCSDKDeviceButton(Base, this.getButton()));

            this.getSdkButton().establishAttributes(ApplyConfigurationItems);
            this.getSdkButton().establishProperties();
        }

        #endregion

        #region Methods

        public override string ToString()
        {
            return $"BUTTON: { getButton().Name }";
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($": { getButton().Name } - updating...");

            this.setButton((SOLNOTECButtonDevice)device);
        }

        #endregion

        #region Mandatory

        public override void Link()
        {
            onConsole?.Invoke($": LINK in { _module } for { getButton().Name }, testing: { isTesting }");

            _name = getButton().Name;

            this.getSdkButton().onConsole = toConsole;
            this.getSdkButton().onException = onException;

            this.getSdkButton().Link();
        }

        /// <summary>
        /// The user name is only logged; every trigger fires the same event.
        /// </summary>
        public override void Trigger(string user)
        {
            onConsole?.Invoke($": { getButton().Name } - Triggered by { user }");

            this.getSdkButton().triggerEvent();
        }

        /// <summary>
        /// As in the other pairings, the info step is skipped. With no errors the wrapper builds
        /// actions and events and initializes, and the button polls once if it supports polling.
        /// There is no onApplied callback here.
        /// </summary>
        protected override ConfigurationItemErrors? ApplyConfigurationItems(CrestronDataDrivenController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?>? values)
        {
            onConsole?.Invoke($": { _module } for { getButton().Name }, { action }, { stepId}");

            if (stepId == DriverProperties.step_Info) return null;

            base.ApplyConfigurationItems(action, stepId, values);

            if (eDict.Count == 0)
            {
                this.getSdkButton().RetrieveAttributes();

                this.getSdkButton().establishActions();

                this.getSdkButton().establishEvents();

                this.getSdkButton().handleInitialization();
                RaiseDefinitionChangedEvent();

                onEnd();

                if (getButton().hasPolling) getButton().pollingUpdate();
            }

            return handleApplyConfigurationItemsReturn();
        }

        public override void onInitialize()
        {
            this.getSdkButton().updateUIInitialize();
        }

        public override void onUpdate()
        {
            this.getSdkButton().updateUI();
        }

        /// <summary>
        /// The null-conditional makes disposal a no-op when no wrapper exists.
        /// </summary>
        private void disposeSdkButton()
        {
            getSdkButton()?.Dispose();
        }

        #endregion
    }
}
