/*
 * The pairing the platform's air conditioners, fans and lights share, as CPLLCSDKPairedAppliance
 * is for appliances: Link links the wrapper, an error-free apply builds its actions and
 * shows its values, and Update, onInitialize and onUpdate refresh it. Each pairing sets its
 * category and its wrapper.
 */
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK.EntityModel;
using CrestronDataDrivenController = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    public abstract class CPLLCSDKPairedDevice : CPLLCSDKPlatformExtension
    {
        private SOLNOTECBaseDevice device;
        protected CPLLCSDKDevice sdkDevice;

        protected CPLLCSDKPairedDevice(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool testing) : base(owner, device.ID)
        {
            Device = device;
            this.device = device;

            // Base and Entity point at this pairing; subclasses hand Base to the wrapper, whose
            // constructor makes the wrapper this pairing's nativeDevice.
            Base = this;
            Entity = this;

            _module = DriverSettings.moduleName;
            isTesting = testing;
            Settings.isTesting = testing;
        }

        public override string ToString()
        {
            return $"{ device.Name }";
        }

        /// <summary>
        /// Only this pairing's reference changes; the wrapper keeps the device it was built with.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($": { this.device.Name } - updating...");

            this.device = device;
        }

        public override void Link()
        {
            onConsole?.Invoke($": LINK in { _module } for { device.Name }, testing: { isTesting }");

            _name = device.Name;

            sdkDevice.onConsole = toConsole;
            sdkDevice.onException = onException;

            sdkDevice.Link();
        }

        protected override ConfigurationItemErrors? ApplyConfigurationItems(CrestronDataDrivenController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?>? values)
        {
            onConsole?.Invoke($": { _module } for { device.Name }, { action }, { stepId}");

            // The info step holds only information, so it is accepted at once, with no validation
            // and no errors.
            if (stepId == DriverProperties.step_Info) return null;

            base.ApplyConfigurationItems(action, stepId, values);

            // eDict is read after the base apply; the wrapper is built up only when eDict is
            // empty.
            if (eDict.Count == 0)
            {
                // Actions and events are stored by name, so a repeated apply replaces them instead
                // of adding copies.
                sdkDevice.RetrieveAttributes();

                sdkDevice.establishActions();
                sdkDevice.establishEvents();

                // Until this call, update returns without showing anything;
                // RaiseDefinitionChangedEvent then tells the host that the definition changed.
                sdkDevice.handleInitialization();
                RaiseDefinitionChangedEvent();

                // onEnd runs before the applied hook, which the light pairing overrides to call
                // onApplied.
                onEnd();

                applied();
            }

            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// Called after each error-free apply.
        /// </summary>
        protected virtual void applied()
        {
        }

        public override void Update()
        {
            // update shows nothing until an error-free apply has initialized the wrapper.
            sdkDevice.update();
        }

        public override void onInitialize()
        {
            // This re-shows name, manufacturer and model even before initialization; the other
            // values wait for it.
            sdkDevice.updateUIInitialize();
        }

        public override void onUpdate()
        {
            sdkDevice.updateUI();
        }
    }
}
