/*
 * Pairs one fan with its SDK wrapper, on the pattern of CPLLCSDKPairedAppliance: Link
 * links the wrapper, an error-free apply builds its actions and shows its values, and Update,
 * onInitialize and onUpdate refresh it. The platform's native fans item picks how the host shows
 * it: as a native fan, or through the open/close control.
 */
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK.EntityModel;
using CrestronDataDrivenController = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedFan : CPLLCSDKPlatformExtension
    {
        private SOLNOTECFanDevice fan;
        private readonly CPLLCSDKDeviceFan sdkFan;

        public CPLLCSDKPairedFan(CPLLCSDKPlatform owner, SOLNOTECFanDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            fan = device;

            Base = this;
            Entity = this;

            _module = DriverSettings.moduleName;
            isTesting = testing;
            Settings.isTesting = testing;
            bool native = owner.configHelper().getBool(DriverProperties.nativeFans);
            UxCategory = native ? DeviceUxCategory.Fan : DeviceUxCategory.Cover;

            sdkFan = new CPLLCSDKDeviceFan(Base, fan, native);
        }

        public override string ToString()
        {
            return $"{ fan.Name }";
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($": { fan.Name } - updating...");

            fan = (SOLNOTECFanDevice)device;
        }

        public override void Link()
        {
            onConsole?.Invoke($": LINK in { _module } for { fan.Name }, testing: { isTesting }");

            _name = fan.Name;

            sdkFan.onConsole = toConsole;
            sdkFan.onException = onException;

            sdkFan.Link();
        }

        protected override ConfigurationItemErrors? ApplyConfigurationItems(CrestronDataDrivenController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?>? values)
        {
            onConsole?.Invoke($": { _module } for { fan.Name }, { action }, { stepId}");

            if (stepId == DriverProperties.step_Info) return null;

            base.ApplyConfigurationItems(action, stepId, values);

            if (eDict.Count == 0)
            {
                sdkFan.RetrieveAttributes();

                sdkFan.establishActions();
                sdkFan.establishEvents();

                sdkFan.handleInitialization();
                RaiseDefinitionChangedEvent();

                onEnd();
            }

            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            sdkFan.update();
        }

        public override void onInitialize()
        {
            sdkFan.updateUIInitialize();
        }

        public override void onUpdate()
        {
            sdkFan.updateUI();
        }
    }
}
