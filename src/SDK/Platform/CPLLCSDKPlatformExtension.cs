/*
 * The base of a paired device: the entity the host shows for one device of the platform. When the
 * platform establishes it, it gets its own configuration form, an info step with the device's
 * identity and a device step, which the host applies through its controller. The pairings override
 * the lifecycle: Link, the apply, Update when the device changed, onInitialize and onUpdate, and
 * Trigger. Its wrapper publishes the device's values, actions and events on this entity.
 */
using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPlatformExtension : DriverEntity, IPlatformExtension, IDisposable
    {
        #region Fields

        private const string stepDevice = "Device";

        private readonly CPLLCSDKPlatform owner;
        public SOLNOTECBaseDevice Device;
        public CPLLCSDKPlatformExtension Base;
        public DriverEntity Entity;
        public CPLLCSDKDevice nativeDevice;
        public Action disposeWrapper;

        public string _module = string.Empty;
        public string _name = string.Empty;
        public bool isTesting;
        public CPLLCSDKSettings Settings = new CPLLCSDKSettings();

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        protected Dictionary<string, string> eDict = new Dictionary<string, string>();
        private CPLLCSDKConfigHelper helper;

        #endregion

        public CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id)
        {
            this.owner = owner;
            Id = id;
            onConsole = owner.toConsole;
            onException = owner.onException;
        }

        public string UxCategory { get; set; }

        public void toConsole(string text)
        {
            onConsole?.Invoke(text);
        }

        /// <summary>
        /// Called by the platform as it pairs the device: the entity's identity and its form.
        /// </summary>
        internal void establish(SOLNOTECBaseDevice device, string category)
        {
            Device = device;
            Id = device.ID;
            Name = device.Name;
            Category = category;

            helper = new CPLLCSDKConfigHelper(new DriverControllerCreationArgs());
            helper.addStep(DriverProperties.step_Info);
            helper.addInfo("manufacturer", "Manufacturer", device.Manufacturer ?? string.Empty);
            helper.addInfo("model", "Model", device.Model ?? string.Empty);
            helper.addInfo("serial", "Serial Number", device.SerialNumber ?? string.Empty);
            helper.addStep(stepDevice);
            CPLLCIO.fillIn(helper.Args.Definition.Items);

            ConfigurationController = new DelegateDataDrivenConfigurationController(helper.Args, ApplyConfigurationItems, null, null);
            helper.ConfigurationController = ConfigurationController;
        }

        #region Lifecycle

        /// <summary>
        /// Checks the step's required items into eDict.
        /// </summary>
        protected virtual ConfigurationItemErrors? ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?>? values)
        {
            eDict = helper.validate(stepId);
            return handleApplyConfigurationItemsReturn();
        }

        public ConfigurationItemErrors? handleApplyConfigurationItemsReturn()
        {
            return eDict.Count == 0 ? null : new ConfigurationItemErrors(eDict);
        }

        public void RaiseDefinitionChangedEvent()
        {
            DefinitionChanged?.Invoke();
        }

        public void onEnd()
        {
            owner.onEnd();
        }

        public virtual void updateDevice(SOLNOTECBaseDevice device)
        {
        }

        public virtual void Link()
        {
        }

        public virtual void Update()
        {
        }

        public virtual void onInitialize()
        {
        }

        public virtual void onUpdate()
        {
        }

        public virtual void Trigger(string user)
        {
        }

        /// <summary>
        /// The host's actions stop reaching the device.
        /// </summary>
        public void Dispose()
        {
            Actions.Clear();
            disposeWrapper?.Invoke();
        }

        #endregion
    }

    /// <summary>
    /// How a paired device is shown: what the host prompts for, with the defaults, and what it has.
    /// </summary>
    public class CPLLCSDKSettings
    {
        public bool isTesting, isDevice;
        public string ui, coverType, textClose;
        public bool promptScreen, promptClick, promptFields, promptPin, promptAuto, promptFeedback, promptTileOnly, promptPolling, promptIcons;
        public bool defClick, defFeedback, defHome, defRoom, defTileOnly;
        public int defAuto;
        public bool hasActions, hasEvents, hasClick, hasTileOnly, hasPin;
    }
}
