/*
 * Pairs one air conditioner with its SDK wrapper, on the pattern of CPLLCSDKPairedAppliance: Link
 * links the wrapper, an error-free apply builds its actions and shows its values, and Update,
 * onInitialize and onUpdate refresh it.
 */
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK.EntityModel;
using CrestronDataDrivenController = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedHVAC : CPLLCSDKPlatformExtension
    {
        private SOLNOTECHVACDevice ac;
        private readonly CPLLCSDKDeviceHVAC sdkAC;

        public CPLLCSDKPairedHVAC(CPLLCSDKPlatform owner, SOLNOTECHVACDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            ac = device;

            Base = this;
            Entity = this;

            _module = DriverSettings.moduleName;
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Hvac;

            sdkAC = new CPLLCSDKDeviceHVAC(Base, ac);
        }

        public override string ToString()
        {
            return $"{ ac.Name }";
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($": { ac.Name } - updating...");

            ac = (SOLNOTECHVACDevice)device;
        }

        public override void Link()
        {
            onConsole?.Invoke($": LINK in { _module } for { ac.Name }, testing: { isTesting }");

            _name = ac.Name;

            sdkAC.onConsole = toConsole;
            sdkAC.onException = onException;

            sdkAC.Link();
        }

        protected override ConfigurationItemErrors? ApplyConfigurationItems(CrestronDataDrivenController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?>? values)
        {
            onConsole?.Invoke($": { _module } for { ac.Name }, { action }, { stepId}");

            if (stepId == DriverProperties.step_Info) return null;

            base.ApplyConfigurationItems(action, stepId, values);

            if (eDict.Count == 0)
            {
                sdkAC.RetrieveAttributes();

                sdkAC.establishActions();
                sdkAC.establishEvents();

                sdkAC.handleInitialization();
                RaiseDefinitionChangedEvent();

                onEnd();
            }

            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            sdkAC.update();
        }

        public override void onInitialize()
        {
            sdkAC.updateUIInitialize();
        }

        public override void onUpdate()
        {
            sdkAC.updateUI();
        }
    }
}
