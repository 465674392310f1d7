/*
 * Builds a configuration form in the host's definition and reads it back. Items go into the step
 * added last; each carries its default, which CPLLCIO.fillIn turns into its starting value. The
 * host keeps the values it applies in the items, and storeSaved keeps a value the driver saves
 * itself through the controller. validate checks a step's required items, and errorsOn names the
 * items whose errors the form's errors item shows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKConfigHelper
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public DataDrivenConfigurationController ConfigurationController;

        private string step = string.Empty;
        private string errorsKey;
        private string[] errorItems = new string[0];

        public CPLLCSDKConfigHelper(DriverControllerCreationArgs args)
        {
            Args = args;
        }

        public DriverControllerCreationArgs Args { get; }

        private ConfigurationItem add(string key, ConfigurationItemKind kind, string label, object value, bool required = false)
        {
            onConsole?.Invoke($": config {step} - {kind} {key}");

            ConfigurationItem item = new ConfigurationItem { Key = key, StepId = step, Kind = kind, Label = label, Required = required, Default = value == null ? null : new DriverEntityValue(value) };
            Args.Definition.Items.Add(item);
            return item;
        }

        private ConfigurationItem item(string key)
        {
            return Args.Definition.Items.FirstOrDefault(i => i.Key == key);
        }

        public void addStep(string id)
        {
            step = id;
            Args.Definition.Steps.Add(id);
        }

        public void addInfo(string key, string label, string text)
        {
            add(key, ConfigurationItemKind.Info, label, text);
        }

        // A learn-more link.
        public void addLM(string url)
        {
            add("learnMore", ConfigurationItemKind.Link, "Learn more", url);
        }

        public void addString(string key, string label, string hint, string value, bool required = false, bool live = false)
        {
            ConfigurationItem i = add(key, ConfigurationItemKind.Text, label, value, required);
            i.Hint = hint;
            i.Live = live;
        }

        public void addList(string key, string label, string hint, string value, IEnumerable<string> choices, bool required = false)
        {
            ConfigurationItem i = add(key, ConfigurationItemKind.List, label, value, required);
            i.Hint = hint;
            i.Choices = choices.ToList();
        }

        public void addTempScale(bool required = false)
        {
            addList(DriverProperties.tempScale, "Temperature Scale", string.Empty, Temperature.F.ToString(), Enum.GetNames(typeof(Temperature)), required);
        }

        // Yes: fans show as native fans; no: through the open/close control.
        public void addNativeFans()
        {
            add(DriverProperties.nativeFans, ConfigurationItemKind.YesNo, "Native Fans", true);
        }

        public void addSaved<T>(string key, T value)
        {
            add(key, ConfigurationItemKind.Hidden, key, value);
        }

        public void errorsOn(string key, string[] items)
        {
            errorsKey = key;
            errorItems = items;
            add(key, ConfigurationItemKind.Info, "Errors", string.Empty);
        }

        public string getString(string key)
        {
            return item(key)?.Value?.ToString();
        }

        public bool getBool(string key)
        {
            return item(key)?.Value?.AsBool ?? false;
        }

        public T getSaved<T>(string key, T value)
        {
            object saved = item(key)?.Value?.Value;
            return saved == null ? value : (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture);
        }

        public void storeSaved<T>(string key, T value, DataDrivenConfigurationController controller)
        {
            onConsole?.Invoke($": config saving {key}");

            controller.SaveItem(key, new DriverEntityValue(value));
        }

        // The required items of the step that are empty, by key; the errors item shows those of
        // the items errorsOn names.
        public Dictionary<string, string> validate(string stepId)
        {
            Dictionary<string, string> errors = Args.Definition.Items
                .Where(i => i.StepId == stepId && i.Required && string.IsNullOrWhiteSpace(i.Value?.ToString()))
                .ToDictionary(i => i.Key, i => i.Label + " is required");

            showError(string.Join("; ", errors.Where(e => errorItems.Contains(e.Key)).Select(e => e.Value)));
            return errors;
        }

        public void showError(string text)
        {
            ConfigurationItem shown = errorsKey == null ? null : item(errorsKey);
            if (shown != null) shown.Value = new DriverEntityValue(text);
        }

        public string[] errorsFor
        {
            get { return errorItems; }
        }
    }
}
