// Stand-in for Crestron.DeviceDrivers.SDK's DriverControllerCreationArgs (the Crestron host SDK is not
// here): what the host hands a driver it constructs, with the definition of the configuration form
// that the driver fills in and the host shows. The items keep the values the host applies.
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverControllerCreationArgs
    {
        public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
    }

    public class ConfigurationDefinition
    {
        public List<string> Steps { get; } = new List<string>();
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
    }

    public enum ConfigurationItemKind { Text, List, YesNo, Link, Info, Hidden }

    public class ConfigurationItem
    {
        public string Key;
        public string StepId;
        public ConfigurationItemKind Kind;
        public string Label;
        public string Hint;
        public List<string> Choices;
        public bool Required;
        // A live item is applied by the host as soon as it changes (UpdateItem).
        public bool Live;
        public DriverEntityValue? Default;
        public DriverEntityValue? Value;
    }
}
