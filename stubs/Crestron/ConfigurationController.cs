// Stand-in for Crestron.DeviceDrivers.SDK.EntityModel's configuration controllers and
// ConfigurationItemErrors (the Crestron host SDK is not here). The host applies a step or an item
// through Apply: the controller keeps the values in the definition's items, then hands them to the
// driver, whose answer holds the errors by item key (null: none).
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
        public ConfigurationItemErrors(IDictionary<string, string> errors) : base(errors)
        {
        }
    }

    public delegate ConfigurationItemErrors? ApplyConfigurationItemsHandler(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?>? values);

    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { UpdateItem, UpdateStep }

        protected DataDrivenConfigurationController(DriverControllerCreationArgs args)
        {
            Args = args;
        }

        public DriverControllerCreationArgs Args { get; }

        public ConfigurationItem? Item(string key)
        {
            return Args.Definition.Items.FirstOrDefault(i => i.Key == key);
        }

        // The host's call: keeps the values, then the driver applies them.
        public ConfigurationItemErrors? Apply(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?>? values)
        {
            foreach (KeyValuePair<string, DriverEntityValue?> value in values ?? new Dictionary<string, DriverEntityValue?>())
            {
                ConfigurationItem? item = Item(value.Key);
                if (item != null) item.Value = value.Value;
            }
            return ApplyConfigurationItems(action, stepId, values);
        }

        // The driver's call: keeps a value it saves itself, as the host keeps the applied ones.
        public void SaveItem(string key, DriverEntityValue? value)
        {
            ConfigurationItem? item = Item(key);
            if (item != null) item.Value = value;
        }

        // Whether the host shows the item: hidden items never, others as the driver says.
        public virtual bool IsShown(ConfigurationItem item)
        {
            return item.Kind != ConfigurationItemKind.Hidden;
        }

        protected abstract ConfigurationItemErrors? ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?>? values);
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly ApplyConfigurationItemsHandler apply;
        private readonly Func<string, bool>? stepShown;
        private readonly Func<string, bool>? itemShown;

        // stepShown and itemShown, when given, tell the host which steps and items to show.
        public DelegateDataDrivenConfigurationController(DriverControllerCreationArgs args, ApplyConfigurationItemsHandler apply, Func<string, bool>? stepShown, Func<string, bool>? itemShown) : base(args)
        {
            this.apply = apply;
            this.stepShown = stepShown;
            this.itemShown = itemShown;
        }

        public override bool IsShown(ConfigurationItem item)
        {
            return base.IsShown(item) && (stepShown?.Invoke(item.StepId) ?? true) && (itemShown?.Invoke(item.Key) ?? true);
        }

        protected override ConfigurationItemErrors? ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?>? values)
        {
            return apply(action, stepId, values);
        }
    }
}
