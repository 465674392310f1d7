/*
 * Pairs one appliance device with its SDK appliance wrapper and forwards the paired-device
 * lifecycle to it. Link sets up logging and links the wrapper. An error-free configuration apply
 * builds its attributes, actions and events, while Update, onInitialize and onUpdate refresh it.
 * Alerts from the platform arrive through alert.
 */
using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using CrestronDataDrivenController = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedAppliance : CPLLCSDKPlatformExtension
    {
        #region Fields

        private SOLNOTECApplianceDevice appliance;
        private CPLLCSDKDeviceAppliance sdkAppliance;

        /// <summary>
        /// Invoked with this instance at the end of each error-free apply, after onEnd.
        /// </summary>
        public Action<CPLLCSDKPairedAppliance> onApplied;

        #endregion

        #region Properties

        private SOLNOTECApplianceDevice getAppliance() { return appliance; }
        private void setAppliance(SOLNOTECApplianceDevice value) { appliance = value; }
        private CPLLCSDKDeviceAppliance getSdkAppliance() { return sdkAppliance; }
        private void setSdkAppliance(CPLLCSDKDeviceAppliance value) { sdkAppliance = value; }

        #endregion

        #region Constructor

        /// <summary>
        /// The category comes from the appliance's type through classify. applied, when given, is
        /// called at the end of each error-free apply.
        /// </summary>
        public CPLLCSDKPairedAppliance(CPLLCSDKPlatform owner, SOLNOTECApplianceDevice device, bool testing = false, Action<CPLLCSDKPairedAppliance> applied = null) : base(owner, device.ID)
        {
            Device = device;
            this.setAppliance(device);

            Base = this;
            Entity = this;

            _module = DriverSettings.moduleName;
            isTesting = testing;
            Settings.isTesting = testing;
            onApplied = applied;

            classify(device.applianceType, out string ux, out string attName);
            UxCategory = ux;

            this.setSdkAppliance(new CPLLCSDKDeviceAppliance(Base, this.getAppliance()));
        }

        #endregion

        #region Overrides

        public override string ToString()
        {
            return $"{ this.getAppliance().Name }";
        }

        #endregion

        #region Methods

        /// <summary>
        /// Normalizes the type text by lowercasing it and removing spaces. So "Air Conditioner"
        /// becomes "airconditioner" and maps to ux "hvac" with attribute "Anti-Bacterial". Every
        /// other value, including null (treated as empty), gives Unknown for both outputs.
        /// </summary>
        private static void classify(string source, out string ux, out string attName)
        {
            string classification = (source ?? string.Empty).ToLowerInvariant().Replace(" ", string.Empty);

            switch (classification)
            {
                case "airconditioner": ux = DeviceUxCategory.Hvac; attName = "Anti-Bacterial"; break;
                case "robottower": ux = DeviceCategories.Unknown; attName = DeviceCategories.Unknown; break;
                case "airpurifier": ux = DeviceCategories.Unknown; attName = DeviceCategories.Unknown; break;
                case "diswasher": ux = DeviceCategories.Unknown; attName = DeviceCategories.Unknown; break;
                case "dishwasher": ux = DeviceCategories.Unknown; attName = DeviceCategories.Unknown; break;
                case "clothingstyler": ux = DeviceCategories.Unknown; attName = DeviceCategories.Unknown; break;
                case "robotcleaner": ux = DeviceCategories.Unknown; attName = DeviceCategories.Unknown; break;
                default: ux = DeviceCategories.Unknown; attName = DeviceCategories.Unknown; break;
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException if a device of another type is passed. Only the
        /// appliance reference changes; the SDK wrapper is left as it is.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($": { this.getAppliance().Name } - updating...");

            this.setAppliance((SOLNOTECApplianceDevice)device);
        }

        #endregion

        #region Mandatory

        public override void Link()
        {
            onConsole?.Invoke($": LINK in { _module } for { this.getAppliance().Name }, testing: { isTesting }");

            _name = this.getAppliance().Name;

            getSdkAppliance().onConsole = toConsole;
            getSdkAppliance().onException = onException;

            getSdkAppliance().Link();
        }

        /// <summary>
        /// The info step is skipped. When the base apply leaves no errors in eDict, attributes are
        /// read before actions and events are set up. Initialization, the definition-change notice,
        /// onEnd and onApplied then follow in that order.
        /// </summary>
        protected override ConfigurationItemErrors? ApplyConfigurationItems(CrestronDataDrivenController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?>? values)
        {
            onConsole?.Invoke($": { _module } for { this.getAppliance().Name }, { action }, { stepId}");

            if (stepId == DriverProperties.step_Info) return null;

            base.ApplyConfigurationItems(action, stepId, values);

            if (eDict.Count == 0)
            {
                getSdkAppliance().RetrieveAttributes();

                getSdkAppliance().establishActions();
                getSdkAppliance().establishEvents();

                getSdkAppliance().handleInitialization();
                RaiseDefinitionChangedEvent();

                onEnd();

                onApplied?.Invoke(this);
            }

            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            getSdkAppliance().update();
        }

        public override void onInitialize()
        {
            getSdkAppliance().updateUIInitialize();
        }

        public override void onUpdate()
        {
            getSdkAppliance().updateUI();
        }

        #endregion

        #region External Methods

        /// <summary>
        /// Passes the alert name to the SDK appliance and returns its result; the platform ignores
        /// that result.
        /// </summary>
        public bool alert(string name)
        {
            onConsole?.Invoke($": { this.getAppliance().Name }, { name}");

            return getSdkAppliance().alert(name);
        }

        #endregion
    }
}
