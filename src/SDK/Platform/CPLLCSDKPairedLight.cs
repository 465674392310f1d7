/*
 * Pairs one light with its SDK wrapper, on the pattern of CPLLCSDKPairedAppliance: Link
 * links the wrapper, an error-free apply builds its actions and shows its values, and Update,
 * onInitialize and onUpdate refresh it. onApplied, when given, is called after each error-free
 * apply.
 */
using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK.EntityModel;
using CrestronDataDrivenController = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedLight : CPLLCSDKPlatformExtension
    {
        private SOLNOTECLightDevice light;
        private readonly CPLLCSDKDeviceLight sdkLight;

        public Action<CPLLCSDKPairedLight> onApplied;

        public CPLLCSDKPairedLight(CPLLCSDKPlatform owner, SOLNOTECLightDevice device, bool testing = false, Action<CPLLCSDKPairedLight> applied = null) : base(owner, device.ID)
        {
            Device = device;
            light = device;

            Base = this;
            Entity = this;

            _module = DriverSettings.moduleName;
            isTesting = testing;
            Settings.isTesting = testing;
            onApplied = applied;
            UxCategory = DeviceUxCategory.Light;

            sdkLight = new CPLLCSDKDeviceLight(Base, light);
        }

        public override string ToString()
        {
            return $"{ light.Name }";
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($": { light.Name } - updating...");

            light = (SOLNOTECLightDevice)device;
        }

        public override void Link()
        {
            onConsole?.Invoke($": LINK in { _module } for { light.Name }, testing: { isTesting }");

            _name = light.Name;

            sdkLight.onConsole = toConsole;
            sdkLight.onException = onException;

            sdkLight.Link();
        }

        protected override ConfigurationItemErrors? ApplyConfigurationItems(CrestronDataDrivenController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?>? values)
        {
            onConsole?.Invoke($": { _module } for { light.Name }, { action }, { stepId}");

            if (stepId == DriverProperties.step_Info) return null;

            base.ApplyConfigurationItems(action, stepId, values);

            if (eDict.Count == 0)
            {
                sdkLight.RetrieveAttributes();

                sdkLight.establishActions();
                sdkLight.establishEvents();

                sdkLight.handleInitialization();
                RaiseDefinitionChangedEvent();

                onEnd();

                onApplied?.Invoke(this);
            }

            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            sdkLight.update();
        }

        public override void onInitialize()
        {
            sdkLight.updateUIInitialize();
        }

        public override void onUpdate()
        {
            sdkLight.updateUI();
        }
    }
}
